using Mono.Unix;
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.IO.Abstractions;

namespace SharedFilesLocation
{
    /// <summary>
    /// Class for setting permissions on files.
    /// Only works on Windows and unix based systems.
    /// Do not use this class on systems other than Windows and unix based systems.
    /// </summary>
    public class FilesPermissions : IFilesPermissions
    {
        /// <summary>
        /// The instance used by code that is not built through dependency injection.
        /// </summary>
        public static IFilesPermissions GlobalInstance { get; } = new FilesPermissions(new FileSystem());

           /// <summary>
        /// The WindowsPermissionFullControl constant. Used to set full control on windows files.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private const FileSystemRights WindowsPermissionFullControl = FileSystemRights.FullControl;

        /// <summary>
        /// Abstraction used for existence checks and Windows directory creation, so callers can
        /// substitute the file system; the Unix branches and the Windows file check go straight to
        /// the real disk.
        /// </summary>
        private IFileSystem _fileSystem;

        /// <summary>
        /// The file permissions class constructor.
        /// </summary>
        /// <param name="fileSystem">The file system interface</param>
        public FilesPermissions(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Sets the file permissions so only the root user can read and/or write and/or execute the file.
        /// On Windows, the permissions are set so only the administrators group can read and/or write and/or execute the file.
        /// </summary>
        /// <param name="path">The file path</param>
        public void SetAdminOnlyPermissionsOnFile(string path, bool write = true, bool execute = false)
        {
            // Windows and Unix differ in model: Windows gets an ACL for Administrators and SYSTEM,
            // while Linux and macOS hand ownership to root with owner-only mode bits.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsSetAdminOnlyPermissions(path);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // On Unix, "admin only" means owned by root with group and other bits cleared.
                SetUserOnlyPermissionsOnFile("root", path, write, execute);
            }
            else
            {
                throw new PlatformNotSupportedException("This method is only supported on Windows, Linux and MacOS");
            }
        }

        /// <summary>
        /// Sets the file permissions for a Windows file, so only users of the local administrators group have full control of the file.
        /// </summary>
        /// <remarks>This method should only be used for files.</remarks>
        /// <param name="path">The file path</param>
        /// <seealso cref="WindowsPermissionFullControl"/>
        private static void WindowsSetAdminOnlyPermissions(string path)
        {
            // Throws before any ACL work, so a missing path never yields a partial security
            // change.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("File not found", path);
            }

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("This method is only supported on Windows");
            }

            FileInfo fileInfo = new FileInfo(path);
            FileSecurity fileSecurity = fileInfo.GetAccessControl();

