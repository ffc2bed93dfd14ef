/*
 * Hosts the update page. Its view model receives the argument string plus the About and
 * Touchscreen controls, so the update flow can reach those pages; the control keeps no reference
 * of its own.
 */
using System.Windows;
using System.Windows.Controls;
using ST1AppDeviceSettings.ViewModels;


namespace ST1AppDeviceSettings.Views
{
    /// <summary>
    /// Interaction logic for update.xaml
    /// </summary>
    public partial class Update : UserControl
    {
        public Update(string updateArgs, About aboutView, Touchscreen touchscreenView)
        {
            InitializeComponent();

            this.DataContext = new UpdateViewModel(updateArgs, aboutView, touchscreenView);
        }

        /// <summary>
        /// Every text change scrolls the details area to the bottom, keeping the newest output in
        /// view as text is appended.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            svDetailsScroller.ScrollToBottom();
        }
    }
}
