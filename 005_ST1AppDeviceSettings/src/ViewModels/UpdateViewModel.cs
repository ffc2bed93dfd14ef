using System;
using System.Windows;
using System.Windows.Input;
using ST1AppDeviceSettings.Models;
using ST1AppDeviceSettings.Views;

namespace ST1AppDeviceSettings.ViewModels
{
    /// <summary>
    /// View model for the update page. Values are read live from the UpdateModel, which calls the
    /// Update methods (often from its update thread) when one of them changes.
    /// </summary>
    public class UpdateViewModel : ViewModelBase
    {
        private readonly About _aboutView;
        private readonly Touchscreen _touchscreenView;
        private readonly UpdateModel _updateModel;

        /// <summary>
        /// The views are kept before the model is made, because the model may start an update at
        /// once (-update_now) and that update calls back into them.
        /// </summary>
        public UpdateViewModel(string updateArgs, About aboutView, Touchscreen touchscreenView)
        {
            _aboutView = aboutView;
            _touchscreenView = touchscreenView;
            _updateModel = new UpdateModel(this, updateArgs);
        }

        #region Values the model changes

        public string UpdateStatus
        {
            get { return _updateModel.UpdateStatus; }
        }

        public void UpdateStatusText()
        {
            OnPropertyChanged(nameof(UpdateStatus));
        }

        public string LastChecked
        {
            get { return _updateModel.LastChecked; }
        }

        public void UpdateLastCheckedText()
        {
            OnPropertyChanged(nameof(LastChecked));
        }

        public string UpdateDetails
        {
            get { return _updateModel.UpdateDetails; }
        }

        public void UpdateDetailsText()
        {
            OnPropertyChanged(nameof(UpdateDetails));
        }

        public string CheckOrUpdateButtonText
        {
            get { return _updateModel.CheckOrUpdateButtonText; }
        }

        public void UpdateCheckOrUpdateButtonText()
        {
            OnPropertyChanged(nameof(CheckOrUpdateButtonText));
        }

        public Visibility CheckOrUpdateButtonVisibility
        {
            get { return _updateModel.CheckOrUpdateButtonVisibility; }
        }

        public void UpdateCheckOrUpdateButtonVisibility()
        {
            OnPropertyChanged(nameof(CheckOrUpdateButtonVisibility));
        }

        public bool UpdateButtonIsImportant
        {
            get { return _updateModel.UpdateButtonIsImportant; }
        }

        public void UpdateCheckOrUpdateButtonImportance()
        {
            OnPropertyChanged(nameof(UpdateButtonIsImportant));
        }

        /// <summary>
        /// When not elevated, the model restarts the app elevated to make the change.
        /// </summary>
        public bool CheckForUpdatesAutomatically
        {
            get { return _updateModel.CheckForUpdatesAutomatically; }
            set
            {
                _updateModel.CheckForUpdatesAutomatically = value;
                OnPropertyChanged(nameof(CheckForUpdatesAutomatically));
            }
        }

        #endregion

        #region Other pages

        /// <summary>
        /// Runs on the update thread; the touchscreen page reloads its profile from the new DLL.
        /// </summary>
        internal bool UpdateCurrentTouchProfile()
        {
            return _touchscreenView.UpdateCurrentTouchProfile();
        }

        internal void UpdatePatchOsVersion()
        {
            _aboutView.UpdatePatchOsVersion();
        }

        #endregion

        private ICommand _checkOrUpdateNowClicked;

        public ICommand CheckOrUpdateNowClicked
        {
            get { return _checkOrUpdateNowClicked ?? (_checkOrUpdateNowClicked = new RelayCommand(x => { _updateModel.CheckOrUpdateNow(); })); }
        }

        #region UI Strings

        public string StringUpdateEnableAutomatic
        {
            get { return Translations.Translate(Translations.StringUpdateEnableAutomatic); }
        }

        public string StringUpdateDetails
        {
            get { return Translations.Translate(Translations.StringUpdateDetails); }
        }

        #endregion
    }
}
