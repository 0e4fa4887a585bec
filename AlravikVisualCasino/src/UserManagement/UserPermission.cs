/*
 * Maps one row of UserPermissions, which pairs a permission code with a user GUID, onto DbObject.
 * The constructor supplies the table and key names, AddFieldValues writes both columns with 50 as
 * the code's length limit, and SetPropertiesWithReader reads them back.
 */
using System;
using System.Data.Common;
using Renronia.Data;

namespace UserManagement
{
    // Data class for the UserPermission DB object
    internal class UserPermission : DbObject
    {
	#region Private and public fields

	private string permissionCode;
	private Guid   userGUID;

	public string PermissionCode
	{
	    get{ return permissionCode; }
	    set{ permissionCode = value; }
	}
	
	/// <summary>
	/// The record key, kept in the base RecordID.
	/// </summary>
	public Guid UserPermissionGUID
        {
	    get{ return RecordID; }
	    set{ RecordID = value; }
        }

	public Guid UserGUID
        {
	    get{ return userGUID; }
	    set{ userGUID = value; }
        }

	#endregion

	public UserPermission() : base()
	{
	    TableName       = "UserPermissions";
	    RecordIDFieldName = "UserPermissionGUID";
	}

        #region AddFieldValues Method

        protected override void AddFieldValues( FieldValuesList values )
        {
            base.AddFieldValues( values );
            values.AddFieldValue( "PermissionCode", permissionCode, 50 ) ;
            values.AddFieldValue( "UserGUID", userGUID );
        }

        #endregion
	
        // Clears out the UserPermission object
        public override void Clear()
        {
            base.Clear();
	    permissionCode = string.Empty ;
	    userGUID       = Guid.Empty ;
	}

        // Sets UserPermission properties based on passed data record
        public override void SetPropertiesWithReader( DbDataReader reader )
        {
            base.SetPropertiesWithReader( reader );
	    permissionCode = SQLUtils.ReadString( reader, "PermissionCode" );
	    userGUID       = SQLUtils.ReadGuid( reader, "UserGUID" );
	}
    }
}
