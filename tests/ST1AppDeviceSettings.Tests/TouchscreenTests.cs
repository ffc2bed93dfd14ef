using System.Collections.Generic;
using System.Threading;
using ST1AppDeviceSettings.ViewModels;
using Xunit;

namespace ST1AppDeviceSettings.Tests
{
    /// <summary>
    /// The touchscreen page's profile load against the touch driver stand-in.
    /// </summary>
    public class TouchscreenTests
    {
        [Fact]
        public void ProfileButtonLoadsTheBundledProfileWithProgress()
        {
            // The view model reads this state when it is constructed, so the files are written
            // before it is created.
            StubState state = new StubState("touch")
                .With("touch/lcd_id", 7).With("touch/bundled_version", 12)
                .With("touch/loaded_type", 0).With("touch/loaded_version", "SFST07010");
            TouchscreenViewModel touchscreen = new TouchscreenViewModel("");
            Assert.Equal("SFST07010", touchscreen.CurrentTouchProfile);
            Assert.True(touchscreen.TouchProfileButtonsEnabled);

            List<int> progress = new List<int>();
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The handler runs on whichever thread raises the event, so the list is locked and the
            // end of the load is signalled through a reset event.
            touchscreen.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "TouchProfileProgress")
                    lock (progress) progress.Add(touchscreen.TouchProfileProgress);
                // Only a change to enabled counts as the end of the load.
                if (e.PropertyName == "TouchProfileButtonsEnabled" && touchscreen.TouchProfileButtonsEnabled)
                    done.Set();
            };
            touchscreen.GloveProfileClicked.Execute(null);
            // Fails after 10 s if the buttons never come back enabled.
            Assert.True(done.Wait(10000), "the profile load did not end");

            Assert.Equal("3", state["touch/loaded_type"]);
            Assert.Equal("SGLV07012", state["touch/loaded_version"]);
            Assert.Equal("SGLV07012", touchscreen.CurrentTouchProfile);
            Assert.Equal("The touchscreen profile was updated.", touchscreen.TouchscreenInfoText);
            // Progress events arrive on the thread pool; the native load reports 0 to 100.
            SpinWait.SpinUntil(() => { lock (progress) return progress.Contains(100); }, 5000);
            lock (progress) Assert.Contains(100, progress);
        }

        [Fact]
        public void DriverAndDisplayErrorsShowInTheInfoText()
        {
            // An empty state folder, with no touch files at all.
            new StubState("touch-none");
            TouchscreenViewModel touchscreen = new TouchscreenViewModel("");
            Assert.False(touchscreen.TouchProfileButtonsEnabled);
            Assert.Equal(Translations.Translate(Translations.StringTouchscreenErrorGettingDriver), touchscreen.TouchscreenInfoText);

            // A profile loaded for another display.
            new StubState("touch-other-lcd")
                .With("touch/lcd_id", 7).With("touch/bundled_version", 12)
                .With("touch/loaded_type", 1).With("touch/loaded_version", "SFIN05010");
            touchscreen = new TouchscreenViewModel("");
            Assert.True(touchscreen.TouchProfileButtonsEnabled);
            // The loaded profile belongs to another display, so no profile is shown as current,
            // yet the buttons stay enabled so a new profile can be loaded.
            Assert.Equal("", touchscreen.CurrentTouchProfile);
            Assert.Equal(Translations.Translate(Translations.StringTouchscreenErrorWrongLcdId), touchscreen.TouchscreenInfoText);
        }
    }
}
