using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ST1AppDeviceSettings.Models;

namespace ST1AppDeviceSettings.ViewModels
{
    /// <summary>
    /// View model for the touchscreen page. The TouchscreenModel it creates sets the info text,
    /// the buttons' state and the loaded profile; a profile is loaded on a BackgroundWorker that
    /// reports its progress into TouchProfileProgress.
    /// </summary>
    public class TouchscreenViewModel : ViewModelBase
    {
        internal const string EDGE_SWIPE_KEY = "SOFTWARE\\Microsoft\\PolicyManager\\default\\LockDown\\AllowEdgeSwipe";

        internal readonly TouchscreenModel touchscreenModel;

        internal readonly BackgroundWorker worker;

        internal bool bProfileLoading;

        /// <summary>
        /// touchArgs is the command line; no touchscreen switch exists, so it is not read.
        /// </summary>
        public TouchscreenViewModel(string touchArgs)
        {
            worker = new BackgroundWorker();
            // The worker is passed to the model, whose native callback reports through it.
            worker.WorkerReportsProgress = true;
            worker.DoWork += LoadProfile_DoWork;
            worker.RunWorkerCompleted += LoadProfile_RunWorkerCompleted;
            worker.ProgressChanged += LoadProfile_ProgressChanged;

            // The model sets the info text, button state and current profile from its constructor.
            touchscreenModel = new TouchscreenModel(this);
        }

        #region Values the model sets

        internal string _touchscreenInfoText = "";

        public String TouchscreenInfoText
        {
            get { return (_touchscreenInfoText); }
            set
            {
                _touchscreenInfoText = value;
                OnPropertyChanged("TouchscreenInfoText");
            }
        }

        internal bool _touchProfileButtonsEnabled;

        /// <summary>
        /// The model decides whether the buttons can be used at all; they are also off while a
        /// profile loads.
        /// </summary>
        public bool TouchProfileButtonsEnabled
        {
            get { return (_touchProfileButtonsEnabled && !bProfileLoading); }
            set
            {
                _touchProfileButtonsEnabled = value;
                OnPropertyChanged("TouchProfileButtonsEnabled");
            }
        }

        internal string _currentTouchProfile = "";

        /// <summary>
        /// Version string of the profile loaded in the touch controller.
        /// </summary>
        public String CurrentTouchProfile
        {
            get { return (_currentTouchProfile); }
            set
            {
                _currentTouchProfile = value;
                OnPropertyChanged("CurrentTouchProfile");
            }
        }

        internal Native.TouchProfileType CurrentTouchProfileType { get; set; }

        #endregion

        #region Profile Buttons

        internal ICommand _fingerStylusProfileClicked;

        public ICommand FingerStylusProfileClicked
        {
            get { return _fingerStylusProfileClicked ?? (_fingerStylusProfileClicked = new RelayCommand(x => { LoadProfile(Native.TouchProfileType.FingerStylus); })); }
        }

        internal ICommand _fingerProfileClicked;

        public ICommand FingerProfileClicked
        {
            get { return _fingerProfileClicked ?? (_fingerProfileClicked = new RelayCommand(x => { LoadProfile(Native.TouchProfileType.Finger); })); }
        }

        internal ICommand _stylusProfileClicked;

        public ICommand StylusProfileClicked
        {
            get { return _stylusProfileClicked ?? (_stylusProfileClicked = new RelayCommand(x => { LoadProfile(Native.TouchProfileType.Stylus); })); }
        }

        internal ICommand _gloveProfileClicked;

        public ICommand GloveProfileClicked
        {
            get { return _gloveProfileClicked ?? (_gloveProfileClicked = new RelayCommand(x => { LoadProfile(Native.TouchProfileType.Glove); })); }
        }

        internal ICommand _wetFingerProfileClicked;

        public ICommand WetFingerProfileClicked
        {
            get { return _wetFingerProfileClicked ?? (_wetFingerProfileClicked = new RelayCommand(x => { LoadProfile(Native.TouchProfileType.WetFinger); })); }
        }

        internal ICommand _wetStylusProfileClicked;

        public ICommand WetStylusProfileClicked
        {
            get { return _wetStylusProfileClicked ?? (_wetStylusProfileClicked = new RelayCommand(x => { LoadProfile(Native.TouchProfileType.WetStylus); })); }
        }

        /// <summary>
        /// The buttons are off while a profile loads, so the worker is never started twice.
        /// </summary>
        internal void LoadProfile(Native.TouchProfileType type)
        {
            bProfileLoading = true;
            OnPropertyChanged("TouchProfileButtonsEnabled");
            TouchscreenInfoText = "";
            TouchProfileProgress = 0;
            worker.RunWorkerAsync(type);
        }

        #endregion

        #region Load Profile Background Worker

