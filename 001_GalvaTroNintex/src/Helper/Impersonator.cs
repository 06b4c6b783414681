/*
 * Gets a Windows token for the account with LogonUser as an interactive logon, then impersonates
 * it on the current thread until Dispose. Dispose undoes the impersonation before closing the
 * token. If the logon fails, the constructor throws Win32Exception with the logon's error code. If
 * impersonation fails, the token is released before the exception is rethrown.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GalvaTro.Nintex.Helper
{
    /// <summary>
    /// Logs an account on through the Windows logon API and impersonates it until disposed.
    /// The constructor throws when the logon fails.
    /// </summary>
    public class Impersonator : IDisposable
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        private IntPtr token = IntPtr.Zero;
        private WindowsImpersonationContext impersonationContext;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public Impersonator(string userName, string domain, string password)
        {
            if (!LogonUser(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
            {
                // The error code can be read here because the import sets SetLastError, and it
                // must be read right after LogonUser.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                impersonationContext = new WindowsIdentity(token).Impersonate();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Both fields are reset after release, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (impersonationContext != null)
            {
                impersonationContext.Undo();
                impersonationContext = null;
            }

            if (token != IntPtr.Zero)
            {
                CloseHandle(token);
                token = IntPtr.Zero;
            }
        }
    }
}
