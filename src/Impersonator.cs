using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ComponentModel;

namespace GenericHotFolder
{
    /// <summary>
    /// Runs code under another account between construction and Dispose; use it in a using block so
    /// the identity is always restored.
    /// </summary>
    public class Impersonator : IDisposable
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2; // This logon type is intended for users who will be interactively using the computer, such as a user being logged on by a terminal server, remote shell, or similar process. This logon type has the additional expense of caching logon information for disconnected operations; therefore, it is inappropriate for some client/server applications, such as a mail server.
        private const int LOGON32_PROVIDER_DEFAULT = 0; 

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int LogonUser(
            string lpszUserName,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        private WindowsImpersonationContext impersonationContext;
        private WindowsIdentity windowsIdentity;

        public Impersonator(string userName, string domainName, string password)
        {
            ImpersonateValidUser(userName, domainName, password);
        }

        public void Dispose()
        {
            UndoImpersonation();
        }

        private void ImpersonateValidUser(String userName, String domain, String password)
        {
            IntPtr token = IntPtr.Zero;
            IntPtr tokenDuplicate = IntPtr.Zero;

            try
            {
                // revert to process identity
                if (RevertToSelf() == false)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // logon as the specified user
                if (LogonUser(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref token) == 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error());


                // Level 2 requests an impersonation-level token, which WindowsIdentity needs in
                // order to impersonate.
                if (DuplicateToken(token, 2, ref tokenDuplicate) == 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                
                // create a WindowsIdentity based on the new token and impersonate it
                windowsIdentity = new WindowsIdentity(tokenDuplicate);
                // Impersonation is still active when this method returns; it is undone, and the
                // identity with its token disposed, only in Dispose.
                impersonationContext = windowsIdentity.Impersonate();
            }
            finally {
                // Both handles are closed even on failure; the WindowsIdentity keeps its own
                // duplicate, so closing here does not end impersonation.
                if (token != IntPtr.Zero)
                    CloseHandle(token);
                if (tokenDuplicate != IntPtr.Zero)
                    CloseHandle(tokenDuplicate);
            }
        }

        private void UndoImpersonation()
        {
            // Null when the constructor threw before impersonating, so Dispose then does nothing.
            if (impersonationContext != null)
                impersonationContext.Undo();
            if (windowsIdentity != null)
                windowsIdentity.Dispose();
        }

    }
}
