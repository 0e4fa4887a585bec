/*
 * Reads and writes a user's default clearance groups, stored as UserPreferences rows named
 * "DefaultClearanceGroup" whose Value holds a clearance group GUID, and lists the users a
 * clearance group reaches. FetchDefaultList joins those preferences to active ClearanceGroups and
 * builds ClearanceGroup objects from the rows; FetchDefaultGuidList reduces that result to GUIDs.
 * SetDefaultList replaces the stored defaults rather than merging them. GetUsers walks
 * ClearanceGroupGroups, Groups and UserGroups to SearchUsers.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia;
using Renronia.Data;
using UserManagement;

namespace Alravik.VisualCasino.BL
{
    class ClearanceGroupEx
    {
        public static List<ClearanceGroup> FetchDefaultList(DbConnection connection, DbTransaction trans, Guid userGuid)
        {
            List<ClearanceGroup> retVal = new List<ClearanceGroup>();
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                // The preference Value is text, so it is matched against the GUID cast to
                // varchar(50); groups marked inactive are left out even if still saved as
                // defaults.
                command.CommandText = @"SELECT ClearanceGroups.ClearanceGroupGUID, ClearanceGroups.ClearanceGroupName, ClearanceGroups.IsActive
        FROM ClearanceGroups
        INNER JOIN UserPreferences
        ON UserPreferences.Value = CAST(ClearanceGroups.ClearanceGroupGUID as varchar(50))
        AND UserPreferences.Name = @UserPrefName
        WHERE ClearanceGroups.IsActive <> 0
        AND UserPreferences.UserGUID = @UserGuid
        ORDER BY ClearanceGroups.ClearanceGroupName";
                SQLUtils.AddParameter(command, "@UserPrefName", "DefaultClearanceGroup");
                SQLUtils.AddParameter(command, "@UserGuid", userGuid);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ClearanceGroup clearanceGroup = new ClearanceGroup();
                        // Only the three ClearanceGroups columns are selected, and child
                        // ClearanceGroupGroups are not fetched, so each returned group has an
                        // empty ClearanceGroupGroups list.
                        clearanceGroup.SetPropertiesWithReader(reader);
                        retVal.Add(clearanceGroup);
                    }
                }
            }
            return retVal;
        }

        public static List<Guid> FetchDefaultGuidList(DbConnection connection, DbTransaction trans, Guid userGuid)
        {
            // Built on FetchDefaultList, so inactive defaults are missing here too and the order
            // is by group name.
            List<ClearanceGroup> clearanceGroupList = ClearanceGroupEx.FetchDefaultList(connection, trans, userGuid);
            List<Guid> retVal = new List<Guid>();
            foreach (ClearanceGroup clearanceGroup in clearanceGroupList)
            {
                retVal.Add(clearanceGroup.ClearanceGroupGUID);
            }
            return retVal;
        }

        /// <summary>
        /// Save a list of user clearance policies
        /// </summary>
        public static void SetDefaultList(DbConnection connection, DbTransaction trans, Guid userGuid, List<ClearanceGroup> defaultClearanceGroups)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                // Deleting every existing default first makes the call a full replace: an empty
                // list leaves the user with no defaults.
                command.CommandText = @"DELETE UserPreferences
        WHERE UserPreferences.Name = @UserPrefName
        AND UserPreferences.UserGuid = @UserGuid";
                SQLUtils.AddParameter(command, "@UserPrefName", "DefaultClearanceGroup");
                SQLUtils.AddParameter(command, "@UserGuid", userGuid);
                // Runs on the same transaction as the saves below, so when a transaction is passed
                // the delete and the new rows succeed or roll back together.
                command.ExecuteNonQuery();
            }

            foreach (ClearanceGroup cg in defaultClearanceGroups)
            {
                UserPreference preference = new UserPreference(userGuid, "DefaultClearanceGroup");
                preference.ValueGuid = cg.ClearanceGroupGUID;
                UserPreferenceDb.Save(connection, trans, preference);
            }
        }

        public static List<User> GetUsers(DbConnection connection, DbTransaction trans, Guid clearanceGroupGuid)
        {
            List<User> retVal = new List<User>();
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                // There is no DISTINCT, so a user in two groups that both belong to this clearance
                // group is returned twice.
                command.CommandText = @"SELECT SearchUsers.* FROM ClearanceGroups
        INNER JOIN ClearanceGroupGroups
        	INNER JOIN Groups
        		INNER JOIN UserGroups
        			INNER JOIN SearchUsers
        			ON SearchUsers.UserGUID = UserGroups.UserGuid
        		ON UserGroups.GroupGuid = Groups.GroupGuid
        	ON Groups.GroupGuid = ClearanceGroupGroups.GroupGuid
        ON ClearanceGroups.ClearanceGroupGuid = ClearanceGroupGroups.ClearanceGroupGuid
        WHERE ClearanceGroups.ClearanceGroupGuid = " + SQLUtils.ToQuotedString(clearanceGroupGuid) + @"
        ORDER BY SearchUsers.FullName
        ";
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        User user = new User();
                        user.SetPropertiesWithReader(reader);
                        retVal.Add(user);
                    }
                }
            }
            return retVal;
        }
    }
}
