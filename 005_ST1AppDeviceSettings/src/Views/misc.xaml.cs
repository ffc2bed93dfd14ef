/*
 * Hosts the Misc page, building its view model from the shared main view model and an argument
 * string, then binding it. The field is public, and Closing forwards shutdown to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using ST1AppDeviceSettings.ViewModels;


namespace ST1AppDeviceSettings.Views
{
    /// <summary>
    /// Interaction logic for misc.xaml
    /// </summary>
    public partial class Misc : UserControl
    {
        public MiscViewModel miscvm;

        public Misc(MainWindowViewModel mwvm, string miscArgs)
        {
            InitializeComponent();

            miscvm = new MiscViewModel(mwvm, miscArgs);
            this.DataContext = miscvm;
        }

        public void Closing()
        {
            miscvm.Closing();
        }
    }
}
