/*
 * Collects and persists the start-up details of a running client application. The constructor
 * fills the machine name, executable file version, start time, product name, executable path,
 * runtime version and user name, and starts the attached log list with one entry. Each database
 * column is held in a Track, and the trackers list drives change detection, parameter building and
 * the insert and update SQL. A record loaded through SetProperties is marked as existing, so a
 * later save takes the update path. After the record itself is saved, AfterSave stamps every
 * attached log with this record's id and saves them on the same connection and transaction.
 */
using GalnoBex.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;


namespace GalnoBex.Logging
{
    /// <summary>
    /// Hold stats about the customer application that is sending the logs.
    /// Each tine the client app starts up it will send this informat to the server
    /// This only needs to happen once per application, customerid, machineid
    /// If this changes it is treated as a new entry.
    /// </summary>
    public class LogStartInfo : ILoaderID, ISaverEvents, ITrackChange
    {

        //Database name for table
        public static string TableName = "LogInfos";
        /// <summary>
        /// Not written to or read from JSON. The value lives in LogInfoIDTrack, whose ValueChanged
        /// event the constructor uses to push the id into the attached logs.
        /// </summary>
        [JsonIgnore]
        public long LogInfoID { 
            get { return LogInfoIDTrack.Value; } 
            set { LogInfoIDTrack.Value = value; } 
        }
        /// <summary>
        /// Alias of LogInfoID for the loader interface, which pairs it with RecordFieldName.
        /// </summary>
        [JsonIgnore]
        public long RecordID { get => LogInfoID; set => LogInfoID = value; }

        public string CustomerID 
        { 
            get { return CustomerIDTrack.Value; }
            set { CustomerIDTrack.Value = value; }
        }

        public string CustomerName
        {
            get { return CustomerNameTrack.Value; }
            set { CustomerNameTrack.Value = value; }
        }
        public string MachineName
        {
            get { return MachineNameTrack.Value; }
            set { MachineNameTrack.Value = value; }
        }

        public string Version
        {
            get { return VersionTrack.Value; }
            set { VersionTrack.Value = value; }
        }

        public DateTime Start
        {
            get { return StartTrack.Value; }
            set { StartTrack.Value = value; }
        }

        public string AppName
        {
            get { return AppNameTrack.Value; }
            set { AppNameTrack.Value = value; }
        }

        public string AppLocation
        {
            get { return AppLocationTrack.Value; }
            set { AppLocationTrack.Value = value; }
        }

        public string OSVersion
        {
            get { return OSVersionTrack.Value; }
            set { OSVersionTrack.Value = value; }
        }

        public string OSUser
        {
            get { return OSUserTrack.Value; }
            set { OSUserTrack.Value = value; }
        }

        /// <summary>
        /// Entries saved after this record in AfterSave. It is not JsonIgnore, so the entries
        /// travel with the JSON form.
        /// </summary>
        public List<Log> logs { get; set; }

        /// <summary>
        /// This is the only primary track, the identity key: inserts leave it out, and
        /// SetParameters sends it only for an update's WHERE.
        /// </summary>
        private Track<long> LogInfoIDTrack = new Track<long>("LogInfoID", 
                    isPrimary: true,
                    value: 0,
                    unchanged: Int64.MinValue);

        /// <summary>
        /// The column name given to each track matches the one read in SetProperties and listed in
        /// SelectQuery, so renaming a column means changing all three places.
        /// </summary>
        private Track<string> CustomerIDTrack = new Track<string>("CustomerID", 
                    isPrimary: false,
                    value: "",
                    unchanged: null);

        private Track<string> CustomerNameTrack = new Track<string>("CustomerName",
                    isPrimary: false,
                    value: "",
                    unchanged: null);

        private Track<string> MachineNameTrack = new Track<string>("MachineName",
                    isPrimary: false,
                    value: "",
                    unchanged: null);

        private Track<string> VersionTrack = new Track<string>("Version",
                    isPrimary: false,
                    value: "",
                    unchanged: null);

        private Track<DateTime> StartTrack = new Track<DateTime>("Start",
                    isPrimary: false,
                    value: DateTime.MinValue,
                    unchanged: DateTime.MinValue);

        private Track<string> AppNameTrack = new Track<string>("AppName",
                    isPrimary: false,
                    value: "",
                    unchanged: null);

        private Track<string> AppLocationTrack = new Track<string>("AppLocation",
                    isPrimary: false,
                    value: "",
                    unchanged: null);

        private Track<string> OSVersionTrack = new Track<string>("OSVersion",
                    isPrimary: false,
                    value: "",
                    unchanged: null);

        private Track<string> OSUserTrack = new Track<string>("OSUser",
                    isPrimary: false,
                    value: "",
                    unchanged: null);
        


        /// <summary>
        /// Drives IsModified, SetParameters, InsertQuery and UpdateQuery. A track left out of this
        /// list is never checked or saved.
        /// </summary>
        private List<ITrack> trackers = new List<ITrack>();


