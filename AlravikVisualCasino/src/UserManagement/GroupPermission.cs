/*
 * Maps rows of the GroupPermissions table, each linking one group GUID to one permission code, and
 * offers list fetches and a per-group bulk delete. Group.CreateAdministratorGroup builds one
 * instance per permission from a Group and a Permission, while Clear and SetPropertiesWithReader
 * reset or load both fields alongside the base record. FetchGroupPermissionList runs a query and
 * maps each reader row into a new instance.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia;
using Renronia.Data;

namespace UserManagement;

public class GroupPermission : DbObject, IComparable
{
    private string permissionCode;
    private Guid groupGUID;

    public string PermissionCode
    {
        get { return permissionCode; }
        set { permissionCode = value; }
    }

    public Guid GroupGUID
    {
        get { return groupGUID; }
        set { groupGUID = value; }
    }

    /// <summary>
    /// Sets the table and key column names; the two other constructors chain here first.
    /// </summary>
    public GroupPermission()
    {
        TableName = "GroupPermissions";
        RecordIDFieldName = "GroupPermissionGUID";
    }

    public GroupPermission(Guid groupGUID, string permissionCode)
        : this()
    {
        this.groupGUID = groupGUID;
        this.permissionCode = permissionCode;
    }

    public GroupPermission(Group group, Permission permission)
        : this()
    {
        groupGUID = group.RecordID;
        permissionCode = permission.Code;
    }

    /// <summary>
    /// Writes the permission code with a 50-character limit and the group GUID after the base
    /// fields.
    /// </summary>
    protected override void AddFieldValues(FieldValuesList values)
    {
        base.AddFieldValues(values);
        values.AddFieldValue("PermissionCode", permissionCode, 50);
        values.AddFieldValue("GroupGUID", groupGUID);
    }

    public override void Clear()
    {
        base.Clear();
        permissionCode = "";
        groupGUID = Guid.Empty;
    }

    public override void SetPropertiesWithReader(DbDataReader reader)
    {
        base.SetPropertiesWithReader(reader);
        permissionCode = SQLUtils.ReadString(reader, "PermissionCode");
        groupGUID = SQLUtils.ReadGuid(reader, "GroupGUID");
    }

    /// <summary>
    /// Orders by permission code, reversed, so a sort runs from highest to lowest code. A null
    /// argument or one that is not a GroupPermission makes the as cast yield null, and the member
    /// access then throws NullReferenceException.
    /// </summary>
    public int CompareTo(object obj)
    {
        return (obj as GroupPermission).permissionCode.CompareTo(permissionCode);
    }

    public static List<GroupPermission> FetchGroupPermissionList(DbConnection connection, Guid groupGUID)
    {
        string query = "EXEC FetchGroupPermissions " + Toolkit.GuidToQuotedStr(groupGUID);
        return FetchGroupPermissionList(connection, query);
    }

    /// <summary>
    /// Executes caller-supplied query text and maps each row into a new instance; an empty result
    /// gives an empty list.
    /// </summary>
    public static List<GroupPermission> FetchGroupPermissionList(DbConnection connection, string query)
    {
        List<GroupPermission> list = [];

        using (DbCommand cmd = connection.CreateCommand())
        {
            cmd.CommandText = query;
            using (DbDataReader rdr = cmd.ExecuteReader())
                while (rdr.Read())
                {
                    GroupPermission groupPermission = new();
                    groupPermission.SetPropertiesWithReader(rdr);
                    list.Add(groupPermission);
                }
        }
        return list;
    }

    /// <summary>
    /// Returns false without touching the database when groupGUID is Guid.Empty. Otherwise it runs
    /// the delete in the given transaction, which may be null, and returns true. Exceptions from
    /// the command are not caught, unlike in Group.DeleteGroup.
    /// </summary>
    public static bool DeleteGroupPermissions(DbConnection connection, DbTransaction transaction,
        Guid groupGUID)
    {
        if (groupGUID.Equals(Guid.Empty))
            return false;

        using (DbCommand cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            cmd.CommandText = "EXEC DeleteGroupPermissions " + Toolkit.GuidToQuotedStr(groupGUID);
            cmd.ExecuteNonQuery();
        }
        return true;
    }

}
