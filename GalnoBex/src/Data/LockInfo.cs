/*
 * Holds one row of a query that joins SQL Server's current lock requests (sys.dm_tran_locks) to
 * the sessions that own them, optionally adding the application user linked to each session. The
 * hasUserTables flag given to the constructor decides both which columns SelectQuery returns and
 * which columns SetProperties reads. A reader passed to SetProperties must therefore come from the
 * query of an instance with the same flag.
 */
using System;
using System.Data.Common;

namespace GalnoBex.Data
{
    public class LockInfo : ILoader, ISelectQuery
    {
        private bool hasUserTables = true;
        public bool HasUserTables
        {
            get { return hasUserTables; }
            set { hasUserTables = value; }
        }
        
        public LockInfo(bool hasUserTables)
        {
            this.hasUserTables = hasUserTables;
        }

        public string SelectQuery
        {
            get
            {
                string additionalFields = "";
                string leftJoin = "";

                if (hasUserTables)
                {
                    additionalFields = @", Users.UserGuid
,Users.UserName
,Users.FullName";

                    // The Users join is nested inside the sessions join. Its ON clause pairs users
                    // with sessions by the GUID held in the session's context_info, and the outer
                    // ON further down then ties sessions to lock requests.
                    leftJoin = @"LEFT JOIN Users
ON Users.UserGUID = CAST(sys.dm_exec_sessions.context_info as uniqueidentifier)";
                }

                // The query ends without a WHERE clause so callers can append their own filter, as
                // GetLocks does with a LIKE on resource_description.
                return @"SELECT 
sys.dm_tran_locks.resource_type
,sys.dm_tran_locks.request_mode 
,sys.dm_tran_locks.resource_description
,sys.dm_exec_sessions.login_name
,sys.dm_exec_sessions.login_time
,sys.dm_exec_sessions.host_name 
,sys.dm_exec_sessions.host_process_id
,sys.dm_exec_sessions.nt_user_name
,sys.dm_exec_sessions.nt_domain
" + additionalFields + @"
 FROM sys.dm_tran_locks 
 LEFT JOIN sys.dm_exec_sessions
" + leftJoin + @"
 ON sys.dm_exec_sessions.session_id = sys.dm_tran_locks.request_session_id 
";
            }
        }

        public string ResouceType { get; set; }
        public string RequestMode { get; set; }
        public string ResourceDescription { get; set; }
        public string LoginName { get; set; }
        public string HostName { get; set; }
        public string HostProcessId { get; set; }
        public string NtUserName { get; set; }
        public string NtDomain { get; set; }
        public DateTime LoginTime { get; set; }
        public Guid UserGuid { get; set; }
        public string Username { get; set; }
        public string FullName { get; set; }

        /// <summary>
        /// NULL columns come back through ReaderUtils as empty strings and DateTime.MinValue, so a
        /// lock whose session row is missing from the left join still loads.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            ResouceType = ReaderUtils.ReadString(reader, "resource_type");
            RequestMode = ReaderUtils.ReadString(reader, "request_mode");
            ResourceDescription = ReaderUtils.ReadString(reader, "resource_description");
            LoginName = ReaderUtils.ReadString(reader, "login_name");
            HostName = ReaderUtils.ReadString(reader, "host_name");
            HostProcessId = ReaderUtils.ReadString(reader, "host_process_id");
            NtUserName = ReaderUtils.ReadString(reader, "nt_user_name");
            NtDomain = ReaderUtils.ReadString(reader, "nt_domain");
            LoginTime = ReaderUtils.ReadDateTime(reader, "login_time");

            // Without the Users join these columns are absent from the reader and reading them
            // would fail, so blanks and Guid.Empty are set instead.
            if (hasUserTables)
            {
                UserGuid = ReaderUtils.ReadGuid(reader, "UserGuid");
                Username = ReaderUtils.ReadString(reader, "UserName");
                FullName = ReaderUtils.ReadString(reader, "FullName");
            }
            else
            {
                UserGuid = Guid.Empty;
                Username = "";
                FullName = "";
            }
        }
    }
}
