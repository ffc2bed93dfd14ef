/*
 * Turns a string key into display text for the user-interface language, reading that text from XML
 * resources built into the program. The class holds a set of key fields, and callers pass one of
 * them to Translate. Translate loads the resource for the language of CurrentUICulture's parent,
 * scans its root/data elements for a name attribute equal to the key, and returns the text of that
 * element's value child. When the language has no resource, or the key is missing or its text is
 * empty, the same scan runs over the English resource. Nothing is cached between calls, so every
 * call parses at least one resource document anew and needs no setup or call order.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Windows;
using System.Xml;

namespace ST1AppDeviceSettings
{
    /// <summary>
    /// Every member is static and no field ever changes after initialization, so Translate can be
    /// called from anywhere without setup. Its result depends only on the key passed in and on the
    /// calling thread's CurrentUICulture at the moment of the call.
    /// </summary>
    public class Translations
    {

#region -- Variable declarations.-- 

        /// <summary>
        /// Each field in this region holds a string equal to its own name, so StringUpdate, for
        /// example, passes the key "StringUpdate" to Translate. A resource must carry a data
        /// element whose name attribute matches that string exactly, or the key falls back to
        /// English and then to an empty string. The fields are static readonly rather than const,
        /// so they are read at run time and cannot be used as switch case labels or attribute
        /// arguments.
        /// </summary>
        public static readonly string StringOnlySelvelia = "StringOnlySelvelia";

        /// <summary>
        /// Keys with the Update prefix. Like every key here, each is only a lookup name: the text
        /// shown to the user comes from the XML resources, so changing wording means editing the
        /// resources, not this class.
        /// </summary>
        public static readonly string StringUpdate = "StringUpdate";
        public static readonly string StringUpdateEnableAutomatic = "StringUpdateEnableAutomatic";
        public static readonly string StringUpdateCheckForUpdates = "StringUpdateCheckForUpdates";
        public static readonly string StringUpdateDownloadAndApply = "StringUpdateDownloadAndApply";
        public static readonly string StringUpdateRestartNow = "StringUpdateRestartNow";
        public static readonly string StringUpdatePowerOffNow = "StringUpdatePowerOffNow";
        public static readonly string StringUpdateCheckingforUpdates = "StringUpdateCheckingforUpdates";
        public static readonly string StringUpdateUpdating = "StringUpdateUpdating";
        public static readonly string StringUpdateYourUpToDate = "StringUpdateYourUpToDate";
        public static readonly string StringUpdateUpdateSuccessful = "StringUpdateUpdateSuccessful";
        public static readonly string StringUpdateRestartRequired = "StringUpdateRestartRequired";
        public static readonly string StringUpdatePowerOffRequired = "StringUpdatePowerOffRequired";
        public static readonly string StringUpdateNeedToCheck = "StringUpdateNeedToCheck";
        public static readonly string StringUpdateUpdatesAvailable = "StringUpdateUpdatesAvailable";
        public static readonly string StringUpdateErrorCheckingForUpdates = "StringUpdateErrorCheckingForUpdates";
        public static readonly string StringUpdateErrorApplyingUpdates = "StringUpdateErrorApplyingUpdates";
        public static readonly string StringUpdateRestartingApp = "StringUpdateRestartingApp";
        public static readonly string StringUpdateLastChecked = "StringUpdateLastChecked";
        public static readonly string StringUpdateDetails = "StringUpdateDetails";
        public static readonly string StringUpdateCellReboot = "StringUpdateCellReboot";
        public static readonly string StringUpdateCellShutdown = "StringUpdateCellShutdown";

        /// <summary>
        /// Regulatory keys must be copied exactly as written, for instance
        /// StringRegulatoryFCCStatment and StringRegulatoryWiFIBTModule, because the lookup
        /// compares every character of the name attribute, including case.
        /// </summary>
        public static readonly string StringRegulatoryCellular = "StringRegulatoryCellular";
        public static readonly string StringRegulatoryEM7411FCCID = "StringRegulatoryEM7411FCCID";
        public static readonly string StringRegulatoryEM7411IC = "StringRegulatoryEM7411IC";
        public static readonly string StringRegulatoryEM7411Module = "StringRegulatoryEM7411Module";
        public static readonly string StringRegulatoryFCCStatment = "StringRegulatoryFCCStatment";
        public static readonly string StringRegulatoryICHVIN = "StringRegulatoryICHVIN";
        public static readonly string StringRegulatoryICMarking = "StringRegulatoryICMarking";
        public static readonly string StringRegulatoryWiFiBT = "StringRegulatoryWiFiBT";
        public static readonly string StringRegulatoryWiFiBTFCCID = "StringRegulatoryWiFiBTFCCID";
        public static readonly string StringRegulatoryWiFiBTIC = "StringRegulatoryWiFiBTIC";
        public static readonly string StringRegulatoryWiFIBTModule = "StringRegulatoryWiFIBTModule";

        /// <summary>
        /// About keys. The battery status keys from StringNotPresent to StringChargingError sit in
        /// this group even though their names carry no About prefix.
        /// </summary>
        public static readonly string StringAbout = "StringAbout";
        public static readonly string StringAboutSerialNumberLabel = "StringAboutSerialNumberLabel";
        public static readonly string StringAboutModelNumberLabel = "StringAboutModelNumberLabel";
        public static readonly string StringAboutUuidLabel = "StringAboutUuidLabel";
        public static readonly string StringAboutOriginalOsVersion = "StringAboutOriginalOsVersion";
        public static readonly string StringAboutPatchOsVersion = "StringAboutPatchOsVersion";
        public static readonly string StringAboutBiosProductNameLabel = "StringAboutBiosProductNameLabel";
        public static readonly string StringAboutBiosVersionLabel = "StringAboutBiosVersionLabel";
        public static readonly string StringAboutECLabel = "StringAboutECLabel";
        public static readonly string StringAboutMotherboardVersionLabel = "StringAboutMotherboardVersionLabel";
        public static readonly string StringAboutProcessorType = "StringAboutProcessorType";
        public static readonly string StringAboutSsdModel = "StringAboutSsdModel";
        public static readonly string StringAboutSsdCapacity = "StringAboutSsdCapacity";
        public static readonly string StringAboutCellTypeLabel = "StringAboutCellTypeLabel";
        public static readonly string StringAboutImeiLabel = "StringAboutImeiLabel";
        public static readonly string StringAboutBarcodeTypeLabel = "StringAboutBarcodeTypeLabel";
        public static readonly string StringAboutExpansionIdLabel = "StringAboutExpansionIdLabel";
        public static readonly string StringAboutUsbcChargerLabel = "StringAboutUsbcChargerLabel";
        public static readonly string StringAboutUsbcChargerVolts = "StringAboutUsbcChargerVolts";
        public static readonly string StringAboutUsbcChargerWatts = "StringAboutUsbcChargerWatts";
        public static readonly string StringAboutUsbcChargerRequirementMPro = "StringAboutUsbcChargerRequirementMPro";
        public static readonly string StringAboutLearnMore = "StringAboutLearnMore";
        public static readonly string StringAboutBattery1StatusLabel = "StringAboutBattery1StatusLabel";
        public static readonly string StringAboutBattery2StatusLabel = "StringAboutBattery2StatusLabel";
        public static readonly string StringNotPresent = "StringNotPresent";
        public static readonly string StringNormal = "StringNormal";
        public static readonly string StringReducedCapacity = "StringReducedCapacity";
        public static readonly string StringUnbalanced = "StringUnbalanced";
        public static readonly string StringTooHotToCharge = "StringTooHotToCharge";
        public static readonly string StringTooColdToCharge = "StringTooColdToCharge";
        public static readonly string StringCompletelyDischarged = "StringCompletelyDischarged";
        public static readonly string StringChargingError = "StringChargingError";

        /// <summary>
        /// A single key for a failed save, kept apart from the page groups around it.
        /// </summary>
        public static readonly string StringErrorSavingChanges = "StringErrorSavingChanges";

        public static readonly string StringKeypad = "StringKeypad";
        public static readonly string StringKeypadBrightness = "StringKeypadBrightness";
        public static readonly string StringKeypadOptions_UseAllUsersSetting = "StringKeypadOptions_UseAllUsersSetting";

        /// <summary>
        /// Keypad option keys. Renaming a field has no effect on lookups, but changing its string
        /// value also requires changing the matching name attribute in every resource, because
        /// Translate compares the value, not the field name.
        /// </summary>
        public static readonly string StringKeypadOptions_VolumeDown = "StringKeypadOptions_VolumeDown";
        public static readonly string StringKeypadOptions_VolumeUp = "StringKeypadOptions_VolumeUp";
        public static readonly string StringKeypadOptions_Enter = "StringKeypadOptions_Enter";
        public static readonly string StringKeypadOptions_UpArrowRotated = "StringKeypadOptions_UpArrowRotated";
        public static readonly string StringKeypadOptions_DownArrowRotated = "StringKeypadOptions_DownArrowRotated";
        public static readonly string StringKeypadOptions_LeftArrowRotated = "StringKeypadOptions_LeftArrowRotated";
        public static readonly string StringKeypadOptions_RightArrowRotated = "StringKeypadOptions_RightArrowRotated";
        public static readonly string StringKeypadOptions_ToggleScreenKeybd = "StringKeypadOptions_ToggleScreenKeybd";

        public static readonly string StringKeypadOptions_UpArrow = "StringKeypadOptions_UpArrow";
        public static readonly string StringKeypadOptions_DownArrow = "StringKeypadOptions_DownArrow";
        public static readonly string StringKeypadOptions_LeftArrow = "StringKeypadOptions_LeftArrow";
        public static readonly string StringKeypadOptions_RightArrow = "StringKeypadOptions_RightArrow";
        public static readonly string StringKeypadOptions_BrightnessUp = "StringKeypadOptions_BrightnessUp";
        public static readonly string StringKeypadOptions_BrightnessDown = "StringKeypadOptions_BrightnessDown";
        public static readonly string StringKeypadOptions_Camera = "StringKeypadOptions_Camera";
        public static readonly string StringKeypadOptions_Escape = "StringKeypadOptions_Escape";
        public static readonly string StringKeypadOptions_Backspace = "StringKeypadOptions_Backspace";
        public static readonly string StringKeypadOptions_Tab = "StringKeypadOptions_Tab";
        public static readonly string StringKeypadOptions_BackTab = "StringKeypadOptions_BackTab";
        public static readonly string StringKeypadOptions_ScreenGrab = "StringKeypadOptions_ScreenGrab";
        public static readonly string StringKeypadOptions_PrtScn = "StringKeypadOptions_PrtScn";
        public static readonly string StringKeypadOptions_AltPrtScn = "StringKeypadOptions_AltPrtScn";
        public static readonly string StringKeypadOptions_SwitchTasks = "StringKeypadOptions_SwitchTasks";
        public static readonly string StringKeypadOptions_CycleWindowsApps = "StringKeypadOptions_CycleWindowsApps";
        public static readonly string StringKeypadOptions_TaskManager = "StringKeypadOptions_TaskManager";
        public static readonly string StringKeypadOptions_SAS = "StringKeypadOptions_SAS";
        public static readonly string StringKeypadOptions_CloseApp = "StringKeypadOptions_CloseApp";
        public static readonly string StringKeypadOptions_WindowsContext = "StringKeypadOptions_WindowsContext";
        public static readonly string StringKeypadOptions_WindowsExplorer = "StringKeypadOptions_WindowsExplorer";
        public static readonly string StringKeypadOptions_LockConsole = "StringKeypadOptions_LockConsole";
        public static readonly string StringKeypadOptions_LockOrientation = "StringKeypadOptions_LockOrientation";
        public static readonly string StringKeypadOptions_EnDisTouchscreen = "StringKeypadOptions_EnDisTouchscreen";
        public static readonly string StringKeypadOptions_Maximize = "StringKeypadOptions_Maximize";
        public static readonly string StringKeypadOptions_Minimize = "StringKeypadOptions_Minimize";
        public static readonly string StringKeypadOptions_MinimizeAll = "StringKeypadOptions_MinimizeAll";
        public static readonly string StringKeypadOptions_MoveWindowLeft = "StringKeypadOptions_MoveWindowLeft";
        public static readonly string StringKeypadOptions_MoveWindowRight = "StringKeypadOptions_MoveWindowRight";
        public static readonly string StringKeypadOptions_ShowDesktop = "StringKeypadOptions_ShowDesktop";
        public static readonly string StringKeypadOptions_VertMaximize = "StringKeypadOptions_VertMaximize";
        public static readonly string StringKeypadOptions_LaunchVoiceTyping = "StringKeypadOptions_LaunchVoiceTyping";
        /// <summary>
        /// Function-key option keys F1 to F12 follow the same pattern as the other keypad options,
        /// one key each.
        /// </summary>
        public static readonly string StringKeypadOptions_F1 = "StringKeypadOptions_F1";
        public static readonly string StringKeypadOptions_F2 = "StringKeypadOptions_F2";
        public static readonly string StringKeypadOptions_F3 = "StringKeypadOptions_F3";
        public static readonly string StringKeypadOptions_F4 = "StringKeypadOptions_F4";
        public static readonly string StringKeypadOptions_F5 = "StringKeypadOptions_F5";
        public static readonly string StringKeypadOptions_F6 = "StringKeypadOptions_F6";
        public static readonly string StringKeypadOptions_F7 = "StringKeypadOptions_F7";
        public static readonly string StringKeypadOptions_F8 = "StringKeypadOptions_F8";
        public static readonly string StringKeypadOptions_F9 = "StringKeypadOptions_F9";
        public static readonly string StringKeypadOptions_F10 = "StringKeypadOptions_F10";
        public static readonly string StringKeypadOptions_F11 = "StringKeypadOptions_F11";
        public static readonly string StringKeypadOptions_F12 = "StringKeypadOptions_F12";

        public static readonly string StringKeypadSystemSettings = "StringKeypadSystemSettings";
        public static readonly string StringKeypadSystemSettingsDescription = "StringKeypadSystemSettingsDescription";
        public static readonly string StringKeypadUserSettings = "StringKeypadUserSettings";
        public static readonly string StringKeypadUserSettingsDescription = "StringKeypadUserSettingsDescription";

        public static readonly string StringTitle = "StringTitle";

        public static readonly string StringTouchscreen = "StringTouchscreen";

        /// <summary>
        /// General-purpose keys that are not tied to one settings page.
        /// </summary>
        public static readonly string StringNotSet = "StringNotSet";
        public static readonly string StringError = "StringError";

        public static readonly string StringNone = "StringNone";

        public static readonly string StringSearching = "StringSearching";

        public static readonly string StringBarcodeTypePL5000 = "StringBarcodeTypePL5000";

        public static readonly string StringQuectel = "StringQuectel";
        public static readonly string StringSierra = "StringSierra";
        public static readonly string StringRegulatory = "StringRegulatory";

        /// <summary>
        /// Touchscreen keys. Most modes come as a pair: a label key and a matching Description key,
        /// each looked up separately.
        /// </summary>
        public static readonly string StringTouchscreenFinger = "StringTouchscreenFinger";
        public static readonly string StringTouchscreenFingerDescription = "StringTouchscreenFingerDescription";
        public static readonly string StringTouchscreenFingerStylus = "StringTouchscreenFingerStylus";
        public static readonly string StringTouchscreenFingerStylusDescription = "StringTouchscreenFingerStylusDescription";
        public static readonly string StringTouchscreenErrorGettingDriver = "StringTouchscreenErrorGettingDriver";
        public static readonly string StringTouchscreenErrorReadingFromDriver = "StringTouchscreenErrorReadingFromDriver";
        public static readonly string StringTouchErrorUpdating = "StringTouchErrorUpdating";
        public static readonly string StringTouchscreenGlove = "StringTouchscreenGlove";
        public static readonly string StringTouchscreenGloveDescription = "StringTouchscreenGloveDescription";
        public static readonly string StringTouchscreenStylus = "StringTouchscreenStylus";
        public static readonly string StringTouchscreenStylusDescription = "StringTouchscreenStylusDescription";
        public static readonly string StringTouchscreenWetFinger = "StringTouchscreenWetFinger";
        public static readonly string StringTouchscreenWetFingerDescription = "StringTouchscreenWetFingerDescription";
        public static readonly string StringTouchscreenWetStylus = "StringTouchscreenWetStylus";
        public static readonly string StringTouchscreenWetStylusDescription = "StringTouchscreenWetStylusDescription";
        public static readonly string StringTouchSuccessUpdating = "StringTouchSuccessUpdating";
        public static readonly string StringTouchscreenWrongProfile = "StringTouchscreenWrongProfile";
        public static readonly string StringTouchscreenAllowEdgeSwipe = "StringTouchscreenAllowEdgeSwipe";
        public static readonly string StringTouchscreenNextSignIn = "StringTouchscreenNextSignIn";
        public static readonly string StringTouchscreenLoadedVersion = "StringTouchscreenLoadedVersion";
        public static readonly string StringTouchscreenSettingsLabel = "StringTouchscreenSettingsLabel";

        /// <summary>
        /// RS-232 keys. More of them, for port choice and pin 9 options, follow after the first
        /// GNSS block.
        /// </summary>
        public static readonly string StringRs232 = "StringRs232";
        public static readonly string StringRs232Enable = "StringRs232Enable";
        public static readonly string StringRs232ErrorIoDriver = "StringRs232ErrorIoDriver";

        public static readonly string StringGnss = "StringGnss";
        public static readonly string StringGnssBeiDouSentences = "StringGnssBeiDouSentences";
        public static readonly string StringGnssGalileoSentences = "StringGnssGalileoSentences";
        public static readonly string StringGnssGlonassSentences = "StringGnssGlonassSentences";
        public static readonly string StringGnssGpsSentences = "StringGnssGpsSentences";
        /// <summary>
        /// The on/off button keys sit among the GNSS keys but carry no Gnss prefix.
        /// </summary>
        public static readonly string StringOnOffButtonOff = "StringOnOffButtonOff";
        public static readonly string StringOnOffButtonOn = "StringOnOffButtonOn";
        public static readonly string StringGnssBeiDouDescription = "StringGnssBeiDouDescription";
        public static readonly string StringGnssGalileoDescription = "StringGnssGalileoDescription";
        public static readonly string StringGnssGlonassDescription = "StringGnssGlonassDescription";
        public static readonly string StringGnssGpsDescription = "StringGnssGpsDescription";

        public static readonly string StringRs232Rs232Port = "StringRs232Rs232Port";

        public static readonly string StringRs232ConfigureSignals = "StringRs232ConfigureSignals";
        public static readonly string StringRs232ConfigurePin9 = "StringRs232ConfigurePin9";
        public static readonly string StringRs232Pin9DisablePowerSleep = "StringRs232Pin9DisablePowerSleep";
        public static readonly string StringRs232Pin9DtrEnabled12V = "StringRs232Pin9DtrEnabled12V";
        public static readonly string StringRs232Pin9DtrEnabled5V = "StringRs232Pin9DtrEnabled5V";
        public static readonly string StringRs232Pin9Input = "StringRs232Pin9Input";
        public static readonly string StringRs232Pin9Power12V = "StringRs232Pin9Power12V";
        public static readonly string StringRs232Pin9Power5V = "StringRs232Pin9Power5V";

        public static readonly string StringRs232BuiltInPort = "StringRs232BuiltInPort";
        public static readonly string StringRs232DockPort = "StringRs232DockPort";
        
        public static readonly string StringRs232CloseOtherApps = "StringRs232CloseOtherApps";

        public static readonly string StringGnssConnected = "StringGnssConnected";
        public static readonly string StringGnssConnectionStatus = "StringGnssConnectionStatus";
        public static readonly string StringGnssDisconnected = "StringGnssDisconnected";
        public static readonly string StringGnssModel = "StringGnssModel";

        public static readonly string StringGnssErrorReadingSettings = "StringGnssErrorReadingSettings";

        /// <summary>
        /// Keypad keys P1 to P8, one per numbered entry, placed here rather than with the other
        /// keypad keys.
        /// </summary>
        public static readonly string StringKeypadP1 = "StringKeypadP1";
        public static readonly string StringKeypadP2 = "StringKeypadP2";
        public static readonly string StringKeypadP3 = "StringKeypadP3";
        public static readonly string StringKeypadP4 = "StringKeypadP4";
        public static readonly string StringKeypadP5 = "StringKeypadP5";
        public static readonly string StringKeypadP6 = "StringKeypadP6";
        public static readonly string StringKeypadP7 = "StringKeypadP7";
        public static readonly string StringKeypadP8 = "StringKeypadP8";

        public static readonly string StringGnssErrorWritingSettings = "StringGnssErrorWritingSettings";
        public static readonly string StringGnssModemNeedsResetMessage = "StringGnssModemNeedsResetMessage";
        public static readonly string StringGnssResetModem = "StringGnssResetModem";

        public static readonly string StringErrorMissingDLL = "StringErrorMissingDLL";

        public static readonly string StringTouchscreenErrorWrongLcdId = "StringTouchscreenErrorWrongLcdId";

        public static readonly string StringRestoreDefaults = "StringRestoreDefaults";
        public static readonly string StringKeypadRestoreDefaultsDescription = "StringKeypadRestoreDefaultsDescription";
        public static readonly string StringKeypadRestoreAllUserDefaults = "StringKeypadRestoreAllUserDefaults";
        public static readonly string StringKeypadRestorePerUserDefaults = "StringKeypadRestorePerUserDefaults";

        public static readonly string StringGnssRestoreDefaultsDescription = "StringGnssRestoreDefaultsDescription";

        /// <summary>
        /// Misc keys. The A, B and C suffixes mark separate keys, each looked up on its own.
        /// </summary>
        public static readonly string StringMisc = "StringMisc";
        public static readonly string StringMiscBatteryStorageSwitchDescription = "StringMiscBatteryStorageSwitchDescription";
        public static readonly string StringMiscBatteryStorageAppDescription = "StringMiscBatteryStorageAppDescription";
        public static readonly string StringMiscBatteryStorageAppDescriptionA = "StringMiscBatteryStorageAppDescriptionA";
        public static readonly string StringMiscBatteryStorageAppDescriptionB = "StringMiscBatteryStorageAppDescriptionB";
        public static readonly string StringMiscBatteryStorageCharging = "StringMiscBatteryStorageCharging";
        public static readonly string StringMiscBatteryStorageDischarging = "StringMiscBatteryStorageDischarging";
        public static readonly string StringMiscBatteryStorageButtonDescription = "StringMiscBatteryStorageButtonDescription";
        public static readonly string StringMiscBatteryStorageDescriptionShutdown = "StringMiscBatteryStorageDescriptionShutdown";
        public static readonly string StringMiscBatteryStorageButtonDescriptionA = "StringMiscBatteryStorageButtonDescriptionA";
        public static readonly string StringMiscBatteryStorageButtonDescriptionB = "StringMiscBatteryStorageButtonDescriptionB";
        public static readonly string StringMiscBatteryStorageButtonDescriptionC = "StringMiscBatteryStorageButtonDescriptionC";
        public static readonly string StringMiscRestoreAllDefaultsDescription = "StringMiscRestoreAllDefaultsDescription";

        

        /// <summary>
        /// Modem error keys, grouped apart from the GNSS keys that mention a modem reset.
        /// </summary>
        public static readonly string StringErrorModemTimeout = "StringErrorModemTimeout";
        public static readonly string StringErrorResettingModem = "StringErrorResettingModem";
        public static readonly string StringErrorSendingModemResetCommand = "StringErrorSendingModemResetCommand";

        public static readonly string StringRestoringDefaultSettingsDescription = "StringRestoringDefaultSettingsDescription";

        #endregion


        /// <summary>
        /// Returns the localized text for the key in message. If that text is missing or empty it
        /// returns the English text, and if neither resource has the key it returns string.Empty.
        /// message must not be null: the first Equals call on it throws NullReferenceException as
        /// soon as any data element is scanned. A resource whose text is not well-formed XML makes
        /// LoadXml throw XmlException, which reaches the caller because nothing here catches it.
        /// </summary>
        public static string Translate(string message)
        {
            // string.Empty marks "not found yet". The English fallback below runs whenever
            // toReturn is still empty, so a localized entry whose value is blank falls back as
            // well.
            string toReturn = string.Empty;
            // Stays empty when the language has no resource of its own, which makes HasChildNodes
            // false below and skips the localized scan.
            var xDocument = new XmlDocument();

            // The language comes from CurrentUICulture, the display language, and from its Parent.
            // For a specific culture such as "de-DE" the parent is "de", so this gives "de". For a
            // neutral culture such as "de" the parent is the invariant culture, whose two-letter
            // name is "iv", so the switch falls to the default and English is used.
            string siteUICulture = CultureInfo.CurrentUICulture.Parent.TwoLetterISOLanguageName;
            // Only six languages have their own resource, and any other two-letter code, including
            // "en" and "iv", takes the default branch. Example: fr-CA has parent "fr" and loads
            // Strings_fr, and pt-BR has parent "pt" and loads Strings_pt.
            switch( siteUICulture )
            {
                case "de":
                    xDocument.LoadXml(Properties.Resources.Strings_de);
                    break;
                
                case "es":
                    xDocument.LoadXml(Properties.Resources.Strings_es);
                    break;
                
                case "fr":
                    xDocument.LoadXml(Properties.Resources.Strings_fr);
                    break;
                
                case "ja":
                    xDocument.LoadXml(Properties.Resources.Strings_ja);
                    break;
                
                case "nl":
                    xDocument.LoadXml(Properties.Resources.Strings_nl);
                    break;
                
                case "pt":
                    xDocument.LoadXml(Properties.Resources.Strings_pt);
                    break;
                
                default:
                    //no need to change the language as the default one is English
                    break;
            }

            // A loaded document always has at least its root element, so this is false only when
            // the switch loaded nothing.
            if (xDocument.HasChildNodes)
            {
                // The XPath is relative to the document node, so it selects data elements that are
                // direct children of a top-level element named root. Entries nested deeper, or
                // under a differently named root, are not found. Matches are tried in document
                // order.
                foreach (XmlNode nodeData in xDocument.SelectNodes("root/data"))
                {
                    // Every data element needs a name attribute, otherwise the indexer returns
                    // null and reading Value throws NullReferenceException. String.Equals here is
                    // ordinal and case-sensitive, so "stringupdate" does not match "StringUpdate".
                    if (message.Equals(nodeData.Attributes["name"].Value))
                    {
                        // The first matching entry wins and the loop stops, so a later entry with
                        // the same name is never read. InnerText joins all text beneath the value
                        // element. A matching entry with no value child makes SelectSingleNode
                        // return null, and this line then throws.
                        toReturn = nodeData.SelectSingleNode("value").InnerText;
                        break;
                    }
                }
            }

            // Reached when the language has no resource, when the localized scan found no match,
            // and when it matched an entry with empty text. Example: under de-DE, if Strings_de
            // holds StringGnss with an empty value, toReturn is still "" here, so the English text
            // for StringGnss is returned instead.
            if(toReturn.Length == 0)
            {
                // A separate document leaves the localized one untouched. For English and all
                // other unlisted languages, this is the only document parsed on each call. For the
                // six listed languages, it is parsed only when the localized lookup comes back
                // empty.
                var xDocumentEn = new XmlDocument();
                xDocumentEn.LoadXml(Properties.Resources.Strings_en); //use the english strings

                // Same scan and same requirements as the localized one: each data element needs a
                // name attribute and a value child, the first match wins, and a key absent here
                // leaves toReturn empty.
                foreach (XmlNode nodeData in xDocumentEn.SelectNodes("root/data"))
                {
                    if (message.Equals(nodeData.Attributes["name"].Value))
                    {
                        toReturn = nodeData.SelectSingleNode("value").InnerText;
                        break;
                    }
                }
            }

            // Empty when neither resource held non-empty text for the key. Callers get "" rather
            // than null or the key itself, so a missing entry shows up as blank text.
            return toReturn;
        }

        
    }
}
