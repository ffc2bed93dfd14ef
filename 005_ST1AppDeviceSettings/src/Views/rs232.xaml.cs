using System.Windows.Controls;


namespace ST1AppDeviceSettings.Views
{
    /// <summary>
    /// Interaction logic for rs232.xaml
    /// </summary>
    public partial class Rs232 : UserControl
    {
        internal ViewModels.Rs232ViewModel avm;

        public Rs232(MainWindowViewModel mwvm)
        {
            InitializeComponent();

            avm = new ViewModels.Rs232ViewModel(mwvm);
            this.DataContext = avm;
        }

        /// <summary>
        /// Forwards page shutdown so the view model can release whatever it holds for the serial
        /// port.
        /// </summary>
        public void Closing()
        {
            avm.Closing();
        }
    }
}
