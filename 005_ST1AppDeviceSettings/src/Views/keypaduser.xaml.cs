/*
 * Shows the keypad user page with its own argument-less view model as DataContext. UpdateUI
 * forwards to the view model so the owner can refresh what the page displays.
 */
using System.Windows.Controls;
using ST1AppDeviceSettings.ViewModels;

namespace ST1AppDeviceSettings.Views
{
    /// <summary>
    /// Interaction logic for KeypadUser.xaml
    /// </summary>
    public partial class KeypadUser : UserControl
    {
        internal KeypadUserViewModel viewModel;

        public KeypadUser()
        {
            InitializeComponent();

            viewModel = new KeypadUserViewModel();

            this.DataContext = viewModel;
        }

        internal void UpdateUI()
        {
            viewModel.UpdateUI();
        }
    }
}
