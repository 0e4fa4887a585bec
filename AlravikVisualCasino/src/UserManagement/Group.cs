/*
 * Maps rows of the Groups table to Group objects and wraps the stored procedures and queries that
 * fetch, test, delete and seed them. Instance methods such as Fetch, GroupHasMembers and
 * DeleteGroup hand off to static overloads keyed by RecordID. The instance forms of
 * GroupHasMembers and DeleteGroup only reach the database when InDatabase is true. Two fixed GUIDs
 * mark the built-in Administrators and Guests groups: they are reported as having members, cannot
 * be deleted here, and are rebuilt by CreateAdministratorGroup and CreateGuestGroup. List fetches
 * read each row into a new Group through SetPropertiesWithReader.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia;
using Renronia.Data;
using GalnoBex.Data;

namespace UserManagement;

public class Group : DbObject, IComparable
{
    /// <summary>
    /// GroupGUID is only another name for the base RecordID, so setting either changes both.
    /// </summary>
    public Guid GroupGUID { get { return RecordID; } set { RecordID = value; } }
    public string GroupName
    {
        get { return groupName; }
        set { groupName = value; }
    }

    public string Description
    {
        get { return description; }
        set { description = value; }
    }

    /// <summary>
    /// True only when RecordID equals the fixed AdministratorsGUID; the stored group name plays no
    /// part.
    /// </summary>
    public bool IsAdministrator { get { return RecordID.Equals(AdministratorsGUID); } }

    public bool IsGuest { get { return RecordID.Equals(GuestsGUID); } }

    /// <summary>
    /// Points the base object at the Groups table and its GroupGUID key column; the GUID
    /// constructor chains here so these are set before RecordID.
    /// </summary>
    public Group()
    {
        TableName = tableName;
        RecordIDFieldName = recordIDFieldName;

    }
    public Group(Guid groupGUID)
        : this()
    {
       RecordID = groupGUID;
    }

    /// <summary>
    /// Adds the name and description after the base fields, each with its column length limit of 35
    /// and 100.
    /// </summary>
    protected override void AddFieldValues(FieldValuesList values)
    {
        base.AddFieldValues(values);
        values.AddFieldValue(GroupNameFieldName, groupName, GroupNameMaxLength);
        values.AddFieldValue(DescriptionFieldName, description, DescriptionMaxLength);
    }

    public override void Clear()
    {
        base.Clear();
        groupName = "";
        description = "";
    }

    /// <summary>
    /// Reads the base columns first, then the two group columns; the description call passes an
    /// empty-string argument that the name call omits.
    /// </summary>
    public override void SetPropertiesWithReader(DbDataReader reader)
    {
        base.SetPropertiesWithReader(reader);
        groupName = SQLUtils.ReadString(reader, GroupNameFieldName);
        description = SQLUtils.ReadString(reader, DescriptionFieldName, "");
    }

    public override string ToString()
    {
        return groupName;
    }

    /// <summary>
    /// Compares the other group's RecordID against this one, reversed, so a sort puts larger GUIDs
    /// first: if this GUID is the smaller, the result is positive and this group sorts after the
    /// other. Any argument that is not a Group throws ArgumentException.
    /// </summary>
    public int CompareTo(object obj)
    {
        if (obj is Group)
            return ((Group)obj).RecordID.CompareTo(RecordID);
        else
            throw new ArgumentException("Group.CompareTo() - object is not a Group");
    }

    public bool Fetch(DbConnection connection)
    {
        return Fetch(connection, this);
    }

    /// <summary>
    /// This function returns true if this Group is in the database and
    /// there are users that are associated with this group.
    /// </summary>
    public bool GroupHasMembers(DbConnection connection)
    {
        // Short-circuits to false for a group that is not in the database, so no command is sent.
        return InDatabase && GroupHasMembers(connection, RecordID);
    }

    public bool DeleteGroup(DbConnection connection, DbTransaction transaction)
    {
        // Same InDatabase guard as above; a group that was never saved returns false without a
        // delete attempt.
        return InDatabase && DeleteGroup(connection, transaction, RecordID);
    }

    public static bool Fetch(DbConnection connection, Group group)
    {
        // Builds the EXEC text with the GUID quoted by Toolkit and lets the base Fetch run it
        // against the passed group.
        string query = "EXEC FetchGroup " + Toolkit.GuidToQuotedStr(group.RecordID);
        return group.Fetch(connection, query);
    }

    /// <summary>
    /// This function returns TRUE if the group has members (ie in UserGroups)
    /// </summary>
    public static bool GroupHasMembers(DbConnection connection, Guid groupGUID)
    {
        DbCommand cmd;

        // Assume the groups have members.
        if (groupGUID.Equals(AdministratorsGUID) || groupGUID.Equals(GuestsGUID))
            return true;
        // The procedure's integer result comes back through a ReturnValue parameter, added before
        // execution; a result of 0 gives false and any other value gives true. The finally block
        // disposes the command on both return paths.
        cmd = connection.CreateCommand();
        try
        {
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "GroupHasMembers";
            // add return value parameter
            DbParameter parameter = cmd.CreateParameter();
            parameter.Direction = System.Data.ParameterDirection.ReturnValue;
            parameter.ParameterName = "@ReturnValue";
            parameter.DbType = System.Data.DbType.Int32;
            cmd.Parameters.Add(parameter);
            // add GroupGUID
            parameter = cmd.CreateParameter();
            parameter.Direction = System.Data.ParameterDirection.Input;
            parameter.ParameterName = "@GroupGUID";
            parameter.Value = groupGUID;
            cmd.Parameters.Add(parameter);
            cmd.ExecuteNonQuery();
            if (cmd.Parameters["@ReturnValue"].Value.Equals(0))
                return false;
        }
        finally
        {
            cmd.Dispose();
        }
        return true;
    }

    public static bool DeleteGroup(DbConnection connection, DbTransaction transaction, Guid groupGUID)
    {
        DbCommand cmd;

        // Don't allow delete of the administrator's group.
        if (groupGUID.Equals(AdministratorsGUID) || groupGUID.Equals(GuestsGUID))
            return false;

        // Any exception from creating or running the command is caught and reported as false, so
        // callers learn only success or failure. The command joins the caller's transaction, which
        // may be null.
        try
        {
            cmd = connection.CreateCommand();
            try
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "EXEC DeleteGroup " + Toolkit.GuidToQuotedStr(groupGUID);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                cmd.Dispose();
            }
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Asks the GroupExists procedure about a group name using the same ReturnValue pattern as
    /// GroupHasMembers: 0 gives false, anything else true. Unlike GroupHasMembers it has no
    /// shortcut for the built-in groups.
    /// </summary>
    public static bool GroupExists(DbConnection connection, string groupName)
    {
        DbCommand cmd;

        cmd = connection.CreateCommand();
        try
        {
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "GroupExists";
            
            // add return value parameter
            DbParameter parameter = cmd.CreateParameter();
            parameter.Direction = System.Data.ParameterDirection.ReturnValue;
            parameter.ParameterName = "@ReturnValue";
            parameter.DbType = System.Data.DbType.Int32;
            cmd.Parameters.Add(parameter);

            // add GroupName
            parameter = cmd.CreateParameter();
            parameter.Direction = System.Data.ParameterDirection.Input;
            parameter.ParameterName = "@GroupName";
            parameter.Value = groupName;
            cmd.Parameters.Add(parameter);
            
            cmd.ExecuteNonQuery();
            if (cmd.Parameters["@ReturnValue"].Value.Equals(0))
                return false;
        }
        finally
        {
            cmd.Dispose();
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the Administrators group under its fixed GUID. Fetch loads any existing row first,
    /// then the name and description are overwritten and SetModifiedFlag is set before Save.
    /// Existing permission rows are deleted outside any transaction, and one GroupPermission is
    /// made for each entry in PermissionList. The group is saved before the permission list, whose
    /// rows carry its GUID.
    /// </summary>
    public static void CreateAdministratorGroup(DbConnection connection, Permissions permissions)
    {
        Group adminGroup = new(AdministratorsGUID);

        // Create the administrator group, override any existing records.
        adminGroup.Fetch(connection);
        adminGroup.groupName = AdministratorsGroupName;
        adminGroup.description = AdministratorsDescription;
        adminGroup.SetModifiedFlag();

        // Delete any previous group permissions.
        GroupPermission.DeleteGroupPermissions(connection, null, adminGroup.RecordID);

        // Capacity is preset to the permission count; an empty PermissionList yields no
        // GroupPermission objects.
        List<GroupPermission> gps = new(permissions.PermissionList.Count);

        // Add all of the permissions to the group.
        foreach (Permission p in permissions.PermissionList)
        {
            GroupPermission gp = new(adminGroup, p);
            gp.SetModifiedFlag();
            gps.Add(gp);
        }

        // Save both record sets.
        adminGroup.Save(connection);
        SaveList(connection, gps);
    }

    /// <summary>
    /// Same fetch, overwrite and delete steps as CreateAdministratorGroup, but no GroupPermission
    /// objects are built, so only the group record is saved.
    /// </summary>
    public static void CreateGuestGroup(DbConnection connection, Permissions permissions)
    {
        Group guestGroup = new(GuestsGUID);

        // Create the guest group, override any existing records.
        guestGroup.Fetch(connection);
        guestGroup.groupName = GuestsGroupName;
        guestGroup.description = GuestsDescription;
        guestGroup.SetModifiedFlag();

        // Delete any previous group permissions.
        GroupPermission.DeleteGroupPermissions(connection, null, guestGroup.RecordID);

        // Save the group record.
        guestGroup.Save(connection);
    }

    /// <summary>
    /// Fixed identities of the two built-in groups, checked by IsAdministrator, IsGuest,
    /// GroupHasMembers and DeleteGroup.
    /// </summary>
    public static readonly Guid AdministratorsGUID = new("{DE44EEA1-6712-11D4-ADD4-0006295717DA}");
    public static readonly Guid GuestsGUID = new("{DE44EEA3-6712-11D4-ADD4-0006295717DA}");

    private const string tableName = "Groups";
    private const string recordIDFieldName = "GroupGUID";
    public const string GroupNameFieldName = "GroupName";
    public const string DescriptionFieldName = "Description";
    public const string GroupNameFieldName1 = "GroupName";
    /// <summary>
    /// Length limits passed to AddFieldValue for the name and description columns.
    /// </summary>
    public const int GroupNameMaxLength = 35;
    public const int DescriptionMaxLength = 100;

    /// <summary>
    /// Names and descriptions that CreateAdministratorGroup and CreateGuestGroup write over any
    /// stored values.
    /// </summary>
    public const string AdministratorsGroupName = "Administrators";
    public const string AdministratorsDescription = "Members can fully administer the software";
    public const string GuestsGroupName = "Guests";
    public const string GuestsDescription = "Users granted guest access to the software";

    private string groupName;
    private string description;

    /// <summary>
    /// Selects from SearchGroups aliased as Groups, so appended WHERE clauses can refer to
    /// Groups.GroupGUID.
    /// </summary>
    public static string GetSelectFrom()
    {
        return "SELECT *\r\n" +
            "FROM SearchGroups AS Groups";
    }

    public static List<Group> FetchGroupList(DbConnection connection)
    {
        string query = "EXEC FetchGroups";
        return FetchGroupList(connection, query);
    }
    
    /// <summary>
    /// Returns groups that have at least one UserGroups row for the given user, through an EXISTS
    /// subquery appended to GetSelectFrom. The user GUID travels as the UserGUID parameter rather
    /// than in the query text, and the optional transaction is passed to ConnectionUtils. A user
    /// with no memberships yields an empty list.
    /// </summary>
    public static List<Group> FetchGroupListByUser(DbConnection connection, DbTransaction trans, Guid userGuid)
    {
        List<Group> list = [];

        string queryGroups = GetSelectFrom() +
"\r\nWHERE EXISTS (SELECT UserGroups.* \r\n" +
"FROM UserGroups \r\n" +
"WHERE UserGroups.GroupGUID = Groups.GroupGUID\r\n" +
"AND UserGroups.UserGUID = @UserGUID)";

        Dictionary<string, object?> parameters = new Dictionary<string, object?>();
        parameters.Add("UserGUID", userGuid);

        using (DbDataReader rdr = ConnectionUtils.ExecuteDataReader(connection, trans, queryGroups, parameters))
        {
            while (rdr.Read()) 
            { 
                Group group = new();
                group.SetPropertiesWithReader(rdr);
                list.Add(group);
            }

        }
        return list;
    }

    /// <summary>
    /// Runs caller-supplied query text and turns each row into a new Group, so the query must
    /// return the columns SetPropertiesWithReader reads. The reader and command are disposed when
    /// the loop ends, and no rows gives an empty list.
    /// </summary>
    public static List<Group> FetchGroupList(DbConnection connection, string query)
    {
        List<Group> list = [];

        using (DbCommand cmd = connection.CreateCommand())
        {
            cmd.CommandText = query;
            using (DbDataReader rdr = cmd.ExecuteReader())
                while (rdr.Read())
                {
                    Group group = new();
                    group.SetPropertiesWithReader(rdr);
                    list.Add(group);
                }
        }
        return list;
    }
}
