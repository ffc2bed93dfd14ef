/*
 * Exposes the base model's programmable-button index get and set with their first argument fixed
 * to true, so callers pass only the button number and, for set, the index.
 */
namespace ST1AppDeviceSettings.Models
{
    internal class KeypadSystemSettingsModel : KeypadBaseModel
    {
        internal KeypadSystemSettingsModel()
        {
        }

        internal int GetProgButtonIndex(int progButtonNum) => GetProgButtonIndex(true, progButtonNum);
        internal bool SetProgButtonIndex(int progButtonNum, int index) => SetProgButtonIndex(true, progButtonNum, index);
    }
}
