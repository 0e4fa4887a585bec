/*
 * Models an alert record exchanged with the remote service, and carries the operations that
 * create, publish, fetch and update it. The insert paths first save the suspect and its photos and
 * attach them to this alert. They then split recipients into lists of at most 256 and hand the
 * whole object to Save, which posts it and copies the server-assigned id and numbers back onto
 * this instance. The static lookups build a route from a template by text replacement, send it
 * through the connection and deserialize the result, logging and returning an empty list or null
 * when anything throws. InsertAlertOld sends the alert as form fields in two requests instead of
 * one JSON post.
 */
namespace Alravik.VisualCasino.SinClient7.BL
{
    using GalnoBex.Json;
    using GalnoBex.Logging;
    using GalnoBex.Web;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    public class Alert : IdObject
    {
        /// <summary>
        /// Starts true; the InsertAlert overloads that take photo file names rewrite it from
        /// forcePublic and the recipient count, while the other paths leave it as set.
        /// </summary>
        public bool isPublic = true;
        public string industry_id, user_id;
        /// <summary>
        /// Not serialized; holds the date parsed from or rendered into importSinAlertDate,
        /// independent of the numeric sinAlertDatePrivate.
        /// </summary>
        [JsonIgnore]
        public DateTime sinAlertDate_date;
        /// <summary>
        /// Public field, so it is serialized under its own name; incoming JSON fills it through the
        /// write-only sinAlertDateSetter bound to the key sinAlertDate.
        /// </summary>
        public Int64 sinAlertDatePrivate;
        public string alertNumberFull;
        public Int32? alertNumber;
        public string description;
        public string property_id;
        public bool isPublished;

        public List<Suspect> suspects = new List<Suspect>();
        public List<Photo> photos = new List<Photo>();

        /// <summary>
        /// Primary recipient list; the insert paths keep at most 256 entries here and move the rest
        /// into recipientsOverflow and then recipientsOverflow2.
        /// </summary>
        public List<Property> recipients = new List<Property>();
        public List<Property> recipientsOverflow = new List<Property>();
        /// <summary>
        /// Receives whatever exceeds 256 in recipientsOverflow and has no cap of its own.
        /// </summary>
        public List<Property> recipientsOverflow2 = new List<Property>();
        public List<Tag> tags = new List<Tag>();

        /// <summary>
        /// Computed on every read from the numeric date through the helper; not serialized.
        /// </summary>
        [JsonIgnore]
        public DateTime sinAlertDateFromLong_date
        {
            get
            {
                return GalnoBex.Utils.DateTimeHelper.JavaDateToDateTime(this.sinAlertDate);
            }
        }

        [JsonIgnore]
        public Int64 sinAlertDate
        {
            get
            {
                return this.sinAlertDatePrivate;
            }
        }

        /// <summary>
        /// Write-only, so the serializer reads the JSON key sinAlertDate into it but never writes
        /// it back; outgoing JSON carries sinAlertDatePrivate instead.
        /// </summary>
        [JsonProperty("sinAlertDate")]
        public Int64 sinAlertDateSetter
        {
            set
            {
                this.sinAlertDatePrivate = value;
            }
        }

        /// <summary>
        /// Serialized text form of sinAlertDate_date, converted in both directions by the
        /// connection's string helpers.
        /// </summary>
        public string importSinAlertDate
        {
            get
            {
                return SinConnection2.DateTimeToString(this.sinAlertDate_date);
            }
            set
            {
                this.sinAlertDate_date = SinConnection2.StringToDateTime(value);
            }
        }

        /// <summary>
        /// Posts the alert as form fields to /alerts, uploading each photo file first so its id can
        /// be referenced, then calls updateRecipients on the created alert; throws when either
        /// response result is empty.
        /// </summary>
        public void InsertAlertOld(SinConnection2 connection, Property property, Suspect suspect, List<string> photoFileNames)
        {
            // Suspects whose first name contains this marker are skipped without any request;
            // firstName must not be null here.
            if (suspect.firstName.Contains("Test Form"))
            {
                return;
            }

            User user = new User();
            
            Dictionary<string, List<string>> data = new Dictionary<string, List<string>>();

            WebRequestHelper.AddFormData(data, "partialForm", "basicAlertFields");
            WebRequestHelper.AddFormData(data, "mainForm", "sinAlertForm");
            WebRequestHelper.AddFormData(data, "id", "");
            // The date field is sent only when its text form is non-empty, and the format appends
            // a literal -0000 offset without converting the value.
            if (!string.IsNullOrEmpty(importSinAlertDate))
            {
                WebRequestHelper.AddFormData(data, "importSinAlertDate", sinAlertDate_date.ToString("yyyy-MM-dd'T'HH:mm:ss.fff-0000", System.Globalization.CultureInfo.InvariantCulture));
            }
            WebRequestHelper.AddFormData(data, "alertNumber", alertNumber.ToString());
            WebRequestHelper.AddFormData(data, "alertNumberFull", alertNumberFull);
            WebRequestHelper.AddFormData(data, "description", this.description);
            WebRequestHelper.AddFormData(data, "firstName", suspect.firstName);
            WebRequestHelper.AddFormData(data, "middleName", suspect.middleName);
            WebRequestHelper.AddFormData(data, "lastName", suspect.lastName);
            WebRequestHelper.AddFormData(data, "weight", suspect.weight);
            WebRequestHelper.AddFormData(data, "height", suspect.height);
            WebRequestHelper.AddFormData(data, "gender_id", "import");
            WebRequestHelper.AddFormData(data, "race_id", "import");
            WebRequestHelper.AddFormData(data, "gender", suspect.gender);
            WebRequestHelper.AddFormData(data, "race", suspect.race);
            WebRequestHelper.AddFormData(data, "hair", suspect.hair);
            WebRequestHelper.AddFormData(data, "eyes", suspect.eyes);
            // A date later than MinValue counts as known; otherwise the form gets an empty date
            // and N/A as the hidden value.
            if (suspect.dateOfBirth_date > DateTime.MinValue)
            {
                WebRequestHelper.AddFormData(data, "dateOfBirth", suspect.dateOfBirth);
                WebRequestHelper.AddFormData(data, "dateOfBirthHidden", suspect.dateOfBirth);
            }
            else
            {
                WebRequestHelper.AddFormData(data, "dateOfBirth", "");
                WebRequestHelper.AddFormData(data, "dateOfBirthHidden", "N/A");
            }

            WebRequestHelper.AddFormData(data, "property.id", property.id);
            WebRequestHelper.AddFormData(data, "suspect.id", "");

            List<string> photoIds = new List<string>();
            for (int i = 0; i < photoFileNames.Count; i++)
            {
                string fileName = photoFileNames[i];
                // Each file is opened read-only and disposed right after its upload; a missing
                // file throws before the alert itself is posted.
                using (var fileStream = new System.IO.FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    fileStream.Position = 0;
                    Photo photo = Photo.UploadPhoto(connection, fileName, fileStream);

                    photoIds.Add(photo.id);
                }

            }

            // Uploaded ids become indexed fields, so two uploads give photos[0].id and
            // photos[1].id.
            for (int i = 0; i < photoIds.Count; i++)
            {
                string photo = photoIds[i];
                WebRequestHelper.AddFormData(data, "photos[" + i + "].id", photo);
            }

            // A running index serves both as the aliasEdit value and as a suffix on the field
            // names, so the first alias fills aliasFirstName0 and the second aliasFirstName1.
            int aliasEdit = 0;
            foreach (var alias in suspect.aliases)
            {
                WebRequestHelper.AddFormData(data, "aliasEdit", aliasEdit + "");
                WebRequestHelper.AddFormData(data, "aliasId" + aliasEdit, "");
                WebRequestHelper.AddFormData(data, "aliasFirstName" + aliasEdit, alias.firstName);
                WebRequestHelper.AddFormData(data, "aliasMiddleName" + aliasEdit, alias.middleName);
                WebRequestHelper.AddFormData(data, "aliasLastName" + aliasEdit, alias.lastName);
                if (alias.dateOfBirth_date > DateTime.MinValue)
                {
                    WebRequestHelper.AddFormData(data, "aliasDateOfBirth" + aliasEdit, alias.dateOfBirth_date.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    WebRequestHelper.AddFormData(data, "aliasDateOfBirth" + aliasEdit, "");
                }

                aliasEdit++;
            }

            JsonResult alertJson = connection.SendRequest("/alerts", data);

            // An empty result text is treated as failure.
            if (alertJson.result.ToString().Length <= 0)
            {
                throw new Exception("Invalid Request");
            }
            else
            {
                // Only the created alert's id is used, to fill the updateRecipients route.
                Alert alert = Json.ToObject<Alert>(alertJson.result.ToString());

                data = new Dictionary<string, List<string>>();

                WebRequestHelper.AddFormData(data, "recipientSubmit", "send");
                WebRequestHelper.AddFormData(data, "dontUpdateDates", "true");

                string alertResult = connection.SendRequest("/alerts/updateRecipients/:alertId".Replace(":alertId", alert.id), data).result.ToString();
                if (alertResult.Length <= 0)
                {
                    throw new Exception("Invalid Request");
                }
            }
            
        }

        /// <summary>
        /// Convenience overload that passes false for forcePublic.
        /// </summary>
        public JsonResult InsertAlert(SinConnection2 connection, Property property, Suspect suspect, List<string> photoFileNames, bool publishAlert)
        {
            return InsertAlert(connection, property, suspect, photoFileNames, publishAlert, false);
        }

        /// <summary>
        /// Saves the suspect with its photo files, attaches the suspect and returned photos,
        /// defaults the description, decides visibility, splits recipients, optionally marks the
        /// alert published and posts it through Save; returns null for test suspects.
        /// </summary>
        public JsonResult InsertAlert(SinConnection2 connection, Property property, Suspect suspect, List<string> photoFileNames, bool publishAlert, bool forcePublic)
        {
            if (suspect.firstName.Contains("Test Form"))
            {
                return null;
            }

            User user = new User();

            List<Photo> photos;
            // Suspect.Save returns the resulting photos through the out parameter; they are added
            // to this.photos here, and Save later appends suspect.photos as well.
            suspect.Save(connection, photoFileNames, out photos);
            suspect.action = ACTION_INSERT;
            this.suspects.Add(suspect);
            this.property_id = property.id;
            this.photos.AddRange(photos);
            if (string.IsNullOrWhiteSpace(this.description))
            {
                this.description = "Imported";
            }

            // Without forcePublic the alert is public only with 80 or more recipients, counted
            // before the split below: 79 gives private, 80 gives public.
            if (!forcePublic)
            {
                isPublic = false;
                if (recipients.Count >= 80)
                {
                    isPublic = true;
                }
            }
            else
            {
                isPublic = true;
            }
            
            // The split keeps the first 256 in recipients: 600 recipients leave 256, move 344 to
            // recipientsOverflow, and the next step trims that list to 256 and moves 88 to
            // recipientsOverflow2.
            if (recipients.Count > 256)
            {
                recipientsOverflow.AddRange(recipients.GetRange(256, recipients.Count - 256));
                recipients.RemoveRange(256, recipients.Count - 256);
            }

            if (recipientsOverflow.Count > 256)
            {
                recipientsOverflow2.AddRange(recipientsOverflow.GetRange(256, recipientsOverflow.Count - 256));
                recipientsOverflow.RemoveRange(256, recipientsOverflow.Count - 256);
            }

            // publishAlert can only set isPublished; passing false leaves any existing value.
            if (publishAlert)
            {
                this.isPublished = true;
            }

            this.action = ACTION_EXPORT;

            return Save(connection, suspect.photos);
        }

        /// <summary>
        /// Posts the alert to the updateProperty endpoint with its new property id; only the
        /// returned id is copied back, and test suspects return null.
        /// </summary>
        public JsonResult UpdateAlertProperty(SinConnection2 connection, Property property, Suspect suspect)
        {
            if (suspect.firstName.Contains("Test Form"))
            {
                return null;
            }

            User user = new User();

            this.property_id = property.id;

            this.action = ACTION_EXPORT;

            return SaveProperty(connection);
        }

        /// <summary>
        /// Variant for photos already held as Photo objects. It drops duplicate aliases and adds
        /// removal entries for aliases the server has but the input lacks. It then saves the
        /// suspect, splits recipients and posts through Save, leaving visibility and publish state
        /// as they are.
        /// </summary>
        public JsonResult InsertAlert(SinConnection2 connection, Property property, Suspect suspect, List<Photo> photos)
        {
            if (suspect.firstName.Contains("Test Form"))
            {
                return null;
            }
            
            User user = new User();

            // Aliases are keyed by ToCompareString, so two aliases with equal names and birth date
            // count as one, and the later copies go to duplicates.
            Dictionary<string, Alias> aliases = new Dictionary<string, Alias>();
            List<Alias> duplicates = new List<Alias>();
            if (suspect.aliases != null)
            {
                foreach (var alias in suspect.aliases)
                {
                    string compareString = alias.ToCompareString();
                    if (!aliases.ContainsKey(compareString))
                    {
                        aliases.Add(compareString, alias);
                    }
                    else
                    {
                        duplicates.Add(alias);
                    }
                }
            }

            // Duplicates are removed after the loop because the list cannot change while it is
            // being enumerated.
            foreach (var duplicate in duplicates)
            {
                suspect.aliases.Remove(duplicate);
            }



            //when updating a suspect, it will remove the aliases if they are not added to the recipient
            Suspect srSuspect = null;
            // The stored suspect is fetched only when the input already has an id.
            if (suspect.id != null)
            {
                srSuspect = Suspect.GetSuspect(connection, suspect.id);
            }
            if (srSuspect != null && srSuspect.aliases != null)
            {
                foreach (var alias in srSuspect.aliases)
                {
                    // A '-' id is cleared to empty before the alias is sent back.
                    if ("-".Equals(alias.id, StringComparison.OrdinalIgnoreCase))
                    {
                        alias.id = "";
                    }

                    string compareString = alias.ToCompareString();
                    // A stored alias missing from the incoming set is appended with the remove
                    // action, so the save can drop it on the server.
                    if (!aliases.ContainsKey(compareString))
                    {
                        alias.action = ACTION_REMOVE;
                        suspect.aliases.Add(alias);
                    }
                }
            }

            List<Photo> availablePhotos;
            suspect.Save(connection, photos, out availablePhotos);
            suspect.action = ACTION_INSERT;
            this.suspects.Add(suspect);
            this.property_id = property.id;
            this.photos.AddRange(availablePhotos);
            // Same 256-entry split as the file-name insert path.
            if (this.recipients.Count > 256)
            {
                this.recipientsOverflow.AddRange(this.recipients.GetRange(256, this.recipients.Count - 256));
                this.recipients.RemoveRange(256, this.recipients.Count - 256);
            }

            if (this.recipientsOverflow.Count > 256)
            {
                this.recipientsOverflow2.AddRange(this.recipientsOverflow.GetRange(256, this.recipientsOverflow.Count - 256));
                this.recipientsOverflow.RemoveRange(256, this.recipientsOverflow.Count - 256);
            }
            return Save(connection, suspect.photos);
        }

        /// <summary>
        /// Fetches the first page of up to 100 alerts for a property; on any exception it logs at
        /// Debug level and returns the empty list it started with.
        /// </summary>
        public static List<Alert> GetNewAlerts(SinConnection2 connection, string propertyId)
        {
            // format propertyId, page, limit. eg "/api/v1/alert/vc6/list/5d6625116d64ca0001aa9e56/0/100"
            List<Alert> list = new List<Alert>();
            try
            {
                string page = ("/api/v1/alert/vc6/list/:propertyId/:start/:limit".Replace(":propertyId", propertyId).Replace(":start", "0").Replace(":limit", "100"));

                list = connection.SendRequest(page).ToObject<List<Alert>>(list);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("SinClient7.Alert", ex.Message + ":" + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
            }
            return list;
        }

        /// <summary>
        /// Same as GetNewAlerts, but the caller's start, limit and days strings are inserted into
        /// the route as given.
        /// </summary>
        public static List<Alert> GetNewAlertsDays(SinConnection2 connection, string propertyId, string start, string limit, string days)
        {
            // format propertyId, page, limit. eg "/api/v1/alert/vc6/list/5d6625116d64ca0001aa9e56/0/100"
            List<Alert> list = new List<Alert>();
            try
            {
                string page = ("/api/v1/alert/vc6/list/:propertyId/:start/:limit/:days".Replace(":propertyId", propertyId).Replace(":start", start).Replace(":limit", limit).Replace(":days", days));

                list = connection.SendRequest(page).ToObject<List<Alert>>(list);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("SinClient7.Alert", ex.Message + ":" + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
            }
            return list;
        }

        /// <summary>
        /// Downloads one alert by property id and alert number; returns null on any exception.
        /// </summary>
        public static Alert GetAlert(SinConnection2 connection, string propertyId, string messageId)
        {
            Alert alert = null;
            try
            {
                string page = ("/api/v1/alert/vc6/downloadAlert/:propertyId/:alertNumber".Replace(":propertyId", propertyId).Replace(":alertNumber", messageId));

                alert = connection.SendRequest(page).ToObject<Alert>(alert);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("SinClient7.Alert", ex.Message + ":" + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                alert = null;
            }

            return alert;
        }

        /// <summary>
        /// Uses the admin route when isAdmin is true and the general route otherwise; returns null
        /// on any exception.
        /// </summary>
        public static Alert FindAlert(SinConnection2 connection, string alertId, bool isAdmin)
        {
            Alert alert = null;
            try
            {
                string page = null;
                if (isAdmin)
                {
                    page = ("/api/v1/alert/vc6/admin/findAlert/:alertNumber".Replace(":alertNumber", alertId));
                }
                else
                {
                    page = ("/api/v1/alert/findAlert/:alertNumber".Replace(":alertNumber", alertId));
                }
                alert = connection.SendRequest(page).ToObject<Alert>(alert);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("SinClient7.Alert", ex.Message + ":" + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                alert = null;
            }

            return alert;
        }

        /// <summary>
        /// Same shape as GetAlert against the confirmAlert route, returning the deserialized alert
        /// or null on exception.
        /// </summary>
        public static Alert ConfirmAlert(SinConnection2 connection, string propertyId, string messageId)
        {
            Alert alert = null;
            try
            {
                string page = ("/api/v1/alert/vc6/confirmAlert/:propertyId/:alertNumber".Replace(":propertyId", propertyId).Replace(":alertNumber", messageId));

                alert = connection.SendRequest(page).ToObject<Alert>(alert);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("SinClient7.Alert", ex.Message + ":" + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                alert = null;
            }

            return alert;
        }

        /// <summary>
        /// Every photo not marked for removal is switched to insert, the list is appended to
        /// this.photos and the whole alert is posted. On SUCCESS, compared case-insensitively, the
        /// server's id, alertNumber and alertNumberFull overwrite this instance's values. The raw
        /// result is returned either way.
        /// </summary>
        internal JsonResult Save(SinConnection2 connection, List<Photo> photos)
        {
            foreach (var photo in photos)
            {
                if (!ACTION_REMOVE.Equals(photo.action))
                {
                    photo.action = ACTION_INSERT;
                }
            }
            this.photos.AddRange(photos);
            JsonResult jsonResult = connection.SendPostRequest("/api/v1/alert/save", this);
            
            if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                Alert result = Json.ToObject<Alert>(jsonResult.result.ToString());
                this.id = result.id;
                this.alertNumber = result.alertNumber;
                this.alertNumberFull = result.alertNumberFull;
            }
            return jsonResult;
        }
        /// <summary>
        /// Posts to updateProperty and, on SUCCESS, copies back only the id.
        /// </summary>
        internal JsonResult SaveProperty(SinConnection2 connection)
        {
            JsonResult jsonResult = connection.SendPostRequest("/api/v1/alert/updateProperty", this);

            if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                Alert result = Json.ToObject<Alert>(jsonResult.result.ToString());
                this.id = result.id;
            }
            return jsonResult;
        }

        /// <summary>
        /// Builds a sample alert for the first property, gender and race and inserts it with two
        /// photo paths; all three lists must be non-empty, and the returned string stays empty.
        /// </summary>
        public static string Test(SinConnection2 sinConnection)
        {
            List<string> photoFileNames = new List<string>();
            string results = "";

            photoFileNames.Add(@"C:\Users\sampleuser\Documents\Alravik\Images\button logo print.png");
            photoFileNames.Add(@"C:\Users\sampleuser\Documents\Alravik\Images\button logo print.png");

            Alert alert = new Alert();
            alert.alertNumber = 0;
            alert.alertNumberFull = "0";
            alert.description = "Testing from API"+"\r\n\r\n"+"Testing";
            List<Property> properties = Property.GetMyProperties(sinConnection);
            List<Gender> genders = Gender.getGenderList(sinConnection);
            List<Race> races = Race.getRaceList(sinConnection);
            Suspect suspect = new Suspect();
            suspect.firstName = "TestFirst";
            suspect.middleName = "m";
            suspect.lastName = "TestLastName";
            suspect.gender_id = genders[0].id;
            suspect.gender = genders[0].name;
            suspect.race_id = races[0].id;
            suspect.race = races[0].name;

            alert.InsertAlert(sinConnection, properties[0], suspect, photoFileNames, false);

            return results;
        }

        /// <summary>
        /// Returns true only when the read route reports SUCCESS; this.id must already be set.
        /// </summary>
        public bool markAsRead(SinConnection2 connection)
        {
            string page = ("/api/v1/alert/read/:alertId".Replace(":alertId", this.id));

            JsonResult jsonResult = connection.SendRequest(page);
            
            if (!jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirror of markAsRead using the unread route.
        /// </summary>
        public bool markAsUnread(SinConnection2 connection)
        {
            string page = ("/api/v1/alert/unread/:alertId".Replace(":alertId", this.id));

            JsonResult jsonResult = connection.SendRequest(page);

            if (!jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For alertNumber 12 and index 3 this gives the pair Alert12 and 3.
        /// </summary>
        public static SimpleRef GetSimpleRef(int alertNumber, int index)
        {
            return new SimpleRef("Alert" + alertNumber, "" + index);
        }
    }
}
