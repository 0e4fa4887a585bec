/*
 * Copies ITrack departments and users into the user-management tables, reading both from the
 * source database before writing anything to the destination. Departments become groups with the
 * same GUID, and each user row carries its department GUID as text in MemberOfGroupName, which is
 * later parsed back to link the user to that group and to a default clearance group. Records
 * already in the destination are not overwritten: an existing group is skipped, and an existing
 * user is saved again only when it has no stored passphrase. The ThreadReporter carries progress
 * steps, cancellation checks and error counts throughout.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows.Forms;
using Renronia.Data;
using Alravik.VisualCasino.BL;

using GalnoBex.Data;
using GalnoBex.Threading;
using UserManagement;

namespace Alravik.VisualCasino.BL.ImportExport
{
    public class ITrackImportUsers : IImport
    {
        /// <summary>
        /// Returns the text that stands for this import step wherever the import object is shown as
        /// a string.
        /// </summary>
        public override string ToString()
        {
            return "2. Users";
        }

        public void Import ( IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter )
        {
            // Four fixed steps: load departments, load users, the saving banner, and the
            // clearance-group pass; the per-record steps are added once the counts are known.
            reporter.StepProgress = 0;
            reporter.StepTotal = 4;

            reporter.StartStep ( "Loading ITrack System Departments..." );
            string selectQuery = @"
SELECT 
DepartmentGUID as GroupGUID, DepartmentName as GroupName, 'Imported from ITrack' as Description
FROM SystemDepartment
";
            // Cancellation is checked only between phases; once the destination loop starts it
            // runs to the end.
            if ( reporter.CancelRequested || reporter.IsCancelled )
                return;

            List<Group> groups = new List<Group> ();

            // Each phase opens its own source connection and releases it in finally, so a failing
            // read still returns the connection to the factory.
            DbConnection conn = sourceFactory.CreateConnection ();
            try
            {
                using ( DbDataReader reader = ConnectionUtils.ExecuteDataReader ( conn, null, selectQuery, new Dictionary<string, object> () ) )
                {
                    while ( reader.Read () )
                    {
                        Group group = new Group ();
                        // The query aliases the department columns to GroupGUID, GroupName and
                        // Description so the generic reader mapping can fill a Group directly.
                        group.SetPropertiesWithReader ( reader );
                        groups.Add ( group );
                    }
                }
            }
            finally
            {
                sourceFactory.DisposeConnection ( conn );
            }

            reporter.EndStep ( "ITrack System Departments Loaded..." );

            if ( reporter.CancelRequested || reporter.IsCancelled )
                return;

            reporter.StartStep ( "Loading ITrack System Users..." );
            // WindowsLogonName is preferred over UserID as the user name; incident import builds
            // its creator name the same way, so the two match. MemberOfGroupName here holds the
            // department GUID as text, not a name.
            selectQuery = @"
SELECT 
UserGUID, ISNULL(WindowsLogonName, UserID) as UserName, 'Local' as AuthenticationType,
DomainName, ISNULL(FirstName, '') + ' ' + ISNULL(MiddleName, '') + ' ' + ISNULL(LastName, '') as FullName,
Email, 'Imported from ITrack' as Description,
'' as PassPhrase,
CASE SystemUsers.Disabled
  WHEN 0 THEN 1
  ELSE 0
END as IsActive,
0 as CannotChange,
1 as MustChange,
GamingCardNumber as AssociateNumber,
CAST(DepartmentGUID as varchar(50)) as MemberOfGroupName --Just to keep a record of the 'GROUPGUID' to process later
FROM SystemUsers
";

            if ( reporter.CancelRequested || reporter.IsCancelled )
                return;

            List<User> users = new List<User> ();


            conn = sourceFactory.CreateConnection ();
            try
            {
                using ( DbDataReader reader = ConnectionUtils.ExecuteDataReader ( conn, null, selectQuery, new Dictionary<string, object> () ) )
                {
                    while ( reader.Read () )
                    {
                        User user = new User ();
                        user.SetPropertiesWithReader ( reader );
                        users.Add ( user );
                    }
                }
            }
            finally
            {
                sourceFactory.DisposeConnection ( conn );
            }

            reporter.EndStep ( "ITrack System Users Loaded..." );

            if ( reporter.CancelRequested || reporter.IsCancelled )
                return;

            // Start and end are reported together as a single banner step, since the actual saving
            // is reported per record below.
            reporter.StartStep ( "Saving " + groups.Count.ToString () + " Groups" );
            reporter.EndStep ( "Saving " + groups.Count.ToString () + " Groups" );

            conn = destFactory.CreateConnection ();
            try
            {
                int i = 1;

                // For example, 3 groups and 10 users make the total 4 + 3 + 10 = 17 steps.
                reporter.StepTotal = groups.Count + users.Count + reporter.StepTotal;
                foreach ( Group group in groups )
                {
                    reporter.StartStep ( "Saving Group " + group.GroupName + " (" + i.ToString () + " of " + groups.Count.ToString () + ")" );

                    //When fetching groups/users don't fetch the full object.  Doing this way we can check
                    //to see if we are over V3 schema and if so to get the correct fields.
                    Group dbGroup = new Group ();
                    // A group is inserted only when no row with its GUID exists, so re-running the
                    // import leaves existing groups untouched.
                    if ( dbGroup.Fetch ( conn, null, group.GroupGUID, Group.GetSelectFrom () ) == false )
                    {
                        group.InDatabase = false;
                        group.SetModifiedFlag ();
                        group.Save ( conn );
                    };
                    i++;
                    reporter.EndStep ( "Saved Group " + group.GroupName + " (" + i.ToString () + " of " + groups.Count.ToString () + ")" );
                }

                // Runs after the group loop on the same connection and saves every clearance group
                // that the call reports as not yet created.
                foreach ( ClearanceGroup cg in ClearanceGroup.FetchUncreatedClearanceGroupList ( conn, null ) )
                {
                    cg.Save ( conn );
                }

                i = 1;
                foreach ( User user in users )
                {
                    reporter.StartStep ( "Saving User " + user.Username + " (" + i.ToString () + " of " + users.Count.ToString () + ")" );
                    // Each user has its own try block, so one failing user is counted as an error
                    // and the loop moves on; the group loop above has no such guard.
                    try
                    {
                        User dbUser = new User ();
                        // Existing user: its own group membership replaces the department GUID
                        // read from ITrack, and it is saved only to give it a passphrase when none
                        // is stored.
                        if ( dbUser.Fetch ( conn, null, user.UserGUID, User.GetSelectFrom () ) == true )
                        {
                            //Override the initial GroupGUID created in the system user fetch
                            List<Group> groupsByUser = Group.FetchGroupListByUser ( conn, null, user.UserGUID );
                            if ( groupsByUser.Count > 0 )
                            {
                                // Only the first group returned is used; with no groups the value
                                // becomes empty and the group linking below is skipped.
                                user.MemberOfGroupName = groupsByUser [ 0 ].GroupGUID.ToString ();
                            } else
                            {
                                user.MemberOfGroupName = "";
                            }

                            //The user passphrase need to be fixed
                            if ( string.IsNullOrEmpty ( dbUser.PassPhrase ) )
                            {
                                // The initial passphrase is the hash of the user name, and
                                // MustChange forces it to be replaced at the next logon.
                                user.PassPhrase = user.ComputePasswordHash ( user.Username );
                                user.MustChange = true;
                                user.SetModifiedFlag ();
                                user.Save ( conn );
                            };
                        } else
                        {
                            // Changed IF statement to check for domainname so that windows users don't have to be set up manually
                            if ( !string.IsNullOrEmpty ( user.DomainName ) )
                            {
                                user.AuthenticationType = AuthenticationType.Windows;
                            }
                            user.InDatabase = false;
                            user.SetModifiedFlag ();
                            user.PassPhrase = user.ComputePasswordHash ( user.Username );
                            user.MustChange = true;
                            user.Save ( conn );
                        }
                        //Fix the groups for the users
                        if ( !string.IsNullOrEmpty ( user.MemberOfGroupName ) )
                        {
                            try
                            {
                                // A value that is not a valid GUID throws here and is reported
                                // through the outer catch instead of stopping the user loop.
                                Guid groupGUID = new Guid ( user.MemberOfGroupName );
                                List<ClearanceGroup> clearanceGroupsByUser = ClearanceGroupEx.FetchDefaultList ( conn, null, user.UserGUID );
                                // A default clearance list is written only when the user has none,
                                // so existing settings are kept on a re-run.
                                if ( clearanceGroupsByUser.Count == 0 )
                                {
                                    ClearanceGroup cg = new ClearanceGroup ();
                                    cg.ClearanceGroupGUID = groupGUID;
                                    clearanceGroupsByUser.Add ( cg );
                                    ClearanceGroupEx.SetDefaultList ( conn, null, user.UserGUID, clearanceGroupsByUser );
                                }

                                List<UserGroup> userGroups = UserGroup.FetchUserGroupList ( conn, user.UserGUID );
                                // The department group is added only when the user belongs to no
                                // group at all.
                                if ( userGroups.Count == 0 )
                                {
                                    //add to the group
                                    try
                                    {
                                        UserGroup ug = new UserGroup ();
                                        ug.UserGUID = user.UserGUID;
                                        ug.GroupGUID = groupGUID;
                                        ug.InDatabase = false;
                                        ug.SetModifiedFlag ();
                                        ug.Save ( conn );
                                    }
                                    catch ( Exception e )
                                    {
                                        reporter.IncError ( "Error adding UserGroup to " + user.Username + ": " + e.Message );
                                    }
                                }
                            }
                            catch ( Exception e )
                            {
                                reporter.IncError ( "Error adding UserGroup to " + user.Username + ": " + e.Message );
                            }
                        }
                    }
                    catch ( Exception e )
                    {
                        reporter.IncError ( "Error Saving User( " + user.Username + " ): " + e.Message + ": " + e.StackTrace );
                    }

                    // The counter is shown before it is incremented, so the messages read 1 of N
                    // up to N of N.
                    reporter.EndStep ( "Saved User " + user.Username + " (" + i.ToString () + " of " + users.Count.ToString () + ")" );
                    i++;
                }
            }
            finally
            {
                destFactory.DisposeConnection ( conn );
            }
        }

    }
}