        /// <summary>
        /// Create the default start log info record
        /// This will be initialize a few more fields automatically
        /// </summary>
        public LogStartInfo()
        {
            // A new record makes SetParameters send every non-primary track, which matches the
            // column list of InsertQuery.
            IsNew = true;
            trackers.Add(LogInfoIDTrack);
            trackers.Add(CustomerIDTrack);
            trackers.Add(CustomerNameTrack);
            trackers.Add(MachineNameTrack);
            trackers.Add(VersionTrack);
            trackers.Add(StartTrack);
            trackers.Add(AppNameTrack);
            trackers.Add(AppLocationTrack);
            trackers.Add(OSVersionTrack);
            trackers.Add(OSUserTrack);

            CustomerID = "";
            CustomerName = "";
            MachineName = Environment.MachineName;
            // Application here is the Windows Forms class, so this reads the file version of the
            // running executable.
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
            Version = fvi.FileVersion;
            Start = DateTime.Now;
            AppName = Application.ProductName;
            AppLocation = Application.ExecutablePath;
            OSVersion = System.Environment.Version.ToString();
            OSUser = System.Environment.UserName;

            // After this point, each change of the id that the track reports is copied into every
            // entry of logs.
            LogInfoIDTrack.ValueChanged += LogInfoIDTrack_ValueChanged;

            logs = new List<Log>();
            // A freshly built record always carries at least this one entry, and it is saved along
            // with the record.
            logs.Add(new Log("LogStartInfo", "Json Logging Initialized"));
        }

        private void LogInfoIDTrack_ValueChanged(object? sender, EventArgs e)
        {
            foreach(Log l in logs)
                l.LogInfoId = LogInfoID;
        }



        /// <summary>
        /// Create a LogStartInfo object from a json file containing the information.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static LogStartInfo FromJsonFile(string fileName)
        {
            string json;
            LogStartInfo rtn;

            //initialize with tracks to register the modifications.
            rtn = new LogStartInfo();
            // The file is read as UTF-8. Newtonsoft builds the result through the public
            // constructor, so its defaults apply to any property missing from the file. The
            // JsonIgnore id stays 0, which leaves the result new.
            json = System.IO.File.ReadAllText(fileName,System.Text.Encoding.UTF8);
            return JsonConvert.DeserializeObject<LogStartInfo>(json);
        }



        //----------------------------------------------------------------------
        [JsonIgnore]
        public string RecordFieldName => "LogInfoID";

        public void SetProperties(System.Data.Common.DbDataReader reader)
        {
            // Values are loaded through InitValue instead of the property setters.
            this.LogInfoIDTrack.InitValue(ReaderUtils.ReadInt64(reader, "LogInfoID"));
            this.CustomerIDTrack.InitValue(ReaderUtils.ReadString(reader, "CustomerID"));
            this.CustomerNameTrack.InitValue(ReaderUtils.ReadString(reader, "CustomerName"));
            this.MachineNameTrack.InitValue(ReaderUtils.ReadString(reader, "MachineName"));
            this.VersionTrack.InitValue(ReaderUtils.ReadString(reader, "Version"));
            this.StartTrack.InitValue(ReaderUtils.ReadDateTime(reader, "Start"));
            this.AppNameTrack.InitValue(ReaderUtils.ReadString(reader, "AppName"));
            this.AppLocationTrack.InitValue(ReaderUtils.ReadString(reader, "AppLocation"));
            this.OSVersionTrack.InitValue(ReaderUtils.ReadString(reader, "OSVersion"));
            this.OSUserTrack.InitValue(ReaderUtils.ReadString(reader, "OSUser"));
            // Marks the record as existing, so a later save sends only changed tracks plus the id.
            this.IsNew = false;
        }

        [JsonIgnore]
        public string SelectQuery
        {
            get
            {
                // The columns are listed explicitly. LogInfoFilter appends its WHERE and ORDER BY
                // clauses to this text.
                string rtn = @"SELECT LogInfoID, CustomerID, CustomerName, MachineName, Version, Start, AppName, AppLocation, OSVersion, OSUser 
FROM " + TableName;
                return rtn;
            }
        }

        [JsonIgnore]
        public bool IsNew { get; set; }

        [JsonIgnore]
        public bool IsModified
        {
            get 
            {
                // True as soon as any track reports a change. Changes to the logs list are not
                // counted.
                foreach (ITrack t in trackers)
                {
                    if (t.IsChanged)
                        return true;
                }
                return false;
            }
        }

        public void SetParameters(System.Data.Common.DbCommand command)
        {
            // Example: a new record adds all nine non-primary parameters and no id. A loaded
            // record with only CustomerName changed adds CustomerName here and then LogInfoID
            // below.
            foreach (ITrack t in trackers)
                if (t.IsChanged || IsNew)
                    if (!t.IsPrimary)
                        t.AddParameter(command);
            // An update needs the id for its WHERE clause. An insert leaves it out.
            if (!IsNew) LogInfoIDTrack.AddParameter(command);
        }

        [JsonIgnore]
        public string InsertQuery
        {
            get
            {
                // The insert columns are the nine non-primary tracks, the same set SetParameters
                // adds when IsNew is true.
                return Track.GetInsertQuery(TableName, trackers.FindAll(t => !t.IsPrimary));
            }
        }


        [JsonIgnore]
        public string UpdateQuery
        {
            get
            {
                // Gets all trackers including the primary one, since the update's WHERE clause
                // needs the id.
                return Track.GetUpdateQuery(TableName, trackers);
            }
        }

        /// <summary>
        /// No work is done before the record's own save.
        /// </summary>
        public void BeforeSave(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {

        }

        public void AfterSave(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
            // This runs after the record is saved, so LogInfoID holds the saved record's id.
            // Entries are saved in list order on the same connection and transaction.
            for (int ix = 0; ix < logs.Count; ix++)
            {
                ILog log1 = logs[ix];
                Log log2;
                if (log1 is Log)
                    log2 = (Log)log1;
                else
                {
                    log2 = new Log(log1);
                    logs[ix] = log2;
                }
                // Each entry gets this record's id before it is saved, so it points to the saved
                // record.
                if (log2.LogInfoId != this.LogInfoID)
                    log2.LogInfoId = LogInfoID;
                log2.Save(connection, trans);
            }
        }
    }
}
