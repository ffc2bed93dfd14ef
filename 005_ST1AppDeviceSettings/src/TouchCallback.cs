using System.ComponentModel;

namespace ST1AppDeviceSettings
{
    /// <summary>
    /// Progress of a touch profile load, in percent, reported to the worker that runs it.
    /// </summary>
    internal delegate void TouchCallback(BackgroundWorker worker, int progress);
}
