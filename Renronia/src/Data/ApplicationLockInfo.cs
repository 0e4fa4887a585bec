/*
 * Holds details about one application lock as a plain mutable record. Each public property reads
 * and writes its own private field directly, with no validation, conversion or change
 * notification, so whatever a caller assigns comes back unchanged.
 */
using System;
using System.Data.Common;

namespace Renronia.Data
{
    /// <summary>
    /// Contains information about the lock.
    /// </summary>
    public class ApplicationLockInfo
    {
        #region Private Members

        /// <summary>
        /// No constructor or initializer assigns these fields, so every string property reads as
        /// null until a caller sets it.
        /// </summary>
        private string resourceName;
        /// <summary>
        /// Being an int, this reads as 0 until assigned, so code reading this object cannot tell an
        /// unset id from a real 0.
        /// </summary>
        private int spId;
        private string ntUserName;
        private string hostName;
        private Guid userGuid;
        private string userName;
        private string fullName;
        private string programName;
        private string loginName;

        #endregion Private Members

        #region Public Properties

        public string ResourceName 
        {
            get { return resourceName; }
            set { resourceName = value; }
        }
        public int SpId
        {
            get { return spId; }
            set { spId = value; }
        }
        public string NtUserName
        {
            get { return ntUserName; }
            set { ntUserName = value; }
        }
        public string HostName
        {
            get { return hostName; }
            set { hostName = value; }
        }
        public Guid UserGuid
        {
            get { return userGuid; }
            set { userGuid = value; }
        }
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }
        public string FullName
        {
            get { return fullName; }
            set { fullName = value; }
        }
        public string ProgramName
        {
            get { return programName; }
            set { programName = value; }
        }
        public string LoginName
        {
            get { return loginName; }
            set { loginName = value; }
        }

        #endregion Public Properties
    }
}
