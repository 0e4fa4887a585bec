/*
 * Permission subclass whose constructor tags every instance with the Application kind.
 */
namespace UserManagement;

public class ApplicationPermission : Permission
{
    public ApplicationPermission(string code, string name, string description):base(code, name, description)
    {
        kind = PermissionKind.Application;
    }
}
