/*
 * Provides database access for user messages, process-wide display settings kept in system
 * configuration values, a shared image store that scales large images down, and date and list-text
 * formatting helpers. UserMessageDb builds SQL text by joining a fixed SELECT/FROM prefix with a
 * caller's WHERE clause, runs it on the caller's connection and transaction, and copies each row
 * into a UserMessage. VisualCasinoDisplaySetting keeps its settings in static fields. Their
 * initializer defaults hold until LoadApplicationSettings reads the database, and
 * SaveDisplaySetting writes them back under the same keys. VC6ImageStore routes every image
 * through one static ImageStore, after an optional resize that may dispose the caller's image and
 * replace it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Utils;
using GalnoBex.Logging;
using Renronia;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Static data access for the UserMessages table. Methods that take a DbConnection use the
    /// caller's open connection and optional transaction and never close the connection. Only the
    /// factory overloads create and dispose one themselves.
    /// </summary>
    public class UserMessageDb
    {
        public static string GetPropertiesSelect()
        {
            // The trailing newlines keep the SELECT, FROM and appended clauses on separate lines
            // of the final SQL text.
            return "SELECT UserMessages.* \n"; 
        }

        public static string GetPropertiesFrom()
        {
            return "FROM UserMessages \n";
        }
        public static string GetPropertiesSelectFrom()
        {
            // Callers append a clause directly to this text, so it must begin with WHERE or ORDER
            // BY, or be empty. An empty clause selects every row.
            return GetPropertiesSelect() + " \n " + GetPropertiesFrom();
        }

        /// <summary>
        /// Copies one row into the given object by column name. The reader must already be
        /// positioned on a row, meaning Read has returned true. IsRead is read through
        /// ReadLogicalInt, so the column is stored as an integer and exposed as a logical value.
        /// </summary>
        public static void SetPropertiesWithReader(DbDataReader reader, UserMessage userMessage)
        {
            userMessage.UserMessageGuid = SQLUtils.ReadGuid(reader, "UserMessageGuid");
            userMessage.UserGuid = SQLUtils.ReadGuid(reader, "UserGuid");
            userMessage.Message = SQLUtils.ReadString(reader, "Message");
            userMessage.Group = SQLUtils.ReadString(reader, "Group");
            userMessage.IsRead = SQLUtils.ReadLogicalInt(reader, "IsRead");
            userMessage.CreationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
            userMessage.ReadDate = SQLUtils.ReadDateTime(reader, "ReadDate");
       }

        /// <summary>
        /// Loads the row whose UserMessageGuid equals the given guid into userMessage. It returns
        /// false when no row matches.
        /// </summary>
        public static bool Refresh(DbConnection connection, DbTransaction trans, UserMessage userMessage, Guid userMessageGuid)
        {
            return Refresh(connection,
                trans,
                userMessage,
                "WHERE UserMessages.UserMessageGuid = " + SQLUtils.ToQuotedString(userMessageGuid)
                );

        }

        /// <summary>
        /// Reloads the object from the row that has its own UserMessageGuid, so values set in
        /// memory but not yet saved are overwritten.
        /// </summary>
        public static bool Refresh(DbConnection connection, DbTransaction trans, UserMessage userMessage)
        {
            return Refresh(connection, trans, userMessage, userMessage.UserMessageGuid);
        }


        /// <summary>
        /// Only the first row the clause returns is read; further rows are ignored. When nothing
        /// matches, the method returns false and userMessage is left unchanged.
        /// </summary>
        public static bool Refresh(DbConnection connection, DbTransaction trans, UserMessage userMessage, String where)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = GetPropertiesSelectFrom() + where;
            command.Transaction = trans;
            // ExecuteReader runs before the try, so if it throws there is no reader to close. Once
            // it succeeds, the finally block closes the reader even if the mapping throws.
            DbDataReader reader = command.ExecuteReader();
            try
            {

                if (reader.Read())
                {
                    SetPropertiesWithReader(reader, userMessage);

                    return true;
                }
                return false;
            }
            finally
            {
                // db connection still required in caller, so leaving open
                reader.Close();
            }



        }

        /// <summary>
        /// Returns a new UserMessage filled from the row with this guid, or null when no such row
        /// exists.
        /// </summary>
        public static UserMessage Create(DbConnection connection, DbTransaction trans, Guid userMessageGuid)
        {
            UserMessage userMessage = new UserMessage();
            if (Refresh(connection, trans, userMessage, userMessageGuid))
            {
                return userMessage;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the full INSERT or UPDATE statement as text. For an insert it also writes a new
        /// guid into the object when its guid is empty. That change is visible to the caller, so
        /// after Insert the object carries the key it was stored under.
        /// </summary>
        private static string GetUpdateQuery(UserMessage userMessage, bool isInsert)
        {


            if (isInsert)
            {
                if (userMessage.UserMessageGuid.Equals(Guid.Empty))
                {
                    userMessage.UserMessageGuid = Guid.NewGuid();
                }

                // Group is bracketed because GROUP is a reserved word in SQL Server. CreationDate
                // is not in the column list, so this statement never sets it.
                return "INSERT INTO UserMessages \n" +
                    "(UserMessageGuid, UserGuid, Message, IsRead, ReadDate, [Group]) \n" +
                    "VALUES (" + SQLUtils.ToQuotedString(userMessage.UserMessageGuid) +
                          ", " + SQLUtils.ToQuotedString(userMessage.UserGuid) +
                          ", " + SQLUtils.ToQuotedString(userMessage.Message) +
                          ", " + SQLUtils.ToString(userMessage.IsRead) +
                          ", " + SQLUtils.ToQuotedString(userMessage.ReadDate) +
                          ", " + SQLUtils.ToQuotedString(userMessage.Group) +
                          ")";

            }
            else
            {
                // Rewrites every column except the key and CreationDate, for the row matched by
                // the object's guid.
                return "UPDATE UserMessages \n" +
                                 "SET UserMessages.UserGuid = " + SQLUtils.ToQuotedString(userMessage.UserGuid) + " \n" +
                                 "   , UserMessages.Message = " + SQLUtils.ToQuotedString(userMessage.Message) + " \n" +
                                 "   , UserMessages.IsRead = " + SQLUtils.ToString(userMessage.IsRead) + " \n" +
                                 "   , UserMessages.ReadDate = " + SQLUtils.ToQuotedString(userMessage.ReadDate) + " \n" +
                                 "   , UserMessages.[Group] = " + SQLUtils.ToQuotedString(userMessage.Group) + " \n" +
                                 " WHERE UserMessages.UserMessageGuid = " + SQLUtils.ToQuotedString(userMessage.UserMessageGuid) + " \n";
            }
        }

        /// <summary>
        /// An empty guid marks a message that has not been stored yet. Insert then assigns a guid,
        /// so a second Save of the same object goes to Update. A message whose guid the caller set
        /// before its first save also goes to Update, not Insert.
        /// </summary>
        public static bool Save(DbConnection connection, DbTransaction trans, UserMessage userMessage)
        {
            if (userMessage.UserMessageGuid == Guid.Empty)
            {
                return Insert(connection, trans, userMessage);
            }

            return Update(connection, trans, userMessage);
        }

        /// <summary>
        /// Always returns true. A failure shows up only as an exception from ExecuteNonQuery.
        /// </summary>
        public static bool Insert(DbConnection connection, DbTransaction trans, UserMessage userMessage)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = GetUpdateQuery(userMessage, true);
            command.Transaction = trans;
            command.ExecuteNonQuery();

            return true;
        }


        /// <summary>
        /// Returns true without checking the affected row count, so it reports true even when no
        /// row has the object's guid.
        /// </summary>
        public static bool Update(DbConnection connection, DbTransaction trans, UserMessage userMessage)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = GetUpdateQuery(userMessage, false);
            command.Transaction = trans;
            command.ExecuteNonQuery();

            return true;
        }



        /// <summary>
        /// Sets the flag and the server-side read time in the database only. The in-memory IsRead
        /// and ReadDate are not changed, so call Refresh to see them. The scalar result of
        /// ExecuteScalar is discarded.
        /// </summary>
        public static bool MarkAsRead(DbConnection connection, DbTransaction trans, UserMessage userMessage)
        {

            DbCommand command = connection.CreateCommand();
            command.Transaction = trans;
            command.CommandText =
            "UPDATE UserMessages SET IsRead = 1, ReadDate = GetDate() WHERE UserMessages.UserMessageGUID = " + SQLUtils.ToQuotedString(userMessage.UserMessageGuid) + " \n";

            command.ExecuteScalar();
            return true;

        }

        /// <summary>
        /// Inserts one message with a NULL UserGuid; GetList treats such rows as broadcasts for
        /// every user. With no column list, the SELECT values fill the table's columns in their
        /// physical order: new guid, NULL user, message, 0, getDate(), NULL date, group. A change
        /// to the table's column order would therefore shift these values into other columns.
        /// </summary>
        public static bool BroadcastMessage(DbConnection connection, DbTransaction trans, string message, string group)
        {

            DbCommand command = connection.CreateCommand();
            command.Transaction = trans;
            command.CommandText =
            "INSERT INTO UserMessages\r\n" +
            "SELECT newID(), CAST(NULL as uniqueidentifier) AS UserGuid \r\n" +
            "," + SQLUtils.ToQuotedString(message) + ",0,getDate(), CAST(NULL AS DateTime), " + SQLUtils.ToQuotedString(group) + "\r\n";

            command.ExecuteScalar();
            return true;

        }


        /// <summary>
        /// Runs the broadcast on a connection from the factory with no transaction. The finally
        /// block returns the connection to the factory even when the insert throws.
        /// </summary>
        public static bool BroadcastMessage(IDbConnectionFactory factory, string message, string group)
        {
            DbConnection connection = factory.CreateConnection();
            try
            {
                return BroadcastMessage(connection, null, message, group);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        /// <summary>
        /// Deletes by guid and returns true whether or not a row matched.
        /// </summary>
        public static bool Delete(DbConnection connection, DbTransaction trans, UserMessage userMessage)
        {

            DbCommand command = connection.CreateCommand();
            command.Transaction = trans;
            command.CommandText =
            "DELETE FROM UserMessages WHERE UserMessages.UserMessageGUID = " + SQLUtils.ToQuotedString(userMessage.UserMessageGuid) + " \n";

            command.ExecuteScalar();
            return true;

        }


        /// <summary>
        /// Every message counts as deletable; the reason is always set to an empty string.
        /// </summary>
        public static bool Deleteable(DbConnection connection, DbTransaction trans, UserMessage userMessage, out string noDeleteReason)
        {

            noDeleteReason = "";

            return true;
        }

        /// <summary>
        /// Runs the shared SELECT with the given clause text, which may also carry ORDER BY. Each
        /// row becomes a new UserMessage. The list is empty when no rows match.
        /// </summary>
        public static List<UserMessage> GetList(DbConnection connection, DbTransaction trans, string where)
        {


            List<UserMessage> list = new List<UserMessage>();

            string commandString = GetPropertiesSelectFrom() + where;


            DbCommand command = connection.CreateCommand();
            command.CommandText = commandString;
            command.Transaction = trans;

            DbDataReader reader = command.ExecuteReader();
            try
            {

                while (reader.Read())
                {
                    UserMessage loadTransaction = new UserMessage();
                    SetPropertiesWithReader(reader, loadTransaction);
                    list.Add(loadTransaction);
                }

                return list;
            }
            finally
            {
                // db connection still required in caller, so leaving open
                reader.Close();
            }
        }


        /// <summary>
        /// Joins the two clauses with a newline. The where text must come before the ORDER BY text
        /// for the SQL to be valid.
        /// </summary>
        public static List<UserMessage> GetList(DbConnection connection, DbTransaction trans, string where, string orderBy)
        {
            string classString = where + "\n" + orderBy;
            return GetList(connection, trans, classString);
        }


        /// <summary>
        /// Returns one user's messages in creation order. Broadcast rows have a NULL UserGUID,
        /// which never equals a guid, so they are not included.
        /// </summary>
        public static List<UserMessage> GetList(DbConnection connection, DbTransaction trans, Guid userGuid)
        {

            return GetList(connection, trans, "WHERE UserMessages.UserGUID = " + SQLUtils.ToQuotedString(userGuid), "ORDER BY UserMessages.CreationDate");

        }


        /// <summary>
        /// Returns the user's messages that are read (isRead true) or unread (isRead false). It
        /// also returns every broadcast created after lastBroadcastCheckDate, whatever its IsRead
        /// value. The parentheses bind the IsRead test to the user's own rows only; for example,
        /// isRead false adds "AND IsRead = 0" inside the first group.
        /// </summary>
        public static List<UserMessage> GetList(DbConnection connection, DbTransaction trans, Guid userGuid, DateTime lastBroadcastCheckDate, bool isRead )
        {

            string andIsRead;
            if (isRead)
            {
                andIsRead = "AND IsRead <> 0";
            }
            else
            {
                andIsRead = "AND IsRead = 0";
            }

            return GetList(connection, trans, "WHERE (UserMessages.UserGUID = " + SQLUtils.ToQuotedString(userGuid) + " " + andIsRead + ")\r\n"
                +"OR (UserMessages.UserGUID IS NULL AND UserMessages.CreationDate > " + SQLUtils.ToQuotedString(lastBroadcastCheckDate) + ")", "ORDER BY UserMessages.CreationDate");

        }



    }
    public class DateValue : IDateValue
    {


        private DateTime value;

        public DateTime Value
        {
            get { return value; }
            set { this.value = value; }
        }
    }
    /// <summary>
    /// Orders IValue items by their Value text through a shared NumericStringComparer. Each
    /// comparer instance owns its own inner comparer, so its settings do not leak between
    /// instances.
    /// </summary>
    public class ValueComparer<T> : IComparer<T> where T : IValue
    {
        /// <summary>
        /// Reads and writes the setting on the inner comparer directly, so changing it after
        /// construction changes the ordering of later comparisons.
        /// </summary>
        public bool AlphaBeforeNumbers
        {
            get
            {
                return numericStringComparer.AlphaBeforeNumbers;
            }

            set
            {
                numericStringComparer.AlphaBeforeNumbers = value;
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so numericStringComparer already
        /// exists when this setter forwards to it.
        /// </summary>
        public ValueComparer()
        {
            AlphaBeforeNumbers = false;
        }

        public ValueComparer(bool alphaBeforeNumbers)
        {
            AlphaBeforeNumbers = alphaBeforeNumbers;
        }

        private NumericStringComparer numericStringComparer = new NumericStringComparer();

        /// <summary>
        /// The result is that of comparing the two Value strings; the items themselves take no
        /// other part.
        /// </summary>
        public int Compare(T x, T y)
        {
            IValue xx = (IValue)x;
            IValue yy = (IValue)y;
            return numericStringComparer.Compare(xx.Value, yy.Value);
        }
    }
    /// <summary>
    /// Static facade over one process-wide ImageStore. Before storing, it scales images whose pixel
    /// count exceeds the limit down to about maxPixels, keeping the aspect ratio.
    /// </summary>
    public class VC6ImageStore
    {
        /// <summary>
        /// Public mutable statics shared by every caller. Changing them affects all later AddRef
        /// calls, not images already stored.
        /// </summary>
        public static bool restrictByMax = true;
        public static int maxHeight = 1080;
        public static int maxWidth = 1920;

        /// <summary>
        /// With the defaults this is 1080 * 1920 = 2,073,600 pixels.
        /// </summary>
        public static int maxPixels
        {
            get
            {
                return (maxHeight * maxWidth);
            }
        }


        public static ImageRef AddRef(ImageRef imageRef)
        {
            return imageStore.AddRef(imageRef);
        }

        public static ImageStore ImageStore
        {
            get
            {
                return imageStore;
            }
        }

        /// <summary>
        /// Passes the bitmap through the Image overload by reference. A resized image is always a
        /// new Bitmap, and the original is then disposed. The caller's variable is updated to the
        /// new bitmap, so the caller must keep using it rather than a copy of the old reference.
        /// </summary>
        public static ImageRef AddRef(ref System.Drawing.Bitmap bitmap)
        {
            System.Drawing.Image asImage = bitmap;
            ImageRef imageRef = AddRef(ref asImage);
            bitmap = asImage as System.Drawing.Bitmap;
            return imageRef;
        }


        /// <summary>
        /// Returns null on a null image, a null resize result or any exception, each logged at
        /// Debug level. When a resize happens, the caller's variable is switched to the smaller
        /// image and the original is disposed.
        /// </summary>
        public static ImageRef AddRef(ref System.Drawing.Image image)
        {
            if (image == null)
            {
                ApplicationLogs.AddLog("ImageREf.AddRef", "Image parameter is null", Microsoft.Extensions.Logging.LogLevel.Debug); 
                return null;
            }
            try
            {
                System.Drawing.Image resized;

                if (restrictByMax)
                {
                    // ResizeImage may replace image through its ref parameter, so after this call
                    // image and resized refer to the same object.
                    resized = ResizeImage(ref image);
                }
                else
                {
                    resized = image;
                }


                if (resized == null)
                {
                    ApplicationLogs.AddLog("ImageREf.AddRef", "Resized image is null", Microsoft.Extensions.Logging.LogLevel.Debug);
                    return null;
                }

                return imageStore.AddRef(resized);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("ImageREf.AddRef Exception", $"Error adding image to store. Image size: {image?.Width}x{image?.Height}, Exception: {ex.Message}" + Environment.NewLine + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                return null;
            }
        }

        /// <summary>
        /// Images up to maxPixels + maxHeight + maxWidth (2,076,600 with the defaults) are returned
        /// unchanged. For example, 1920x1081 = 2,075,520 is kept, while 1921x1081 = 2,076,601 is
        /// scaled.
        /// </summary>
        private static System.Drawing.Image ResizeImage(ref System.Drawing.Image source)
        {
            int pixels = source.Width * source.Height;
            if (pixels <= (maxPixels + maxHeight + maxWidth))
            {
                return source;
            }

            // Scaling both sides by the square root of the area ratio brings the area to about
            // maxPixels and keeps the aspect ratio. For example, 3840x2160 = 8,294,400 pixels
            // gives a ratio of 0.25 and a factor of 0.5, so the result is 1920x1080.
            double factor = Math.Sqrt(maxPixels / (double)pixels);


            // The casts truncate, so the result never has more than maxPixels pixels. For very
            // thin images a side can reach 0; the Bitmap constructor then throws, and AddRef logs
            // the exception and returns null.
            int width = (int)(source.Width * factor);
            int height = (int)(source.Height * factor);
            System.Drawing.Bitmap temp = new System.Drawing.Bitmap(width, height);

            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(temp))
            {

                //
                // draw image into appropriate size image at top left of original.
                //
                g.DrawImage(source, 0, 0, width, height);
                g.Flush();

            }

            // The source is disposed only after it has been drawn. Assigning through ref keeps the
            // caller from holding the disposed object.
            source.Dispose();
            source = temp;
            return temp;

        }



        public static void RemoveRef(ImageRef imageRef)
        {
            imageStore.RemoveRef(imageRef);
        }

        public static int CountImages
        {
            get
            {
                return imageStore.CountImages;
            }
        }



        private static ImageStore imageStore = new ImageStore();


    }
    /// <summary>
    /// Process-wide display settings held in static fields. The initializer values apply until
    /// LoadApplicationSettings runs, and every setter changes the value for all callers at once.
    /// </summary>
    public class VisualCasinoDisplaySetting
    {

        /// <summary>
        /// These three setting objects load and save themselves under the keys "DailyLog",
        /// "Incident" and "SinAlertSearchCriteria". The properties have getters only, but the
        /// objects they return can still be changed.
        /// </summary>
        private static OperatorDisplaySetting appDailyLogOperatorDisplay = new OperatorDisplaySetting();
        public static OperatorDisplaySetting AppDailyLogOperatorDisplay
        {
            get
            {
                return appDailyLogOperatorDisplay;
            }
        }



        private static OperatorDisplaySetting appIncidentOperatorDisplay = new OperatorDisplaySetting();
        public static OperatorDisplaySetting AppIncidentOperatorDisplay
        {
            get
            {
                return appIncidentOperatorDisplay;
            }
        }



        private static SinAlertSearchCriteriaSettings appSinAlertSearchCriteriaSettingsDisplay = new SinAlertSearchCriteriaSettings();
        public static SinAlertSearchCriteriaSettings AppSinAlertSearchCriteriaSettingsDisplay
        {
            get
            {
                return appSinAlertSearchCriteriaSettingsDisplay;
            }
        }




        private static bool displayDailyLogDescription = false;
        public static bool DisplayDailyLogDescription
        {
            get
            {
                return displayDailyLogDescription;
            }
            set
            {
                displayDailyLogDescription = value;
            }
        }

        private static string dailyLogDetailsTitle = "Details";
        public static string DailyLogDetailsTitle
        {
            get
            {
                return dailyLogDetailsTitle;
            }
            set
            {
                dailyLogDetailsTitle = value;
            }
        }

        private static bool displayIncidentDescription = false;
        public static bool DisplayIncidentDescription
        {

            get
            {
                return displayIncidentDescription;
            }
            set
            {
                displayIncidentDescription = value;
            }
        }

        private static string incidentNarrativeTitle = "Narrative";
        public static string IncidentNarrativeTitle
        {

            get
            {
                return incidentNarrativeTitle;
            }
            set
            {
                incidentNarrativeTitle = value;
            }
        }

        private static string incidentNarrativeTemplate = "";
        public static string IncidentNarrativeTemplate
        {

            get
            {
                return incidentNarrativeTemplate;
            }
            set
            {
                incidentNarrativeTemplate = value;
            }
        }

        private static bool displayAllTextInLists = false;
        public static bool DisplayAllTextInLists
        {

            get
            {
                return displayAllTextInLists;
            }
            set
            {
                displayAllTextInLists = value;
            }
        }

        private static bool displayPrintedDate = true;
        public static bool DisplayPrintedDate
        {
            get
            {
                return displayPrintedDate;
            }
            set
            {
                displayPrintedDate = value;
            }
        }

        public static string GetPrintedOnDate()
        {
            return GetPrintedOnDate(false);
        }

        /// <summary>
        /// Returns an empty string when printed dates are turned off, unless forcePrintOnDate is
        /// true. Otherwise it gives "Printed on: " followed by the current local time from
        /// DateTimeFormatterDisplay.
        /// </summary>
        public static string GetPrintedOnDate(bool forcePrintOnDate)
        {

            if (!displayPrintedDate && !forcePrintOnDate)
            {
                return "";
            }

            return "Printed on: " + VisualCasinoToolkit.DateTimeFormatterDisplay(DateTime.Now);

        }


        private static bool hideNewIncidentButton = false;
        public static bool HideNewIncidentButton
        {

            get
            {
                return hideNewIncidentButton;
            }
            set
            {
                hideNewIncidentButton = value;
            }
        }

        private static bool showLostAndFound = false;
        public static bool ShowLostAndFound
        {

            get
            {
                return showLostAndFound;
            }
            set
            {
                showLostAndFound = value;
            }
        }

        /// <summary>
        /// Loads on a connection from the factory with no transaction, and returns the connection
        /// to the factory even on failure.
        /// </summary>
        public static void LoadApplicationSettings(IDbConnectionFactory factory)
        {
            DbConnection connection = factory.CreateConnection();
            try
            {
                LoadApplicationSettings(connection, null);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }


        }



        /// <summary>
        /// Each key is read into a string that starts as "", and an empty result falls back to a
        /// default. The four flags read with a bare Boolean.Parse throw FormatException on text
        /// other than true or false in any case. That exception ends the load and leaves all later
        /// settings at their previous values. The three display objects load first, so an exception
        /// there skips every scalar setting.
        /// </summary>
        public static void LoadApplicationSettings(DbConnection connection, DbTransaction trans)
        {
            appDailyLogOperatorDisplay.LoadDisplaySetting(connection, trans, "DailyLog");
            appIncidentOperatorDisplay.LoadDisplaySetting(connection, trans, "Incident");
            appSinAlertSearchCriteriaSettingsDisplay.LoadDisplaySetting(connection, trans, "SinAlertSearchCriteria");


            string strDisplayIncidentDescription = "";
            SQLServerUtils.ReadSystemConfigurationValue(connection, trans, "ShowIncidentDescription", ref strDisplayIncidentDescription);
            if (String.IsNullOrEmpty(strDisplayIncidentDescription))
            {
                displayIncidentDescription = false;
            }
            else
            {
                displayIncidentDescription = Boolean.Parse(strDisplayIncidentDescription);
            }

            string strIncidentNarrativeTitle = "";
            SQLServerUtils.ReadSystemConfigurationValue(connection, trans, "IncidentNarrativeTitle", ref strIncidentNarrativeTitle);
            if (String.IsNullOrEmpty(strIncidentNarrativeTitle))
            {
                IncidentNarrativeTitle = "Narrative";
            }
            else
            {
                IncidentNarrativeTitle = strIncidentNarrativeTitle;
            }


            string strIncidentNarrativeTemplate = "";
            SQLServerUtils.ReadSystemConfigurationValue(connection, trans, "IncidentNarrativeTemplate", ref strIncidentNarrativeTemplate);
            if (String.IsNullOrEmpty(strIncidentNarrativeTemplate))
            {
                IncidentNarrativeTemplate = "";
            }
            else
            {
                IncidentNarrativeTemplate = strIncidentNarrativeTemplate;
            }

            string strDisplayAllTextInLists = "";
            SQLServerUtils.ReadSystemConfigurationValue(connection, trans, "DisplayAllTextInLists", ref strDisplayAllTextInLists);
            // The default applied here is true, not the field's initial false. An empty or
            // unparsable value leaves it true.
            DisplayAllTextInLists = true;
            if (!String.IsNullOrEmpty(strDisplayAllTextInLists))
            {
                try
                {
                    DisplayAllTextInLists = Boolean.Parse(strDisplayAllTextInLists);
                }
                catch { }
            }


            string strDisplayPrintedDate = "";
            SQLServerUtils.ReadSystemConfigurationValue(connection, trans, "DisplayPrintedDate", ref strDisplayPrintedDate);
            // An empty or unparsable value both give true, matching the field's initializer.
            if (String.IsNullOrEmpty(strDisplayPrintedDate))
            {
                DisplayPrintedDate = true;
            }
            else
            {
                try
                {
                    DisplayPrintedDate = Boolean.Parse(strDisplayPrintedDate);
                }
                catch
                {
                    DisplayPrintedDate = true;
                }
            }


            string strDisplayDailyLogDescription = "";
            SQLServerUtils.ReadSystemConfigurationValue(connection, trans, "ShowDailyLogDescription", ref strDisplayDailyLogDescription);
            if (String.IsNullOrEmpty(strDisplayDailyLogDescription))
            {
                displayDailyLogDescription = false;
            }
            else
            {
                displayDailyLogDescription = Boolean.Parse(strDisplayDailyLogDescription);
            }

            string strDailyLogDetailsTitle = "";
            SQLServerUtils.ReadSystemConfigurationValue(connection, trans, "DailyLogDetailsTitle", ref strDailyLogDetailsTitle);
            if (String.IsNullOrEmpty(strDailyLogDetailsTitle))
            {
                dailyLogDetailsTitle = "Details";
            }
            else
            {
                dailyLogDetailsTitle = strDailyLogDetailsTitle;
            }


            string strHideNewIncidentButton = "";
            SQLServerUtils.ReadSystemConfigurationValue(connection, trans, "HideNewIncidentButton", ref strHideNewIncidentButton);
            if (String.IsNullOrEmpty(strHideNewIncidentButton))
            {
                hideNewIncidentButton = false;
            }
            else
            {
                hideNewIncidentButton = Boolean.Parse(strHideNewIncidentButton);
            }


            // This local shares the static field's name, so the field is reached through the class
            // name below.
            string showLostAndFound = "";
            SQLServerUtils.ReadSystemConfigurationValue(connection, trans, "ShowLostAndFound", ref showLostAndFound);
            if (String.IsNullOrEmpty(showLostAndFound))
            {
                VisualCasinoDisplaySetting.showLostAndFound = false;
            }
            else
            {
                VisualCasinoDisplaySetting.showLostAndFound = Boolean.Parse(showLostAndFound);
            }


        }

        /// <summary>
        /// Saves on a connection from the factory with no transaction, and returns the connection
        /// to the factory even on failure.
        /// </summary>
        public static void SaveDisplaySetting(IDbConnectionFactory factory)
        {
            DbConnection connection = factory.CreateConnection();
            try
            {
                SaveDisplaySetting(connection, null);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        /// <summary>
        /// Booleans are written with bool.ToString, which gives "True" or "False", text that
        /// Boolean.Parse in LoadApplicationSettings reads back. An empty title is written as empty
        /// text and loads back as its default title.
        /// </summary>
        public static void SaveDisplaySetting(DbConnection connection, DbTransaction trans)
        {

            appDailyLogOperatorDisplay.SaveDisplaySetting(connection, trans);
            appIncidentOperatorDisplay.SaveDisplaySetting(connection, trans);
            appSinAlertSearchCriteriaSettingsDisplay.SaveDisplaySetting(connection, trans);

            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "ShowIncidentDescription", displayIncidentDescription.ToString());
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "IncidentNarrativeTitle", IncidentNarrativeTitle);
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "IncidentNarrativeTemplate", IncidentNarrativeTemplate);
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "DisplayAllTextInLists", DisplayAllTextInLists.ToString());
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "DisplayPrintedDate", DisplayPrintedDate.ToString());
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "ShowDailyLogDescription", displayDailyLogDescription.ToString());
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "DailyLogDetailsTitle", DailyLogDetailsTitle);
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "HideNewIncidentButton", hideNewIncidentButton.ToString());
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "ShowLostAndFound", VisualCasinoDisplaySetting.showLostAndFound.ToString());


        }





    }
    public class VisualCasinoToolkit
    {

        /// <summary>
        /// SHORT_DATE_TIME_FORMAT becomes "MM/dd/yyyy HH:mm:ss". The formatting methods below do
        /// not use these constants; their "d" specifier follows the current culture's short date
        /// pattern.
        /// </summary>
        public const String SHORT_DATE_FORMAT = "MM/dd/yyyy";
        public const String SHORT_TIME_FORMAT = "HH:mm:ss";
        public const String SHORT_DATE_TIME_FORMAT = SHORT_DATE_FORMAT + " " + SHORT_TIME_FORMAT;

        /// <summary>
        /// Null gives "". Each "\r\n" or "\n" becomes two spaces; text then longer than 1024
        /// characters is cut to 1024 and "..." is added, so 2,000 characters become 1,027.
        /// </summary>
        public static String FormatListViewText(String text)
        {
            if (text == null)
            {
                return "";
            }
            // "\r\n" is replaced before "\n", because in the other order a "\r" would be left
            // before each pair of spaces. The length is measured after the replacements, so no
            // character is cut without the "...". A lone "\r" is kept.
            text = text.Replace("\r\n", "  ");
            text = text.Replace("\n", "  ");
            int charLength = 1024;

            String messageEnd = "...";
            if (text.Length <= charLength)
            {
                charLength = text.Length;
                messageEnd = "";
            }

            return text.Substring(0, charLength) + messageEnd;

        }

        /// <summary>
        /// Runs the stored procedure by name with no parameters, inside the caller's transaction
        /// when one is given.
        /// </summary>
        public static void BumpAutoIncCounters(DbConnection conn, DbTransaction tx)
        {
            DbCommand command = conn.CreateCommand();
            command.Transaction = tx;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "BumpAutoIncCounters"; ;
            command.ExecuteNonQuery();
        }


        public static void EnablePersonAuditTriggers(DbConnection conn, DbTransaction tx, bool enabled)
        {
           
            DbCommand command = conn.CreateCommand();
            command.Transaction = tx;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "EnablePersonAuditTriggers"; ;
            SQLUtils.AddParameter(command, "@Enabled", enabled);
            command.ExecuteNonQuery();
        }

        public static void EnableDailyLogAuditTriggers(DbConnection conn, DbTransaction tx, bool enabled)
        {

            DbCommand command = conn.CreateCommand();
            command.Transaction = tx;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "EnableDailyLogAuditTriggers"; ;
            SQLUtils.AddParameter(command, "@Enabled", enabled);
            command.ExecuteNonQuery();
        }

        public static void EnableIncidentAuditTriggers(DbConnection conn, DbTransaction tx, bool enabled)
        {

            DbCommand command = conn.CreateCommand();
            command.Transaction = tx;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "EnableIncidentAuditTriggers"; ;
            SQLUtils.AddParameter(command, "@Enabled", enabled);
            command.ExecuteNonQuery();
        }

        public static void EnableCaseAuditTriggers(DbConnection conn, DbTransaction tx, bool enabled)
        {

            DbCommand command = conn.CreateCommand();
            command.Transaction = tx;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "EnableCaseAuditTriggers"; ;
            SQLUtils.AddParameter(command, "@Enabled", enabled);
            command.ExecuteNonQuery();
        }

        public static void EnableChecklistAuditTriggers(DbConnection conn, DbTransaction tx, bool enabled)
        {

            DbCommand command = conn.CreateCommand();
            command.Transaction = tx;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "EnableChecklistAuditTriggers"; ;
            SQLUtils.AddParameter(command, "@Enabled", enabled);
            command.ExecuteNonQuery();
        }


        /// <summary>
        /// Formats the current culture's short date, a space and a 24-hour time such as 14:05:09.
        /// </summary>
        public static String DateTimeFormatter(DateTime dateTime)
        {
            return String.Format("{0:d} {1:HH:mm:ss}", dateTime, dateTime);
        }

        /// <summary>
        /// Returns the time alone when both values fall on the same calendar day, and the date and
        /// time otherwise.
        /// </summary>
        public static String DateTimeFormatter(DateTime compareDate, DateTime dateTime)
        {
            if (compareDate.Date == dateTime.Date)
            {
                return TimeFormatter(dateTime);
            }
            return DateTimeFormatter(dateTime);
        }

        /// <summary>
        /// DateTime.MinValue, and any value within the last second before DateTime.MaxValue, count
        /// as "no date" and give an empty string. The &lt;= test can match only MinValue itself.
        /// </summary>
        public static String DateTimeFormatterDisplay(DateTime dateTime)
        {
            if (dateTime <= DateTime.MinValue)
            {
                return "";
            }

            if (dateTime >= DateTime.MaxValue.AddSeconds(-1))
            {
                return "";
            }
            return DateTimeFormatter(dateTime);
        }

        /// <summary>
        /// Applies the same empty-value rules as the single-argument overload, then the same-day
        /// shortening of DateTimeFormatter(compareDate, dateTime).
        /// </summary>
        public static String DateTimeFormatterDisplay(DateTime compareDate, DateTime dateTime)
        {
            if (dateTime <= DateTime.MinValue)
            {
                return "";
            }

            if (dateTime >= DateTime.MaxValue.AddSeconds(-1))
            {
                return "";
            }

            if (compareDate.Date == dateTime.Date)
            {
                return TimeFormatter(dateTime);
            }
            return DateTimeFormatter(dateTime);
        }

        public static String DateFormatter(DateTime dateTime)
        {
            return String.Format("{0:d}", dateTime);
        }

        public static String TimeFormatter(DateTime dateTime)
        {
            return String.Format("{0:HH:mm:ss}", dateTime);
        }

        /// <summary>
        /// String.Format writes a null argument as empty text, so a null value gives a single
        /// space.
        /// </summary>
        public static String DateTimeFormatter(DateTime? dateTime)
        {
            return String.Format("{0:d} {1:HH:mm:ss}", dateTime, dateTime);
        }

        /// <summary>
        /// A null value gives an empty string.
        /// </summary>
        public static String DateFormatter(DateTime? dateTime)
        {
            return String.Format("{0:d}", dateTime);
        }

        /// <summary>
        /// Unlike the DateTime overloads, the last two checks are exact equality tests, so only
        /// those two exact values are blanked, along with null.
        /// </summary>
        public static String DateFormatterDisplay(DateTime? dateTime)
        {
            if (!dateTime.HasValue)
            {
                return "";
            }

            if (dateTime.Equals(DateTime.MinValue))
            {
                return "";
            }

            if (dateTime.Equals(DateTime.MaxValue.AddSeconds(-1)))
            {
                return "";
            }
            return DateFormatter(dateTime);
        }

        /// <summary>
        /// A null value gives an empty string.
        /// </summary>
        public static String TimeFormatter(DateTime? dateTime)
        {
            return String.Format("{0:HH:mm:ss}", dateTime);
        }

        /// <summary>
        /// MinValue is blanked only on an exact match, while the upper end is blanked as a range,
        /// as in DateTimeFormatterDisplay.
        /// </summary>
        public static String TimeFormatterDisplay(DateTime dateTime)
        {
            if (dateTime.Equals(DateTime.MinValue))
            {
                return "";
            }

            if (dateTime >= DateTime.MaxValue.AddSeconds(-1))
            {
                return "";
            }
            return TimeFormatter(dateTime);
        }

    }
    /// <summary>
    /// Event data for search progress: the number of results so far and whether the search has
    /// finished.
    /// </summary>
    public class SearchEventArgs : EventArgs
    {

        int searchResultCount = 0;
        public int SearchResultCount
        {
            get { return searchResultCount; }
            set { searchResultCount = value; }
        }


        bool isFinished;
        public bool IsFinished
        {
            get { return isFinished; }
            set { isFinished = value; }
        }

        public SearchEventArgs(int searchResultCount, bool isFinished) 
        {
            SearchResultCount = searchResultCount;
            IsFinished = isFinished;
        }
    }
}
