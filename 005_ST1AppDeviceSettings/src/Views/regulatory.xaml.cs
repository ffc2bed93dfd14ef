/*
 * Sets up the regulatory page by building its components, then creating a RegulatoryViewModel and
 * making it the page's data context for bindings.
 */
using System.Windows.Controls;
using ST1AppDeviceSettings.ViewModels;

namespace ST1AppDeviceSettings.Views
{
    /// <summary>
    /// Interaction logic for regulatory.xaml
    /// </summary>
    public partial class Regulatory : UserControl
    {
        internal RegulatoryViewModel viewModel;

        public Regulatory()
        {
            InitializeComponent();

            viewModel = new RegulatoryViewModel();

            this.DataContext = viewModel;
        }
    }
}
