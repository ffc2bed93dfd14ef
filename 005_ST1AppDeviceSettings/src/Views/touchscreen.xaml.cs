/*
 * Hosts the touchscreen page, building its view model from an argument string and binding it.
 * UpdateCurrentTouchProfile passes on the view model's boolean result unchanged, so callers see
 * exactly what it reports.
 */
using System.Windows;
using System.Windows.Controls;
using ST1AppDeviceSettings.ViewModels;


namespace ST1AppDeviceSettings.Views
{
    /// <summary>
    /// Interaction logic for Touchscreen.xaml
    /// </summary>
    public partial class Touchscreen : UserControl
    {
        internal TouchscreenViewModel tvm;

        public Touchscreen(string touchArgs)
        {
            InitializeComponent();

            tvm = new TouchscreenViewModel(touchArgs);
            this.DataContext = tvm;
        }

        public bool UpdateCurrentTouchProfile()
        {
            return tvm.UpdateCurrentTouchProfile();
        }
    }
}
