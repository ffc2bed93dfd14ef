/*
 * Writes the automatic-update preference as a DWORD under a local-machine key. It returns true
 * only when the key exists and the write succeeds.
 */
using Microsoft.Win32;

namespace ST1AppSetDefaults
{
    internal class Update
    {
        internal readonly Log _log;

        public Update(Log log)
        {
            _log = log;
        }

        public bool SetUpdateDefaults(UpdateSettings updateSettings)
        {
            try
            {
                // Opened for writing; a missing key gives null and false, and any exception is
                // swallowed and also gives false.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DorneBex", true))
                {
                    if (key != null)
                    {
                        key.SetValue("CheckForUpdatesAutomatically", updateSettings.CheckForUpdatesAutomatically, RegistryValueKind.DWord);
                        return true;
                    }
                }
            }
            catch
            {
                //throw away exceptions.
            }
            return false;
        }
    }
}
