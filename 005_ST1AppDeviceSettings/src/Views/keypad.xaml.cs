using System.Windows.Controls;
using ST1AppDeviceSettings.ViewModels;

namespace ST1AppDeviceSettings.Views
{
    /// <summary>
    /// Interaction logic for keypad.xaml
    /// </summary>
    public partial class Keypad : UserControl
    {
        /// <summary>
        /// The landing page only navigates, so its view model needs the main window view model.
        /// </summary>
        internal KeypadViewModel viewModel;

        public Keypad(MainWindowViewModel mwvm)
        {
            InitializeComponent();

            viewModel = new KeypadViewModel(mwvm);

            this.DataContext = viewModel;
        }
    }
}
