/*
 * Represents one membership row in UserGroups that links a user to a group, built on DbObject.
 * Fetched rows also carry the group's name and description, which are read but never saved. Static
 * helpers load a user's memberships through FetchUserGroups and remove all of them through
 * DeleteUserGroups; the built-in account creation in User calls the delete before saving fresh
 * memberships. A separate comparer orders memberships by group name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows.Forms;
using Renronia.Data;

namespace UserManagement
{
    public class UserGroup : DbObject, IComparable
    {
	private readonly static string tableName = "UserGroups";
        private readonly static string recordIDFieldName = "UserGroupGUID";

        private Guid  userGUID;
	private Guid  groupGUID;
	private string groupName;
	private string groupDescription ;

        public Guid UserGUID
        {
	    get{ return userGUID; }
	    set{ userGUID = value; }
        }

        public Guid GroupGUID
        {
	    get{ return groupGUID; }
	    set{ groupGUID = value; }
        }
	public string GroupName
        {
	    get{ return groupName; }
	    set{ groupName = value; }
        }
	public string GroupDescription 
        {
	    get{ return groupDescription ; }
	    set{ groupDescription  = value ; }
        }

        public UserGroup() : base()
        {
	    TableName       = tableName;
            RecordIDFieldName = recordIDFieldName;
        }

        /// <summary>
        /// Chains to the parameterless constructor for the table and key names. GroupName and
        /// GroupDescription stay null.
        /// </summary>
        public UserGroup( Guid userGUID, Guid groupGUID ) : this()
        {
	    this.userGUID  = userGUID ;
	    this.groupGUID = groupGUID ;
        }

        /// <summary>
        /// Also copies the group's name and description for display, which the (Guid, Guid)
        /// constructor leaves unset.
        /// </summary>
        public UserGroup( User user, Group group ) : this( user.RecordID, group.RecordID )
        {
	    groupName         = group.GroupName;
	    groupDescription  = group.Description;
        }

        #region Clear SetPropertiesWithReader AddFieldValues Methods

	/// <summary>
	/// Resets only the two GUIDs; groupName and groupDescription keep their current values.
	/// </summary>
	public override void Clear()
	{
	    base.Clear();

	    userGUID         = Guid.Empty;
	    groupGUID        = Guid.Empty;
	}

        /// <summary>
        /// Only the two GUIDs are written. GroupName and GroupDescription come from the fetch
        /// query.
        /// </summary>
        protected override void AddFieldValues( FieldValuesList values )
        {
            base.AddFieldValues( values );
            values.AddFieldValue( "UserGUID", userGUID );
            values.AddFieldValue( "groupGUID", groupGUID );
        }

        public override void SetPropertiesWithReader( DbDataReader reader )
        {
            base.SetPropertiesWithReader( reader );

            userGUID         = SQLUtils.ReadGuid( reader, "UserGUID" );
	    groupGUID        = SQLUtils.ReadGuid( reader, "GroupGUID" );
	    groupName        = SQLUtils.ReadString( reader, "GroupName" );
	    // Description falls back to an empty string, while GroupName has no fallback.
	    groupDescription = SQLUtils.ReadString( reader, "Description" , "");
	}

         #endregion

        /// <summary>
        /// Swaps the operands so that Sort orders memberships by descending group GUID. A
        /// non-UserGroup argument throws InvalidCastException.
        /// </summary>
        public int CompareTo(object obj)
        {
	    // Sort descending, instead of ascending...
	    return ((UserGroup) obj).groupGUID.CompareTo(groupGUID);
        }

        #region Static Methods

        public static List<UserGroup> FetchUserGroupList( DbConnection connection, Guid userGUID )
        {
            return FetchUserGroupList( connection, "EXEC FetchUserGroups " + Renronia.Toolkit.GuidToQuotedStr( userGUID ) );
        }

        /// <summary>
        /// The query has to return the UserGUID, GroupGUID, GroupName and Description columns that
        /// SetPropertiesWithReader reads.
        /// </summary>
        public static List<UserGroup> FetchUserGroupList( DbConnection connection, string query )
        {
	    List<UserGroup> list = new List<UserGroup>();

            DbCommand command = connection.CreateCommand();
            command.CommandText = query;
            try
            {
                DbDataReader reader = command.ExecuteReader();
                try
                {
                    while( reader.Read() )
                    {
                        UserGroup userGroup = new UserGroup();
                        userGroup.SetPropertiesWithReader( reader );

                        list.Add( userGroup );
                    }   // end of while loop
                }
                finally
                {
                    reader.Dispose();
                }
            }
            finally
            {
                command.Dispose();
            }
            return list ;
        }

        #region Delete Methods

        /// <summary>
        /// Deletes user group records for the specified user
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="userGUID"></param>
        /// <returns></returns>
        public static bool DeleteUserGroups( DbConnection connection, DbTransaction transaction, Guid userGUID )
        {
            // An empty GUID returns false without touching the database. Otherwise true means only
            // that the procedure ran without an exception.
            if( userGUID.Equals( Guid.Empty ) )
                return false;

            DbCommand command = connection.CreateCommand();
            try
            {
                command.Transaction = transaction;

                command.CommandText = "EXEC DeleteUserGroups " + Renronia.Toolkit.GuidToQuotedStr( userGUID );

                command.ExecuteNonQuery();
            }
            finally
            {
                command.Dispose();
            }

            return true;
        }

        #endregion

        #endregion
    }   // end of class UserGroup

    // Implements generic comparer interface on UserGroup object.  New comparer
    // added for each comparison field needed.
    internal class UserGroupGroupNameComparer : IComparer<UserGroup> 
    {
        /// <summary>
        /// Culture-sensitive ordering by name. It throws NullReferenceException when the first
        /// argument's GroupName is null, as it is for memberships built with the (Guid, Guid)
        /// constructor.
        /// </summary>
        public int Compare( UserGroup userGroup1, UserGroup userGroup2 )
        {
            return userGroup1.GroupName.CompareTo( userGroup2.GroupName );
        }
    }   // end of class UserGroupGroupNameComparer
}
