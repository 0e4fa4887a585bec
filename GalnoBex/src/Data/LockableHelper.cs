using GalnoBex.Hash;
using System.Collections.Generic;
using System.Data.Common;

namespace GalnoBex.Data
{
    /// <summary>
    /// Extension methods over ILockable that hold SQL Server application locks. The instance's
    /// Locked flag caches the lock state between calls.
    /// </summary>
    public static class LockableHelper
    {
        #region Normal locking
        /// <summary>
        /// Locks the application using an instance of a DatabaseLock.
        /// </summary>
        /// <param name="locker">An instance used to lock the database</param>
        /// <param name="connection">An opened connection to the database</param>
        /// <returns>Returns true if it was successfull in locking</returns>
        public static bool Lock(this ILockable locker, DbConnection connection)
        {
            return Lock(locker, connection, null);
        }

        /// <summary>
        /// Locks the application using an instance of a DatabaseLock.
        /// </summary>
        /// <param name="locker">An instance used to lock the database</param>
        /// <param name="connection">An opened connection to the database</param>
        /// <returns>Returns true if it was successfull in locking</returns>
        public static bool Lock(this ILockable locker, DbConnection connection, DbTransaction trans)
        {
            // When the flag is already set, this returns without asking the server. A second Lock
            // on the same instance never re-requests the lock.
            if (locker.Locked)
                return true;

            // LockTimeout 0 makes sp_getapplock fail at once instead of waiting. Session ownership
            // keeps the lock after any transaction ends, until it is released or the session
            // closes.
            string query = @"DECLARE @result int;

EXEC @result = sp_getapplock @Resource = @LockString, 
               @LockMode = 'Exclusive', @LockOwner='Session', @LockTimeout = 0;

SELECT @result as Result;";

            
            var parameters = new Dictionary<string, object>();
            parameters.Add("LockString", GetFullLockString(locker.LockString));

            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;

                using (var reader = ConnectionUtils.ExecuteReader(command, query, parameters))
                {
                    // sp_getapplock returns 0 or 1 when the lock is granted and a negative code
                    // otherwise. The flag is set only on a grant.
                    if (reader.Read() &&
                        ReaderUtils.ReadInt(reader, "Result") >= 0)
                    {
                        locker.Locked = true;
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Unlocks the application instance.
        /// </summary>
        /// <param name="locker">An instance of the DatabaseLock</param>
        /// <param name="connection">An opened connection to the database</param>
        /// <returns>Returns true it it was successfull in unlocking.</returns>
        public static bool Unlock(this ILockable locker, DbConnection connection)
        {
            return Unlock(locker, connection, null);
        }
        /// <summary>
        /// Unlocks the application instance.
        /// </summary>
        /// <param name="locker">An instance of the DatabaseLock</param>
        /// <param name="connection">An opened connection to the database</param>
        /// <returns>Returns true it it was successfull in unlocking.</returns>
        public static bool Unlock(this ILockable locker, DbConnection connection, DbTransaction trans)
        {
            if (!locker.Locked)
                return true;

            string query = @"DECLARE @result int;
EXEC @result = sp_releaseapplock @Resource = @LockString, @LockOwner='Session';

SELECT @result as Result
";
            
            var parameters = new Dictionary<string, object>();
            parameters.Add("LockString", GetFullLockString(locker.LockString));
            // Any exception while releasing counts as released: the flag is cleared and true is
            // returned.
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = trans;

                    using (var reader = ConnectionUtils.ExecuteReader(command, query, parameters))
                    {
                        if (reader.Read() &&
                            ReaderUtils.ReadInt(reader, "Result") >= 0)
                        {
                            locker.Locked = false;
                            return true;
                        }
                    }
                }
            }
            catch
            {
                locker.Locked = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The prefix depends only on the lock string, so the same string always gives the same
        /// resource name and search prefix.
        /// </summary>
        private static string GetLockStringPrefix(string lockString)
        {
            return MiniHash.GetMiniHash(lockString, 6);
        }
        private static string GetFullLockString(string lockString)
        {
            return GetLockStringPrefix(lockString) + lockString;
        }

        /// <summary>
        /// Lists current lock rows, one LockInfo per row. hasUserTables decides whether the query
        /// joins the Users table.
        /// </summary>
        public static List<LockInfo> GetLocks(this ILockable locker, DbConnection connection, DbTransaction trans, bool hasUserTables)
        {
            var results = new List<LockInfo>();

            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;

                var tmp = new LockInfo(hasUserTables);
                string query = tmp.SelectQuery;

                query += @"
WHERE sys.dm_tran_locks.resource_description LIKE @PartialLockString
";

                // The wildcards on both sides match any lock whose description contains the
                // prefix, not only this exact resource.
                string textToSearch = "%" + GetLockStringPrefix(locker.LockString) + "%";
                
                var parameters = new Dictionary<string, object>();
                parameters.Add("PartialLockString", textToSearch);

                using (var reader = ConnectionUtils.ExecuteReader(command, query, parameters))
                {
                    while (reader.Read())
                    {
                        LockInfo info = new LockInfo(hasUserTables);
                        info.SetProperties(reader);
                        results.Add(info);
                    }
                }

                return results;
            }
        }
        #endregion
    }
}
