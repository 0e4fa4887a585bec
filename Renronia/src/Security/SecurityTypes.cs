using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Renronia.Security
{
    /// <summary>
    /// Stored as int in AccessControlEntries.Type; the values of the Windows ACE types.
    /// </summary>
    public enum AccessControlEntryType { Allow = 0, Deny = 1 }

    /// <summary>
    /// Stored as int in AccessControlEntries.Flags. INHERITED_ACE is the Windows ACE flag;
    /// NO_INHERIT_ACE marks an entry that is not passed on to children.
    /// </summary>
    [Flags]
    public enum AceFlags { None = 0, INHERITED_ACE = 0x10, NO_INHERIT_ACE = 0x100 }

    /// <summary>
    /// What a security editor asks of an object whose access list it edits.
    /// </summary>
    public interface ISecurityInformation
    {
        List<Guid> GetObjectTypes();
        List<AccessPermission> GetAccessPermissions(Guid objectType);
        AccessControlList GetSecurity(DbConnection connection);
        bool SetSecurity(DbConnection connection, AccessControlList acl);
        bool CanReadACL();
        bool CanWriteACL();
    }
}
