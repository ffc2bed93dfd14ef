/*
 * Sets up the GNSS page by building its components, then creating a GnssViewModel and binding the
 * page to it as its data context.
 */
using System.Windows.Controls;
using ST1AppDeviceSettings.ViewModels;

namespace ST1AppDeviceSettings.Views
{
    /// <summary>
    /// Interaction logic for gnss.xaml
    /// </summary>
    public partial class Gnss : UserControl
    {
        internal GnssViewModel viewModel;

        public Gnss()
        {
            InitializeComponent();

            viewModel = new GnssViewModel();

            this.DataContext = viewModel;
        }
    }
}