            // Protecting the ACL and dropping inheritance comes first; otherwise rules inherited
            // from the parent folder would survive the removals below and keep granting access.
            fileSecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            // Only explicit rules are listed (includeInherited is false), because inherited rules
            // were just cut off by the protection step.
            var accessRules = fileSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule rule in accessRules)
            {
                // Removal happens only on the in-memory FileSecurity; nothing on disk changes
                // until SetAccessControl runs.
                fileSecurity.RemoveAccessRule(rule);
            }

            FileSystemAccessRule adminsGroupRule = new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                WindowsPermissionFullControl,
                AccessControlType.Allow);

            FileSystemAccessRule localSystemRule = new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                WindowsPermissionFullControl,
                AccessControlType.Allow);

            // Both SYSTEM and Administrators get full control, so the service running as SYSTEM
            // can still open the file after lock-down.
            fileSecurity.AddAccessRule(adminsGroupRule);
            fileSecurity.AddAccessRule(localSystemRule);

            // The single write that applies protection, removals and new rules together.
            fileInfo.SetAccessControl(fileSecurity);
        }

        /// <summary>
        /// Creates a directory and sets the parent directories admin only permissions if they don't exist.
        /// </summary>
        /// <param name="path">The directory path</param>
        /// <seealso cref="SetAdminOnlyPermissionsOnFile"/>
        public void CreateDirectoryWithAdminOnlyPermissions(string path)
        {
            // An existing directory is returned untouched: its current permissions are neither
            // checked nor tightened.
            if (_fileSystem.Directory.Exists(path))
            {
                return;
            }

            // Missing ancestors are created first by recursion, so each new level gets the same
            // restricted ACL or mode; the recursion ends at the root, where GetParent returns
            // null.
            IDirectoryInfo? parentInfo = _fileSystem.Directory.GetParent(path);
            if (parentInfo != null && !parentInfo.Exists)
            {
                CreateDirectoryWithAdminOnlyPermissions(parentInfo.FullName);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                DirectorySecurity directorySecurity = new DirectorySecurity();
                // Protected ACL so the new directory does not pick up broader rules inherited from
                // its parent.
                directorySecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: true);

                directorySecurity.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));

                directorySecurity.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));

                // The ACL is applied as part of creation, so the directory never exists with
                // default permissions.
                _fileSystem.Directory.CreateDirectory(path, directorySecurity);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var directoryInfo = new UnixDirectoryInfo(path);
                var accessPermissions = FileAccessPermissions.UserReadWriteExecute;
                // Mode 0700 at creation; ownership is changed only afterwards, so it briefly
                // belongs to the process user.
                directoryInfo.Create(accessPermissions);
                directoryInfo.SetOwner("root");
            }
            else
            {
                throw new PlatformNotSupportedException("This method is only supported on Windows, Linux and MacOS");
            }
        }

        #region Mono.Unix

        /// <summary>
        /// Sets the file permissions so only the owner user can read and/or write and/or execute the file.
        /// </summary>
        /// <remarks>This method should only be used for files.</remarks>
        /// <param name="path">The file path</param>
        public void SetUserOnlyPermissionsOnFile(string userName, string path, bool write = true, bool execute = false)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // A fresh FileSecurity replaces the file's whole ACL, so any earlier rules for
                // other accounts are dropped.
                FileSecurity fileSecurity = new FileSecurity();
                fileSecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: true);

                // Read is always granted; write and execute only add rights and never take Read
                // away.
                var fileSystemRights = FileSystemRights.Read;
                if (write)
                {
                    fileSystemRights |= FileSystemRights.Modify;
                }
                if (execute)
                {
                    fileSystemRights |= FileSystemRights.ReadAndExecute;
                }

                // The account name is resolved by Windows when the rule is applied; an unknown
                // name makes the call throw.
                fileSecurity.AddAccessRule(new FileSystemAccessRule(
                    userName,
                    fileSystemRights,
                    AccessControlType.Allow));

                fileSecurity.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));

                fileSecurity.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));

                _fileSystem.File.SetAccessControl(path, fileSecurity);
            }

            // A separate if rather than else-if: an unsupported platform simply does nothing here,
            // unlike the other methods, which throw.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var unixFileInfo = new UnixFileInfo(path);
                // Only owner bits are set, so group and other end up with no access, e.g.
                // write=true, execute=false gives 0600.
                var accessPermissions = FileAccessPermissions.UserRead;
                if (write)
                {
                    accessPermissions |= FileAccessPermissions.UserWrite;
                }

                if (execute)
                {
                    accessPermissions |= FileAccessPermissions.UserExecute;
                }

                // The mode is set before ownership changes; the order matters if the process
                // cannot chmod the file once another user owns it.
                unixFileInfo.FileAccessPermissions = accessPermissions;
                unixFileInfo.SetOwner(userName);
            }
        }

        /// <summary>
        /// Creates a directory and sets the parent directories user only permissions if they don't exist.
        /// </summary>
        /// <param name="path">The directory path</param>
        /// <seealso cref="SetUserOnlyPermissionsOnFile"/>
        public void CreateDirectoryWithUserOnlyPermissions(string userName, string path)
        {
            // Same early return as the admin variant: existing directories keep whatever owner and
            // permissions they already have.
            if (_fileSystem.Directory.Exists(path))
            {
                return;
            }

            IDirectoryInfo? parentInfo = _fileSystem.Directory.GetParent(path);
            if (parentInfo != null && !parentInfo.Exists)
            {
                // Every missing ancestor is created and owned by the same user, not by root.
                CreateDirectoryWithUserOnlyPermissions(userName, parentInfo.FullName);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                DirectorySecurity directorySecurity = new DirectorySecurity();
                directorySecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: true);

                // The named user gets full control of the directory, more than the Read/Modify
                // granted on files.
                directorySecurity.AddAccessRule(new FileSystemAccessRule(
                    userName,
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));

                var adminAccessRule = new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow);

                var systemAccessRule = new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow);

                directorySecurity.AddAccessRule(adminAccessRule);
                directorySecurity.AddAccessRule(systemAccessRule);

                _fileSystem.Directory.CreateDirectory(path, directorySecurity);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var directoryInfo = new UnixDirectoryInfo(path);
                var accessPermissions = FileAccessPermissions.UserReadWriteExecute;
                directoryInfo.Create(accessPermissions);
                // Changing the owner to a user other than the current one needs root rights on
                // Unix.
                directoryInfo.SetOwner(userName);
            }
            else
            {
                throw new PlatformNotSupportedException("This method is only supported on Windows, Linux and MacOS");
            }
        }

        #endregion
    }
}
