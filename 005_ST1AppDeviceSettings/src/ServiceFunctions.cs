namespace ST1AppDeviceSettings
{
    /// <summary>
    /// Custom commands the update service (ST1SvcUpdateHelper) takes in OnCustomCommand.
    /// </summary>
    internal enum ServiceFunctions
    {
        /// <summary>
        /// Stamps the service's last-checked time (LastCheckedTicks) and restarts its timer at the
        /// normal check frequency; it does not check for updates itself.
        /// </summary>
        CheckForUpdatesNow = 128
    }
}
