/*
 * Holds a logger for miscellaneous defaults; applying those defaults changes nothing and always
 * reports success.
 */
using Microsoft.Win32;

using static ST1AppSetDefaults.Native;

namespace ST1AppSetDefaults
{
    class Misc
    {
        internal readonly Log _log;

        public Misc(Log log)
        {
            this._log = log;
        }

        public bool SetMiscDefaults(MiscSettings miscSettings)
        {
            return true;
        }
    }
}
