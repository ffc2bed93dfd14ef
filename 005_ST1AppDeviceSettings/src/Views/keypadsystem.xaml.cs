/*
 * Shows the keypad system page with a view model that needs no constructor arguments, set as
 * DataContext. UpdateUI forwards to that view model so the owner can trigger a refresh.
 */
using System.Windows.Controls;
using ST1AppDeviceSettings.ViewModels;

namespace ST1AppDeviceSettings.Views
{
    /// <summary>
    /// Interaction logic for KeypadSystem.xaml
    /// </summary>
    public partial class KeypadSystem : UserControl
    {
        internal KeypadSystemViewModel viewModel;

        public KeypadSystem()
        {
            InitializeComponent();

            viewModel = new KeypadSystemViewModel();

            this.DataContext = viewModel;
        }

        internal void UpdateUI()
        {
            viewModel.UpdateUI();
        }
    }
}
