using System.ComponentModel;
using System.Windows;

namespace ST1AppDeviceSettings
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        internal MainWindowViewModel mwvm;

        /// <summary>
        /// args is the command line, passed on to the pages. The pages are put in their tabs
        /// before the data context is set, so the selected page finds its tab.
        /// </summary>
        public MainWindow(string args)
        {
            InitializeComponent();

            mwvm = new MainWindowViewModel(args);

            tabAbout.Content = mwvm.AboutView;
            tabRegulatory.Content = mwvm.RegulatoryView;
            tabKeypad.Content = mwvm.KeypadView;
            tabKeypadSystem.Content = mwvm.KeypadSystemView;
            tabKeypadUser.Content = mwvm.KeypadUserView;
            tabKeypadRestoreDefaults.Content = mwvm.KeypadRestoreDefaultsView;
            tabTouchscreen.Content = mwvm.TouchscreenView;
            tabRs232.Content = mwvm.Rs232View;
            tabGnss.Content = mwvm.GnssView;
            tabMisc.Content = mwvm.MiscView;
            tabUpdate.Content = mwvm.UpdateView;

            this.DataContext = mwvm;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            mwvm.Closing();
        }
    }
}
