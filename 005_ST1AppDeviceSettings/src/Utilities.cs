namespace ST1AppDeviceSettings
{
    /// <summary>
    /// Shared helpers of the models; the GNSS models import it with using static, and nothing of
    /// it is called today.
    /// </summary>
    internal static class Utilities
    {
    }
}
