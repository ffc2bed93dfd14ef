/*
 * Shows the keypad restore-defaults page, creating its view model from the shared main view model
 * and binding it as DataContext. UpdateUI forwards to the view model so the owner can refresh the
 * page on demand.
 */
using System.Windows.Controls;
using ST1AppDeviceSettings.ViewModels;

namespace ST1AppDeviceSettings.Views
{
    /// <summary>
    /// Interaction logic for KeypadRestoreDefaults.xaml
    /// </summary>
    public partial class KeypadRestoreDefaults : UserControl
    {
        internal KeypadRestoreDefaultsViewModel viewModel;

        public KeypadRestoreDefaults(MainWindowViewModel mwvm)
        {
            InitializeComponent();

            viewModel = new KeypadRestoreDefaultsViewModel(mwvm);

            this.DataContext = viewModel;
        }

        internal void UpdateUI()
        {
            viewModel.UpdateUI();
        }
    }
}
