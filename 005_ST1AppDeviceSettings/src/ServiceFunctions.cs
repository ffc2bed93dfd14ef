namespace ST1AppDeviceSettings
{
    /// <summary>
    /// Custom commands the update service (ST1SvcUpdateHelper) takes in OnCustomCommand.
    /// </summary>
    internal enum ServiceFunctions
    {
        /// <summary>
        /// Resets the service's last-checked time so that it checks for updates now.
        /// </summary>
        CheckForUpdatesNow = 128
    }
}
