using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ADTree
{

    public class ChangeExeAcctUtil
    {
        // Obtains user token.
        [DllImport("advapi32.dll")]
        static extern bool LogonUser(
          string lpszUsername, string lpszDomain, string lpszPassword,
          int dwLogonType, int dwLogonProvider, out int phToken);

        // Gets the last Win32 error code.
        [DllImport("Kernel32.dll")]
        extern static int GetLastError();
        /// <summary>
        /// Impersonate a User
        /// </summary>
        public WindowsImpersonationContext Impersonate(string user,
                      string password, string domain)
        {
            WindowsImpersonationContext wic = null;

            // Call LogonUser to obtain a handle to an access token.
            int token;
            bool returnValue = LogonUser(user, domain, password, 8, 0, out token);
            if (returnValue)
            {
                IntPtr token2 = new IntPtr(token);
                WindowsIdentity wi = new WindowsIdentity(token2);
                wic = wi.Impersonate();
                return wic;
            }
            else
            {
                return null;
            }
        }
    }
}
