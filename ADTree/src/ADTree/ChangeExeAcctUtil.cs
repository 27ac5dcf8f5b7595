using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ADTree
{

    /// <summary>
    /// Switches the calling thread to another account's identity.
    /// </summary>
    public class ChangeExeAcctUtil
    {
        // Obtains user token.
        [DllImport("advapi32.dll")]
        static extern bool LogonUser(
          string lpszUsername, string lpszDomain, string lpszPassword,
          int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        // Gets the last Win32 error code.
        [DllImport("Kernel32.dll")]
        extern static int GetLastError();

        // Closes the token handle.
        [DllImport("Kernel32.dll")]
        extern static bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Impersonate a User
        /// </summary>
        public WindowsImpersonationContext Impersonate(string user,
                      string password, string domain)
        {
            WindowsImpersonationContext wic = null;

            // Call LogonUser to obtain a handle to an access token.
            IntPtr token;
            bool returnValue = LogonUser(user, domain, password, 8, 0, out token);
            if (returnValue)
            {
                // WindowsIdentity duplicates the token and the impersonated thread holds its own, so both are released here
                using (WindowsIdentity wi = new WindowsIdentity(token))
                {
                    // The calling thread runs as this user until the caller undoes the returned
                    // context, so the caller owns it.
                    wic = wi.Impersonate();
                }
                CloseHandle(token);
                return wic;
            }
            else
            {
                // A failed logon returns null instead of throwing, so callers must check for null
                // before using or undoing the context.
                return null;
            }
        }
    }
}
