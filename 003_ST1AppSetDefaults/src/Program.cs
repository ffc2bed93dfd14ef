/*
 * Applies device defaults once per process. It writes a start line to the log, takes a named mutex
 * so a second running copy exits with code 1, loads the settings, then applies touch, GNSS,
 * keypad, RS232, misc and update settings in that order. Each group has its own try block, so an
 * exception in one group is logged and recorded as a bit while the groups after it still run. The
 * exit code is the OR of one bit per group that returned false or threw, and 0 means every group
 * reported success.
 */
using System;
using System.Threading;

namespace ST1AppSetDefaults
{
    class Program
    {
        /// <summary>
        /// Each code is a separate bit, so several combine without clashing; for example, keypad
        /// returning false and RS232 throwing gives 0x20 | 0x100 = 0x120.
        /// </summary>
        internal const int ERROR_ANOTHER_INSTANCE_RUNNING = 0x01;
        internal const int ERROR_UPDATING_TOUCH = 0x02;
        internal const int EXCEPTION_UPDATING_TOUCH = 0x04;
        internal const int ERROR_UPDATING_GNSS = 0x08;
        internal const int EXCEPTION_UPDATING_GNSS = 0x10;
        internal const int ERROR_UPDATING_KEYPAD = 0x20;
        internal const int EXCEPTION_UPDATING_KEYPAD = 0x40;
        internal const int ERROR_UPDATING_RS232 = 0x80;
        internal const int EXCEPTION_UPDATING_RS232 = 0x100;
        internal const int ERROR_UPDATING_MISC = 0x200;
        internal const int EXCEPTION_UPDATING_MISC = 0x400;
        internal const int ERROR_UPDATING_UPDATE = 0x800;
        internal const int EXCEPTION_UPDATING_UPDATE = 0x1000;

        /// <summary>
        /// Fixed name shared by every instance of the app: whichever process creates the mutex
        /// first runs, and the rest see mutexCreated as false.
        /// </summary>
        internal const string UniqueMutexName = "{CC87956F-A11B-4D48-8D3F-65FBE091493B}";

        internal const string SUB_GUID_HARD_DISK = "0012ee47-9041-4b5d-9b77-535fba8b1442";
        internal const string SETTING_GUID_AHCI_LINK = "0b2d69d7-a2a1-449c-9680-f91c70521c60";

        internal static void Main()
        {
            int exitCode = 0;
            Log log = new Log();  //create log to size zero in case not exists

            log.LogMessage("Starting SetDefaults app");
            
            //https://stackoverflow.com/questions/229565/what-is-a-good-pattern-for-using-a-global-mutex-in-c
            //this approach is used instead of Assemlby based since that only works per user, these should be mutually exclusive across all users
            //unable to recalll what #{} syntax is, so using " quotes instead, used {} to make it obvious this is a GUID
            Mutex mutex = new Mutex(true, UniqueMutexName, out bool mutexCreated);
            // mutexCreated is false when a mutex of that name already exists; in that case
            // initiallyOwned = true gives this call no ownership.
            if (mutexCreated == false)  //here mean another instance of this app is running
            {
                Environment.Exit(ERROR_ANOTHER_INSTANCE_RUNNING);
                mutex?.Dispose();
                return;
            }

            // Every group below reads only its own section of ds.settings, for example
            // ds.settings.Keypad for the keypad writer.
            DefaultSettings ds = new DefaultSettings(log);  //load settings, exceptions are handled there
            
            // Set touch configuration
            try
            {
                Touch touch = new Touch(log);
                // A false return sets the group's ERROR bit and an exception sets its EXCEPTION
                // bit; the groups below repeat this pattern with their own pair of bits.
                if (false == touch.UpdateTouchProfile(ds.settings.Touchscreen))
                {
                    exitCode |= ERROR_UPDATING_TOUCH;
                }
            }
            catch
            {
                exitCode |= EXCEPTION_UPDATING_TOUCH;
                log.LogMessage("Exception updating touch profile");
            }

            // Set GNSS
            try
            {
                Gnss gnss = new Gnss(log);
                if (false == gnss.SetGnssDefaults(ds.settings.GNSS))
                {
                    exitCode |= ERROR_UPDATING_GNSS;
                }
            }
            catch
            {
                exitCode |= EXCEPTION_UPDATING_GNSS;
                log.LogMessage("Exception updating GNSS settings");
            }

            // Set keypad
            try
            {
                // The keypad writer joins its registry writes with non-short-circuit &, so every
                // write is attempted and any single failure makes it return false.
                Keypad keypad = new Keypad(log);
                if (false == keypad.SetKeypadDefaults(ds.settings.Keypad))
                {
                    exitCode |= ERROR_UPDATING_KEYPAD;
                }
            }
            catch
            {
                exitCode |= EXCEPTION_UPDATING_KEYPAD;
                log.LogMessage("Exception updating keypad settings");
            }

            // Set RS232 if there is a built-in RS232
            try
            {
                // The RS232 writer returns true when the hardware has no built-in port, so such
                // devices leave both RS232 bits clear; a driver that fails to open gives
                // ERROR_UPDATING_RS232.
                Rs232 rs232 = new Rs232(log);
                if (false == rs232.SetRs232Defaults(ds.settings.RS232))
                {
                    exitCode |= ERROR_UPDATING_RS232;
                }
            }
            catch
            {
                exitCode |= EXCEPTION_UPDATING_RS232;
                log.LogMessage("Exception updating RS232 settings");
            }

            // Set misc settings
            try
            {
                Misc misc = new Misc(log);
                if (false == misc.SetMiscDefaults(ds.settings.Misc))
                {
                    exitCode |= ERROR_UPDATING_MISC;
                }
            }
            catch
            {
                exitCode |= EXCEPTION_UPDATING_MISC;
                log.LogMessage("Exception updating misc settings");
            }

            // Set Update settings
            try
            {
                Update update = new Update(log);
                if (false == update.SetUpdateDefaults(ds.settings.Update))
                {
                    exitCode |= ERROR_UPDATING_UPDATE;
                }
            }
            catch
            {
                exitCode |= EXCEPTION_UPDATING_UPDATE;
                log.LogMessage("Exception updating update settings");
            }

            // Ends the process with the accumulated bits, or 0 when no group failed.
            Environment.Exit(exitCode);

            mutex.Dispose();
        }
    }
}
