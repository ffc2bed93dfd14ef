/*
 * Hosts the About page: it builds an AboutViewModel from the shared main view model and makes it
 * the DataContext so the XAML bindings resolve against it. Its two public methods only forward to
 * that view model, letting owners refresh the patch version or close the page through the control.
 */
using System.Windows.Controls;
using System.Windows;
using ST1AppDeviceSettings.ViewModels;
using ST1AppDeviceSettings.Models;


namespace ST1AppDeviceSettings.Views
{
    /// <summary>
    /// Interaction logic for about.xaml
    /// </summary>
    public partial class About : UserControl
    {
        internal AboutViewModel avm;

        public About(MainWindowViewModel mwvm)
        {
            InitializeComponent();

            avm = new AboutViewModel(mwvm);
            this.DataContext = avm;
        }

        public void UpdatePatchOsVersion()
        {
            avm.UpdatePatchOsVersion();
        }

        public void Closing()
        {
            avm.Closing();
        }
    }
}
