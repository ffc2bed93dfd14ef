using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ST1SvcUpdateHelper
{
    internal static class Impersonation
    {
        private const String NOTIFIER_EXE = "ST1AppUpdateHelper.exe";
        private const String NOTIFIER_SHOW_SWITCH = "/show";

        /// <summary>
        /// Starts the update notifier from the DorneBex folder in the given session, as the user
        /// logged on there and on the interactive desktop. It runs on the timer thread, so every
        /// failure returns false and nothing is thrown.
        /// </summary>
        internal static bool ExecuteAppAsLoggedOnUser(uint sessionId)
        {
            bool bOk = false;
            IntPtr hUserToken = IntPtr.Zero;
            IntPtr hPrimaryToken = IntPtr.Zero;
            IntPtr pEnvironment = IntPtr.Zero;
            Native.PROCESS_INFORMATION pi = new Native.PROCESS_INFORMATION();

            try
            {
                // The folder is found as OnStart finds it.
                string programw6432 = Environment.GetEnvironmentVariable("ProgramW6432");
                if (string.IsNullOrEmpty(programw6432))
                    programw6432 = "c:\\Program Files\\";
                String dorneBexFolder = Path.Combine(programw6432, "DorneBex");
                String commandLine = "\"" + Path.Combine(dorneBexFolder, NOTIFIER_EXE) + "\" " + NOTIFIER_SHOW_SWITCH;

                // The session's user token is an impersonation token; a process needs a primary one.
                if (Native.WTSQueryUserToken(sessionId, out hUserToken) &&
                    Native.DuplicateTokenEx(hUserToken, Native.MAXIMUM_ALLOWED, IntPtr.Zero, Native.SecurityImpersonation, Native.TokenPrimary, out hPrimaryToken) &&
                    Native.CreateEnvironmentBlock(out pEnvironment, hPrimaryToken, false))
                {
                    Native.STARTUPINFO si = new Native.STARTUPINFO();
                    si.cb = Marshal.SizeOf(typeof(Native.STARTUPINFO));
                    si.lpDesktop = "winsta0\\default";

                    bOk = Native.CreateProcessAsUser(hPrimaryToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, Native.CREATE_UNICODE_ENVIRONMENT, pEnvironment, dorneBexFolder, ref si, out pi);
                }
            }
            catch (Exception) { bOk = false; }

            if (IntPtr.Zero != pi.hThread)
                Native.CloseHandle(pi.hThread);
            if (IntPtr.Zero != pi.hProcess)
                Native.CloseHandle(pi.hProcess);
            if (IntPtr.Zero != pEnvironment)
                Native.DestroyEnvironmentBlock(pEnvironment);
            if (IntPtr.Zero != hPrimaryToken)
                Native.CloseHandle(hPrimaryToken);
            if (IntPtr.Zero != hUserToken)
                Native.CloseHandle(hUserToken);

            return bOk;
        }
    }
}
