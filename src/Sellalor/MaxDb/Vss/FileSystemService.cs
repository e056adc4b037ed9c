/*
 * Wraps file and directory operations behind IFileSystemService. GetDataPath creates per-database
 * folders under the common application data directory, using the protected access list built by
 * GetDirectorySecurity. The remaining members forward to System.IO, with extra handling for
 * missing directories, local-drive detection and removal of folders emptied by a move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace Sellalor.MaxDb.Vss
{
    public class FileSystemService : IFileSystemService
    {
        public FileSystemService()
        {
        }

        /// <summary>
        /// Builds the access list for new data folders: full control for built-in Administrators
        /// and LocalSystem, plus a named service account when it resolves, each inherited by
        /// subfolders and files.
        /// </summary>
        private DirectorySecurity GetDirectorySecurity()
        {
            var rootDirectorySecurity = new DirectorySecurity();

            var administratorsAR =
                new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);

            var localSystemAr = new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow);
            // If the account name cannot be translated on this machine, IdentityNotMappedException
            // is raised inside this block and only the other two entries are applied.
            try
            {
                var mssqlSystemAr = new FileSystemAccessRule(
                    new NTAccount("NT Service\\MSSQLSERVER"),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow); // might fail on non english systems!

                rootDirectorySecurity.AddAccessRule(mssqlSystemAr);
            }
            catch (IdentityNotMappedException)
            {
                // known service user missing, but anyway the we grant access to local system and administrators.
            }

            rootDirectorySecurity.AddAccessRule(administratorsAR);
            rootDirectorySecurity.AddAccessRule(localSystemAr);
            // Setting isProtected to true stops the folder from inheriting entries from its
            // parent, and the second argument keeps any already inherited entries as explicit
            // copies.
            rootDirectorySecurity.SetAccessRuleProtection(true, true);
            return rootDirectorySecurity;
        }

        /// <summary>
        /// Returns the per-database data folder and creates it with the restricted access list on
        /// first use; an existing folder keeps whatever permissions it already has.
        /// </summary>
        public string GetDataPath(string databaseName)
        {
            var datapath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Sellalor\\MaxBackVSSWriter\\data\\" + databaseName);
            if (!Directory.Exists(datapath))
            {
                Directory.CreateDirectory(datapath, GetDirectorySecurity());
            }

            return datapath;
        }

        public bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public void WriteAllBytes(string filePath, byte[] data)
        {
            File.WriteAllBytes(filePath, data);
        }

        public void FileDelete(string filePath)
        {
            File.Delete(filePath);
        }

        public X509Certificate ReadCertifcateFile(string filePath)
        {
            return X509Certificate.CreateFromCertFile(filePath);
        }

        /// <summary>
        /// Returns an empty array, rather than throwing, when the directory does not exist.
        /// </summary>
        public IEnumerable<string> GetFiles(string path, string pattern)
        {
            if (Directory.Exists(path))
            {
                return Directory.GetFiles(path, pattern);
            }
            else
            {
                return new string[0];
            }
        }

        /// <inheritdoc />
        public bool IsLocalPath(string path)
        {
            // GetDirectoryName throws ArgumentException on invalid characters and returns null for
            // a root or a null path; both cases count as local.
            string parentPath;
            try
            {
                parentPath = Path.GetDirectoryName(path);
            }
            catch (ArgumentException)
            {
                parentPath = null;
            }

            if (parentPath == null)
            {
                return true;
            }

            // A path is local when its root matches the name of a non-network drive, compared
            // case-insensitively; e.g. D:\data\x.log has root D:\. FirstOrDefault over the
            // booleans yields true if any drive matched and false otherwise.
            var directory = new DirectoryInfo(parentPath);
            return DriveInfo
                .GetDrives()
                .Where(drive => drive.DriveType != DriveType.Network)
                .Select(drive => string.Compare(directory.Root.FullName, drive.Name, StringComparison.OrdinalIgnoreCase) == 0)
                .FirstOrDefault(mightRootEquals => mightRootEquals);
        }

        /// <inheritdoc />
        public void MoveFile(string path, string newPath)
        {
            // The target folder is created first so the move can land in a folder that does not
            // exist yet.
            var directoryName = Path.GetDirectoryName(newPath);
            if (directoryName != null)
            {
                Directory.CreateDirectory(directoryName);
            }

            File.Move(path, newPath);
            // The source file is gone after the move, so FileInfo is used only to reach its former
            // folder.
            var fileInfo = new FileInfo(path);
            // remove all affected directories as cleanup
            var directoryInfo = fileInfo.Directory;
            // Walks upward deleting each empty folder and stops at the first non-empty one or at a
            // drive root, whose Parent is null; e.g. moving a\b\c\f.txt away deletes c, then b if
            // it is now empty.
            while (directoryInfo?.Parent != null && !directoryInfo.EnumerateFileSystemInfos().Any())
            {
                directoryInfo.Delete();
                directoryInfo = directoryInfo.Parent;
            }
        }
    }
}
