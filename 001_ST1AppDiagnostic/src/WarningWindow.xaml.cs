using System.Diagnostics;
using System.Windows;

namespace ST1AppDiagnostic
{
    public partial class WarningWindow : Window
    {
        public WarningWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The title, shown in the title bar and as the first line.
        /// </summary>
        public string Line1
        {
            get { return this.textLine1.Text; }
            set
            {
                this.Title = value;
                this.textLine1.Text = value;
            }
        }

        /// <summary>
        /// The message; an empty one hides the second line.
        /// </summary>
        public string Line2
        {
            get { return this.textLine2.Text; }
            set
            {
                this.textLine2.Text = value;
                this.textLine2.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonLearn_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/usbcCharger") { UseShellExecute = true });
        }
    }
}
