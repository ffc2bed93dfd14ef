namespace ST1AppDiagnostic
{
    /// <summary>
    /// The texts of the warning windows and toasts, in plain English.
    /// </summary>
    internal class Message
    {
        public readonly string StringChargerRequiredTitle = "Charger required";
        public readonly string StringChargerRequiredMessage = "Keep the charger connected. The batteries cannot power the tablet right now.";
        public readonly string StringChargerOptionalTitle = "Charger optional";
        public readonly string StringChargerOptionalMessage = "The batteries can power the tablet again. You may disconnect the charger.";

        public readonly string StringTemperatureTitle = "Battery temperature";
        public readonly string StringTemperatureMessage = "A battery is too hot or too cold. Move the tablet to a place with a moderate temperature.";
        public readonly string StringTemperatureExtremeTitle = "Battery temperature extreme";
        public readonly string StringTemperatureExtremeMessage = "A battery is at an extreme temperature and the tablet may shut down. Move the tablet to a place with a moderate temperature.";

        public readonly string StringBatteryTitle = "Battery capacity reduced";
        public readonly string StringBattery1Message = "Battery 1 holds much less charge than when new and should be replaced. Tap to learn more.";
        public readonly string StringBattery2Message = "Battery 2 holds much less charge than when new and should be replaced. Tap to learn more.";

        public readonly string StringFanTitle = "Fan";
        public readonly string StringFanStuckMessage = "The fan is not turning although the tablet is warm. Have the tablet serviced.";
        public readonly string StringFanStruggleMessage = "The fan is working harder than normal for its speed. Check that the fan vents are clear.";

        public readonly string StringUsbcChargerWimpyTitle = "The USB-C charger is too weak to power the tablet. Use a charger that supplies at least 20 V and 60 W.";

        public readonly string StringWetTitle = "Moisture detected";
        public readonly string StringWetMessage = "There is moisture in the USB-C port. The USB connectors are disabled until the port is dry.";
        public readonly string StringDryTitle = "USB-C port dry";
        public readonly string StringDryMessage = "The USB-C port is dry. The USB connectors work again.";

        /// <summary>
        /// Gives the text a toast shows for a message: the message itself.
        /// </summary>
        public string Write(string message)
        {
            return message;
        }
    }
}
