/*
 * Permission subclass whose constructor tags every instance with the Common kind.
 */
namespace UserManagement;

public class CommonPermission : Permission
{
    public CommonPermission(string code, string name, string description):base(code, name, description)
    {
        kind = PermissionKind.Common;
    }
}
