using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Plugin.Common
{
    public class PermissionController
    {
        private string path;

        public PermissionController(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Adds an allow rule with the given rights for the built-in Users group to the file's ACL.
        /// </summary>
        public void Allow(FileSystemRights rights)
        {
            FileSecurity security;
            try
            {
                security = File.GetAccessControl(path);
            }
            catch (PlatformNotSupportedException)
            {
                // Mono on Linux has no file ACLs: the file keeps the rights it was made with.
                return;
            }
            SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            security.AddAccessRule(new FileSystemAccessRule(users, rights, AccessControlType.Allow));
            File.SetAccessControl(path, security);
        }
    }
}
