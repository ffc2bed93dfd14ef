/*
 * Offers the same button-index get and set as the system settings model, but fixes the base
 * methods' first argument to false.
 */
namespace ST1AppDeviceSettings.Models
{
    internal class KeypadUserSettingsModel : KeypadBaseModel
    {
        internal int GetProgButtonIndex(int progButtonNum) => GetProgButtonIndex(false, progButtonNum);
        internal bool SetProgButtonIndex(int progButtonNum, int index) => SetProgButtonIndex(false, progButtonNum, index);
    }
}