        internal void LoadProfile_DoWork(object sender, DoWorkEventArgs e)
        {
            Native.TouchProfileType type = (Native.TouchProfileType)e.Argument;
            bool bResult = touchscreenModel.UpdateTouchProfile(type, worker);
            if (bResult)
            {
                CurrentTouchProfileType = type;
            }
            e.Result = bResult;
        }

        /// <summary>
        /// A failure the model already explained in the info text keeps that text.
        /// </summary>
        internal void LoadProfile_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if ((e.Error == null) && (bool)e.Result)
            {
                TouchscreenInfoText = Translations.Translate(Translations.StringTouchSuccessUpdating);
            }
            else if (String.IsNullOrEmpty(TouchscreenInfoText))
            {
                TouchscreenInfoText = Translations.Translate(Translations.StringTouchErrorUpdating);
            }
            bProfileLoading = false;
            OnPropertyChanged("TouchProfileButtonsEnabled");
        }

        internal int _touchProfileProgress;

        public int TouchProfileProgress
        {
            get { return (_touchProfileProgress); }
            set
            {
                _touchProfileProgress = value;
                OnPropertyChanged("TouchProfileProgress");
            }
        }

        internal void LoadProfile_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            TouchProfileProgress = e.ProgressPercentage;
        }

        #endregion

        /// <summary>
        /// Called by the update from its own thread once a new touch DLL is in place: reloads the
        /// loaded profile type when the DLL holds another version of it, as the set-defaults
        /// program does. The worker is not started, so its progress is reported on this thread.
        /// </summary>
        internal bool UpdateCurrentTouchProfile()
        {
            if (touchscreenModel.GetResourceProfileVersionFullString(CurrentTouchProfileType).Equals(CurrentTouchProfile))
            {
                return true;
            }
            return touchscreenModel.UpdateTouchProfile(CurrentTouchProfileType, worker);
        }

        #region Edge Swipe

        /// <summary>
        /// The lock-down policy allows edge swipes unless its value is 0. The value is written the
        /// way the set-defaults program writes it, only when the policy key exists; the change
        /// takes effect at the next sign-in.
        /// </summary>
        public bool AllowEdgeSwipe
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EDGE_SWIPE_KEY, false))
                {
                    if (key != null)
                    {
                        return (Convert.ToInt32(key.GetValue("value", 1)) != 0);
                    }
                }

                return true;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EDGE_SWIPE_KEY, true))
                    {
                        if (key != null)
                        {
                            key.SetValue("value", value ? 1 : 0, RegistryValueKind.DWord);
                        }
                    }
                }
                catch
                {
                    MessageBox.Show(Translations.Translate(Translations.StringErrorSavingChanges));
                }
                OnPropertyChanged("AllowEdgeSwipe");
            }
        }

        #endregion

        #region Translated Strings

        public String StringTouchscreenSettingsLabel { get { return (Translations.Translate(Translations.StringTouchscreenSettingsLabel)); } }
        public String StringTouchscreenLoadedVersion { get { return (Translations.Translate(Translations.StringTouchscreenLoadedVersion)); } }
        public String StringTouchscreenFingerStylus { get { return (Translations.Translate(Translations.StringTouchscreenFingerStylus)); } }
        public String StringTouchscreenFingerStylusDescription { get { return (Translations.Translate(Translations.StringTouchscreenFingerStylusDescription)); } }
        public String StringTouchscreenFinger { get { return (Translations.Translate(Translations.StringTouchscreenFinger)); } }
        public String StringTouchscreenFingerDescription { get { return (Translations.Translate(Translations.StringTouchscreenFingerDescription)); } }
        public String StringTouchscreenStylus { get { return (Translations.Translate(Translations.StringTouchscreenStylus)); } }
        public String StringTouchscreenStylusDescription { get { return (Translations.Translate(Translations.StringTouchscreenStylusDescription)); } }
        public String StringTouchscreenGlove { get { return (Translations.Translate(Translations.StringTouchscreenGlove)); } }
        public String StringTouchscreenGloveDescription { get { return (Translations.Translate(Translations.StringTouchscreenGloveDescription)); } }
        public String StringTouchscreenWetFinger { get { return (Translations.Translate(Translations.StringTouchscreenWetFinger)); } }
        public String StringTouchscreenWetFingerDescription { get { return (Translations.Translate(Translations.StringTouchscreenWetFingerDescription)); } }
        public String StringTouchscreenWetStylus { get { return (Translations.Translate(Translations.StringTouchscreenWetStylus)); } }
        public String StringTouchscreenWetStylusDescription { get { return (Translations.Translate(Translations.StringTouchscreenWetStylusDescription)); } }
        public String StringTouchscreenAllowEdgeSwipe { get { return (Translations.Translate(Translations.StringTouchscreenAllowEdgeSwipe)); } }
        public String StringTouchscreenNextSignIn { get { return (Translations.Translate(Translations.StringTouchscreenNextSignIn)); } }

        #endregion
    }
}
