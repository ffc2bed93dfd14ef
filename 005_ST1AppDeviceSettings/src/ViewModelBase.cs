using System.ComponentModel;

namespace ST1AppDeviceSettings
{
    /// <summary>
    /// Base of every view model: property-change notification for the bindings.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// May be raised from the models' worker threads too: WPF bindings take a property change
        /// from any thread.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
