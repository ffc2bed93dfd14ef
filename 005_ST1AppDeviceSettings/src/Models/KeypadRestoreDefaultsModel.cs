/*
 * Derives from KeypadBaseModel and adds nothing but an empty public constructor.
 */
namespace ST1AppDeviceSettings.Models
{
    internal class KeypadRestoreDefaultsModel : KeypadBaseModel
    {
        public KeypadRestoreDefaultsModel()
        {
        }
    }
}
