/*
 * Hosts the RS-232 page, creating its view model from the shared main view model and binding it as
 * DataContext. Closing forwards shutdown to that view model.
 */
using System.Windows.Controls;


namespace ST1AppDeviceSettings.Views
{
    /// <summary>
    /// Interaction logic for rs232.xaml
    /// </summary>
    public partial class Rs232 : UserControl
    {
        internal ViewModels.Rs232ViewModel rvm;

        public Rs232(MainWindowViewModel mwvm)
        {
            InitializeComponent();

            rvm = new ViewModels.Rs232ViewModel(mwvm);
            this.DataContext = rvm;
        }

        public void Closing()
        {
            rvm.Closing();
        }
    }
}
