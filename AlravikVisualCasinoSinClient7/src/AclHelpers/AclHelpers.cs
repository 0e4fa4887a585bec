/*
 * Adds an allow rule for the built-in Everyone group (the world SID) to the ACL of an existing
 * file or directory, keeping the entries already there. One rule is built, then the current ACL is
 * read, extended and written back through FileInfo or DirectoryInfo. Any failure, including a
 * missing path, is caught and printed to the console, so callers get neither an exception nor a
 * result to test.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;


namespace AclHelpers
{
    public static class AclHelpers
    {
        /// <summary>
        /// isDirectory decides both the rule's inheritance and whether the path is opened as a
        /// FileInfo or a DirectoryInfo, so it has to match what the path really is.
        /// </summary>
        public static void GrantReadWriteToEveryone(string path, bool isDirectory = false)
        {
            try
            {
                // This exception is thrown inside the try, so it becomes a console message and
                // never reaches the caller.
                if (!File.Exists(path) && !Directory.Exists(path))
                    throw new FileNotFoundException("Path not found: " + path);

                // "Everyone" SID
                var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                FileSystemAccessRule rule;

                if (isDirectory)
                {
                    // Files and subfolders created later inherit this rule, and
                    // PropagationFlags.None also applies it to the directory itself.
                    rule = new FileSystemAccessRule(
                        everyone,
                        FileSystemRights.ListDirectory |
                        FileSystemRights.CreateFiles |
                        FileSystemRights.AppendData |
                        FileSystemRights.ReadExtendedAttributes |
                        FileSystemRights.WriteExtendedAttributes |
                        FileSystemRights.ReadAttributes |
                        FileSystemRights.WriteAttributes |
                        FileSystemRights.ReadPermissions,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow);
                }
                else
                {
                    // Same rights as the directory branch, but with no inheritance. On a file,
                    // ListDirectory and CreateFiles have the same values as ReadData and
                    // WriteData.
                    rule = new FileSystemAccessRule(
                        everyone,
                        FileSystemRights.ListDirectory |
                        FileSystemRights.CreateFiles |
                        FileSystemRights.AppendData |
                        FileSystemRights.ReadExtendedAttributes |
                        FileSystemRights.WriteExtendedAttributes |
                        FileSystemRights.ReadAttributes |
                        FileSystemRights.WriteAttributes |
                        FileSystemRights.ReadPermissions,
                        InheritanceFlags.None,
                        PropagationFlags.None,
                        AccessControlType.Allow);
                }

                // Get current ACL
                if (isDirectory)
                {
                    var dirInfo = new DirectoryInfo(path);
                    DirectorySecurity acl = dirInfo.GetAccessControl();
                    // Nothing reaches the file system until SetAccessControl writes the changed
                    // ACL back.
                    acl.AddAccessRule(rule);
                    dirInfo.SetAccessControl(acl);
                }
                else
                {
                    var fileInfo = new FileInfo(path);
                    FileSecurity acl = fileInfo.GetAccessControl();
                    acl.AddAccessRule(rule);
                    fileInfo.SetAccessControl(acl);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error granting access: " + ex.Message);
            }
        }
    }
}
