/*
 * Defines six shared user-management permissions as static CommonPermission objects and gives each
 * instance its own list holding them, which subclasses can extend through the protected field. The
 * list can be reordered by kind and rank or by code. The static FetchPermissionUserList asks the
 * database which users hold a given code.
 */
using Renronia.Data;
using GalnoBex.Data;

namespace UserManagement;

public class Permissions
{
    /// <summary>
    /// Static fields are built once per process, so every Permissions instance shares these objects
    /// and their ranks.
    /// </summary>
    public static CommonPermission ViewUserManagementPermission = new CommonPermission("ViewUserManager",
        "User Management: View/Load the user management screen", "User Management: View/Load the user management screen");

    public static CommonPermission AddDeleteUsersPermission = new CommonPermission("AddDeleteUsers",
        "User Management: Add/Delete Users", "User Management: Add/Delete Users");

    public static CommonPermission AddDeleteGroupsPermission = new CommonPermission("AddDeleteGroups",
        "User Management: Add/Delete Groups", "User Management: Add/Delete Groups");

    public static CommonPermission ModifyGroupsPermission = new CommonPermission("ModifyGroups",
        "User Management: Modify Groups", "User Management: Modify Groups");

    public static CommonPermission ModifyUsersPermission = new CommonPermission("ModifyUsers",
        "User Management: Edit Users", "User Management: Edit Users");

    public static CommonPermission ResetPasswordPermission = new CommonPermission("ResetPassword",
        "User Management: Reset a User's password", "User Management: Reset a User's password");

    protected List<Permission> permissionList;

    public Permissions()
    {
        // Each instance gets a new list, so adding to or sorting one does not affect another,
        // though the permission objects are shared.
        permissionList = new List<Permission>();
        permissionList.Add(ViewUserManagementPermission);
        permissionList.Add(AddDeleteUsersPermission);
        permissionList.Add(AddDeleteGroupsPermission);
        permissionList.Add(ModifyGroupsPermission);
        permissionList.Add(ModifyUsersPermission);
        permissionList.Add(ResetPasswordPermission);
    }

    public List<Permission> PermissionList
    {
        // Returns the live list, not a copy; changes made by callers affect this instance.
        get { return permissionList; }
    }

    public void SortByRank()
    {
        // Orders by kind, then creation rank; all six built-in entries are Common, so among them
        // rank decides.
        Permission.SortByRank(permissionList);
    }

    public void SortByCode()
    {
        // Permission.CompareTo is reversed, so the built-ins end up as ViewUserManager,
        // ResetPassword, ModifyUsers, ModifyGroups, AddDeleteUsers, AddDeleteGroups.
        permissionList.Sort();
    }

    public static List<Guid> FetchPermissionUserList(System.Data.Common.DbConnection connection,
                                                      string permissionCode)
    {
        List<Guid> result = new List<Guid>();
        var command = connection.CreateCommand();
        command.CommandText = "EXEC FetchPermissionUserList @PermissionCode";
        System.Data.Common.DbParameter permissionCodeParameter = command.CreateParameter();
        permissionCodeParameter.ParameterName = "@PermissionCode";
        // The code goes in as a parameter, and a null code is sent as DBNull.Value.
        permissionCodeParameter.Value         = (object?)permissionCode ?? DBNull.Value;
        command.Parameters.Add(permissionCodeParameter);
        try
        {
            using System.Data.Common.DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // One GUID per row from the UserGUID column; no rows gives an empty list.
                Guid userGuid = reader.ReadGuid("UserGUID");
                result.Add(userGuid);
            }
        }
        finally
        {
            command.Dispose();
        }
        return result;
    }
}
