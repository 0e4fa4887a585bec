/*
 * Maps alert records between the local SinAlerts table and the Sin7 client objects (Alert,
 * Suspect, Property, Tag, Photo). Most person and alert fields are forwarded to an inner
 * SinEntity. The DbObject base drives the save and fetch cycle through BeforeSave, AddFieldValues,
 * SaveChildren and SetPropertiesWithReader. MhtData text is stored zipped as a single MhtData.xml
 * entry in the MhtZip blob, and the plain MhtData column is still read as a fallback.
 * GetExportAlert and GetExportSuspect build remote objects from an alert and its SinChildren, and
 * ImportFromVC7 builds a local alert and children from a remote Alert. Static helpers build the
 * shared SELECT text for lists, filters and lookups by number.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using Renronia;
using Renronia.Data;
using Alravik.VisualCasino.SinClient7.BL;
using Alravik.VisualCasino.SinClient7;

using GalnoBex.Data;
using GalnoBex.IO;
using Ionic.Zip;
using System.IO;
using System.Security.Cryptography;
using GalnoBex.Utils;

namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Alert entity stored in SinAlerts and keyed by SinAlertGuid, both set in the constructor. It
	/// implements ISinEntity mostly by forwarding properties to the private sinEntity, and keeps
	/// its own type, summaries, MhtData buffer and remote ids.
	/// </summary>
	public class SinAlert : DbObject, ISinEntity
	{
        #region Management
        /// <summary>
        /// Switch shared by the whole process. When it is true, ObtainMhtData reports false for
        /// every instance, so MhtData is neither read from rows nor written on save, whatever each
        /// instance's own flag says.
        /// </summary>
        public static bool ForceNoMHTData { get; set; }
        #endregion

        #region Sin7 IDs
        /// <summary>
        /// Remote suspect id. GetExportSuspect copies it to the exported Suspect only when it is
        /// non-empty, and ImportFromVC7 fills it from the first suspect it resolves.
        /// </summary>
        public string Suspect7Id { get; set; }
        /// <summary>
        /// Remote alert id. GetExportAlert copies it to the exported Alert only when it is
        /// non-empty, and ImportFromVC7 fills it from the remote alert's id.
        /// </summary>
        public string Alert7Id { get; set; }
        #endregion

        #region Sin7 Photos
        /// <summary>
        /// Backing field for ImageCount, which is persisted as the ImageCount column.
        /// </summary>
        int imageCount = 0;

        /// <summary>
        /// Photos of the remote alert. ImportFromVC7 assigns the remote list directly, without the
        /// source copying that SetPhoto7List performs.
        /// </summary>
        List<Photo> photo7List = new List<Photo>();

        public List<Photo> GetPhoto7List()
        {
            return photo7List;
        }

        /// <summary>
        /// Replaces the photo list so that every photo belongs to the default factory's source. A
        /// photo with no source or the same source is kept as is, and any other photo is downloaded
        /// from its own source and uploaded again. With a null list or no default factory, the
        /// argument is stored unchanged, which can leave the list null.
        /// </summary>
        public void SetPhoto7List(List<Photo> photos)
        {
            var connectionFactory = SinConnectionFactory.defaultFactory;
            if (photos == null || connectionFactory==null)
            {
                photo7List = photos;
                return;
            }
            // Connection to the default source. Each photo's source is compared with its
            // SourceName.
            var connection = connectionFactory.GetConnection();

            // A fresh list is built, so the list object the caller passed in is not changed.
            photo7List = new List<Photo>();

            foreach (var photo in photos)
            {
                // Does it need to be copied to this source?
                if (string.IsNullOrEmpty(photo.source))
                {
                    photo7List.Add(photo);
                }
                else if (photo.source.Equals(connection.SourceName))
                {
                    photo7List.Add(photo);
                }
                else
                {
                    System.Drawing.Image img;
                    // The image is read through a connection to the photo's own source. It is then
                    // uploaded to the default source under a fixed file name.
                    img = photo.DownloadImage(connectionFactory.GetConnection(photo.source));

                    Photo copyOfPhoto = Photo.UploadPhoto(connection, "SetPhoto7List.png", img);
                    // Marks the copy as belonging to the default source, so a later call keeps it
                    // as is instead of copying it again.
                    copyOfPhoto.source = connection.SourceName;

                    photo7List.Add(copyOfPhoto);
                }
            }
        }


        #endregion

        #region Property Guid, Name
        /// <summary>
        /// Local property link written to the PropertyGuid column. The GetSinAlerts overload that
        /// filters by property treats Guid.Empty as a NULL column.
        /// </summary>
        Guid propertyGuid = Guid.Empty;
        public Guid PropertyGuid
        {
            get { return propertyGuid; }
            set { propertyGuid = value; }
        }

        /// <summary>
        /// Filled only from the joined Properties.PropertyName on read. AddFieldValues never writes
        /// it back.
        /// </summary>
        String propertyName = "";
        public String PropertyName
        {
            get { return propertyName; }
            set { propertyName = value; }
        }
        #endregion
        /// <summary>
        /// Holds the shared alert and person fields. Clear resets it, and most properties below
        /// forward to it.
        /// </summary>
        SinEntity sinEntity = new SinEntity();

        public int SinAlertNumber { get { return sinEntity.SinAlertNumber; } set { sinEntity.SinAlertNumber = value; } }
        public string SinStatusId { get { return sinEntity.SinStatusId; } set { sinEntity.SinStatusId = value; } }
        public string SinStatusName { get { return sinEntity.SinStatusName; } set { sinEntity.SinStatusName = value; } }
        public string SinOriginId { get { return sinEntity.SinOriginId; } set { sinEntity.SinOriginId = value; } }
        public string SinOriginName { get { return sinEntity.SinOriginName; } set { sinEntity.SinOriginName = value; } }
        public string SinDescription { get { return sinEntity.SinDescription; } set { sinEntity.SinDescription = value; } }
        public string SinPurge { get { return sinEntity.SinPurge; } set { sinEntity.SinPurge = value; } }
        public string SinAnonymous { get { return sinEntity.SinAnonymous; } set { sinEntity.SinAnonymous = value; } }

        /// <summary>
        /// Local-time view of the alert date. When UTCSinDate is set (not MinValue), the getter
        /// overwrites the stored local date with its ToLocalTime conversion, so the UTC value wins.
        /// For example, 14:00 UTC read in a zone at UTC-5 returns 09:00. The setter stores its
        /// value as given.
        /// </summary>
        public DateTime SinDate
        {
            get
            {
                if (UTCSinDate != DateTime.MinValue)
                {
                    sinEntity.SinDate = UTCSinDate.ToLocalTime();
                }
                return sinEntity.SinDate;
            }
            set { sinEntity.SinDate = value; }
        }

        /// <summary>
        /// UTC alert date. DateTime.MinValue means unknown, and GetExportAlert then falls back to
        /// SinDate.
        /// </summary>
        public DateTime UTCSinDate
        {
            get
            {
                return sinEntity.UTCSinDate;
            }
            set { sinEntity.UTCSinDate = value; }
        }

        #region Sin7

        /// <summary>
        /// Builds the remote Suspect from this alert's person fields and its children: the first
        /// primary name, the keywords as tags, and the non-empty aliases. A blank last name, race
        /// or gender becomes "Unknown", and the gender and race ids are fixed to "import".
        /// </summary>
        public Suspect GetExportSuspect(SinChildren sinChildren)
        {
            Suspect suspect = new Suspect();
            if (!string.IsNullOrEmpty(Suspect7Id))
            {
                suspect.id = Suspect7Id;
            }

            // With no primary name, the suspect gets empty first and middle names and the last
            // name "Unknown". Otherwise only the first primary name is used.
            if (sinChildren.PrimaryNames.Count <= 0)
            {
                suspect.firstName = "";
                suspect.middleName = "";
                suspect.lastName = "Unknown";
            }
            else
            {
                suspect.firstName = sinChildren.PrimaryNames[0].First;
                suspect.middleName = sinChildren.PrimaryNames[0].Middle;
                suspect.lastName = sinChildren.PrimaryNames[0].Last.Trim();
            }

            // Also covers a primary name whose last name is empty after trimming.
            if (string.IsNullOrEmpty(suspect.lastName)) suspect.lastName = "Unknown";

            suspect.eyes = this.EyeColor;
            suspect.dateOfBirth_date = this.DOB;
            suspect.description = this.SinDescription;
            // A null Gender becomes an empty string here and then "Unknown" below.
            suspect.gender = (Gender ?? "").Trim();
            suspect.gender_id = "import";
            suspect.hair = this.HairColor;
            suspect.height = this.Height;
            suspect.nationality = "";
            suspect.race = Race.Trim();
            suspect.race_id = "import";
            suspect.weight = this.Weight;

            if (string.IsNullOrEmpty(suspect.race)) suspect.race = "Unknown";
            if (string.IsNullOrEmpty(suspect.gender)) suspect.gender = "Unknown";

            // Each keyword value becomes a suspect tag. The keyword's deleted state is not checked
            // here, unlike in GetExportAlert.
            foreach (var keyword in sinChildren.Keywords)
            {
                suspect.AddTag(keyword.Value);
            }

            foreach (var sinAlias in sinChildren.Aliases)
            {
                if (!Alias.IsEmpty(sinAlias))
                {
                    // An alias that is also a DbObject marked deleted is exported with the action
                    // REMOVE, and every other alias with INSERT, so local deletions are carried in
                    // the export.
                    bool isDeleted = false;
                    if (sinAlias is DbObject && ((DbObject)(object)sinAlias).IsDeleted)
                    {
                        isDeleted = true;
                    }

                    var alias = new Alravik.VisualCasino.SinClient7.BL.Alias();
                    alias.firstName = sinAlias.First;
                    alias.lastName = sinAlias.Last;
                    alias.middleName = sinAlias.Middle;

                    if (isDeleted)
                    {
                        alias.action = "REMOVE";
                    }
                    else
                    {
                        alias.action = "INSERT";
                    }

                    // Only aliases that also carry a date value export a date of birth. Other
                    // aliases leave dateOfBirth_date at its default.
                    if ((sinAlias is IDateValue))
                    {
                        IDateValue dob = (IDateValue)(object)sinAlias;
                        alias.dateOfBirth_date = dob.Value;
                    }

                    suspect.aliases.Add(alias);
                }
            }
            return suspect;
        }

        /// <summary>
        /// Saves each image referenced in MhtData to a new temporary .jpg file and returns the
        /// paths in the same order. MhtHelper.GetImageRefList fills imageTitles. The files are not
        /// deleted here.
        /// </summary>
        public List<String> SavePhotosTemp(SinChildren sinChildren, out List<string> imageTitles)
        {
            List<string> photoList = new List<string>();
            foreach (var imgRef in MhtHelper.GetImageRefList(MhtData, out imageTitles))
            {
                string path = PathHelper.GetTempFileName(".jpg", false);
                imgRef.Save(path);
                photoList.Add(path);
            }
            return photoList;
        }

        /// <summary>
        /// Resolves a destination to a remote Property, using its DestinationId as the property
        /// code. If none exists and importProperty is true, a new property is imported with
        /// description "Import" and the first created property is returned. Otherwise it returns
        /// null.
        /// </summary>
        static SinClient7.BL.Property GetProperty(SinConnection2 connection, IDestination destination, bool importProperty)
        {
            SinClient7.BL.Property property = SinClient7.BL.Property.GetProperty(connection, destination.DestinationId);
            if (property != null) return property;
            if (!importProperty) return null;

            List<SinClient7.BL.Property> propertiesCreated;
            SinClient7.BL.Property prop = new SinClient7.BL.Property();
            prop.propertyCode = destination.DestinationId;
            prop.name = destination.DestinationName;
            // A blank name is replaced by the id. For example, id "123" with no name gives the
            // name "123".
            if (string.IsNullOrEmpty(prop.name)) prop.name = destination.DestinationId;
            prop.description = "Import";
            propertiesCreated = SinClient7.BL.Property.ImportPropery(connection, prop);

            // Returns the first created property. A null or empty result list gives null.
            if (propertiesCreated != null)
                foreach (var prop2 in propertiesCreated)
                {
                    return prop2;
                }
            return null;
        }

        /// <summary>
        /// A null or empty id returns null without a remote lookup.
        /// </summary>
        static SinClient7.BL.Property GetPropertyById(SinConnection2 connection, string propertyId)
        {
            if (string.IsNullOrEmpty(propertyId)) return null;
            return SinClient7.BL.Property.GetPropertyById(connection, propertyId);
        }

        /// <summary>
        /// Builds the remote Alert and returns its Suspect and resolved origin property through out
        /// parameters. Recipients are built in three passes: first the local destinations as INSERT
        /// or REMOVE, de-duplicated by property id; then a REMOVE for every cached property not
        /// among them; then the origin as INSERT if no destination matched it. Keywords become
        /// tags, imported or only looked up depending on importPropertiesAndTags.
        /// </summary>
        public Alert GetExportAlert(SinConnection2 connection, SinChildren sinChildren, out Suspect suspect, bool isPublished, bool isPublic, out SinClient7.BL.Property originProperty, bool importPropertiesAndTags)
        {
            var alert = new Alert();
            if (!string.IsNullOrEmpty(Alert7Id))
            {
                alert.id = Alert7Id;
            }
            suspect = GetExportSuspect(sinChildren);
            // The suspect is always sent as INSERT, whether or not it already carries a remote id.
            suspect.action = "INSERT";
            // The UTC date is preferred, and SinDate is used only when no UTC date is known.
            if (UTCSinDate != DateTime.MinValue)
            {
                alert.sinAlertDate_date = UTCSinDate;
            }
            else
            {
                alert.sinAlertDate_date = SinDate;
            }
            alert.isPublic = isPublic;
            alert.description = Comment;
            // When SinDescription has text, it is appended to the comment after two line breaks.
            if (!string.IsNullOrEmpty(SinDescription)) alert.description += "\r\n\r\n" + SinDescription;

            alert.alertNumberFull = SinAlertNumberForDisplay;
            alert.alertNumber = SinAlertNumber;
            alert.isPublished = isPublished;

            // The origin is wrapped in a temporary Destination so GetProperty can resolve it like
            // any recipient. With importPropertiesAndTags true, an unknown origin code is created
            // remotely.
            Destination dest = new Destination();
            dest.DestinationId = SinOriginId;
            dest.DestinationName = SinOriginName;
            //Setting origin property
            originProperty = GetProperty(connection, dest, importPropertiesAndTags);

            if (originProperty != null) alert.property_id = originProperty.id;

            // Cleared when a destination resolves to the origin property, so the origin is not
            // appended again after the loop.
            bool sendToOrigin = true;

            alert.recipients = new List<SinClient7.BL.Property>();

            // Ids of the properties already added. The REMOVE pass below checks the cache against
            // this same list.
            var destinations = new List<String>(); //To track repeated destinations

            foreach (var destination in sinChildren.Destinations)
            {
                SinClient7.BL.Property prop = GetProperty(connection, destination, importPropertiesAndTags);
                if (prop != null)
                {
                    // A destination that is a DbObject carries its local deleted flag as REMOVE.
                    // Plain destinations are always INSERT.
                    if (destination is DbObject)
                    {
                        DbObject dbDestination = ((DbObject)(object)destination);
                        if (dbDestination.IsDeleted)
                        {
                            prop.action = "REMOVE";
                        }
                        else
                        {
                            prop.action = "INSERT";
                        }
                    }
                    else
                    {
                        prop.action = "INSERT";
                    }
                    //Checking to prevent repeated entries
                    if (!destinations.Contains(prop.id))
                    {
                        // Only the first occurrence of a property id is added to the recipients.
                        // Later repeats are skipped, but they still take part in the origin check
                        // below.
                        destinations.Add(prop.id);
                        alert.recipients.Add(prop);
                    }
                    if (originProperty != null)
                    {
                        if (prop.id.Equals(originProperty.id))
                        {
                            sendToOrigin = false; //We have the origin property in the current destination, no need to send later
                        }
                    }
                }
            }

            //REMOVE properties that we had in Vc7 alert and are not now
            Dictionary<string, SinClient7.BL.Property> cachedProperties = SinClient7.BL.Property.GetCachedProperties(connection);
            // Locks the shared cache dictionary while it is enumerated. Every cached property
            // missing from destinations gets a new REMOVE entry that carries only its id. An
            // origin that is cached but is not a destination therefore gets a REMOVE here and then
            // an INSERT from the step below.
            lock (cachedProperties)
            foreach (SinClient7.BL.Property prop in cachedProperties.Values)
            {
                if (!destinations.Contains(prop.id))
                {
                    if (prop != null)
                    {
                        SinClient7.BL.Property removeProperty = new SinClient7.BL.Property();
                        removeProperty.id = prop.id;
                        removeProperty.action = "REMOVE";
                        alert.recipients.Add(removeProperty);
                    }
                }
            }

            // The origin is added last, after any REMOVE entries, and only when no destination
            // already covered it.
            if (sendToOrigin && originProperty != null)//We still need to send the origin property if it was not a destination of the alert
            {
                originProperty.action = "INSERT";
                alert.recipients.Add(originProperty);
            }

            //Now for the tags
            alert.tags = new List<SinClient7.BL.Tag>();
            // ImportTag is used when importing is allowed and GetTag otherwise. A keyword that
            // yields no tag is skipped.
            foreach (var keyword in sinChildren.Keywords)
            {
                SinClient7.BL.Tag tag;
                if (importPropertiesAndTags)
                {
                    tag = SinClient7.BL.Tag.ImportTag(connection, keyword.Value);
                }
                else
                {
                    tag = SinClient7.BL.Tag.GetTag(connection, keyword.Value);
                }
                if (tag != null)
                {
                    // Keywords follow the same rule as destinations: a deleted DbObject keyword
                    // sends REMOVE, and everything else sends INSERT.
                    if (keyword is DbObject)
                    {
                        DbObject dbKeyword = ((DbObject)(object)keyword);
                        if (dbKeyword.IsDeleted)
                        {
                            tag.action = "REMOVE";
                        }
                        else
                        {
                            tag.action = "INSERT";
                        }
                    }
                    else
                    {
                        tag.action = "INSERT";
                    }

                    alert.tags.Add(tag);
                }
            }

            return alert;
        }

        /// <summary>
        /// Imports without changing the alert type and with an empty property code.
        /// </summary>
        public static SinAlert ImportFromVC7(SinConnection2 sinConnection, List<SinClient7.BL.Property> allPropertyList, Alravik.VisualCasino.SinClient7.BL.Alert sin7Alert, out SinChildren sinChildren)
        {
            return ImportFromVC7(sinConnection, allPropertyList, sin7Alert, out sinChildren, false, "");
        }

        /// <summary>
        /// Builds a new, unsaved SinAlert and SinChildren from a remote Alert. It copies the
        /// number, ids, reply info, date, comment and origin, the first suspect that resolves with
        /// its tags and aliases, the photos, the recipients as destinations, optionally the type,
        /// and the active tags. The type is changed only when updateType is true.
        /// </summary>
        public static SinAlert ImportFromVC7(SinConnection2 sinConnection, List<SinClient7.BL.Property> allPropertyList, Alravik.VisualCasino.SinClient7.BL.Alert sin7Alert, out SinChildren sinChildren, bool updateType, string propertyCode)
        {
            SinAlert sinAlert = new SinAlert();
            sinChildren = new SinChildren();

            // A missing remote alert number becomes 0.
            if (sin7Alert.alertNumber == null)
            {
                sinAlert.SinAlertNumber = 0;
            }
            else
            {
                sinAlert.SinAlertNumber = (int)sin7Alert.alertNumber;
            }

            sinAlert.Alert7Id = sin7Alert.id;

            // GetReplyCountFromDisplay parses the full display number. The original number it
            // reports is kept only when the reply count is above zero, and otherwise
            // OriginalSinAlertNumber keeps its cleared value.
            int orNumber = -1;
            sinAlert.ReplyCount = SinEntity.GetReplyCountFromDisplay(sin7Alert.alertNumberFull, out orNumber);
            if (sinAlert.ReplyCount > 0)
            {
                sinAlert.OriginalSinAlertNumber = orNumber;
            }

            //Date
            if (sin7Alert.sinAlertDate > 0)
            {
                // When the long sinAlertDate is positive, its converted form is used. Otherwise
                // sinAlertDate_date is taken.
                sinAlert.UTCSinDate = sin7Alert.sinAlertDateFromLong_date;
            }
            else
            {
                sinAlert.UTCSinDate = sin7Alert.sinAlertDate_date;
            }

            // The description is HTML-decoded before it is stored, and the suspect description is
            // decoded the same way below.
            sinAlert.Comment = GalnoBex.Utils.HtmlHelper.HtmlDecode(sin7Alert.description);

            // The origin is resolved by the remote property id. A missing or unknown id gives the
            // origin "UNK" with the name "UNKNOWN".
            SinClient7.BL.Property origProperty = GetPropertyById(sinConnection, sin7Alert.property_id);

            if (origProperty != null)
            {
                sinAlert.SinOriginId = origProperty.propertyCode;
                sinAlert.SinOriginName = origProperty.name;
            }
            else
            {
                sinAlert.SinOriginId = "UNK";
                sinAlert.SinOriginName = "UNKNOWN";
            }

            //Get SIN Person Data
            if (sin7Alert.suspects != null)
            {

                // A Suspect object in the list is used directly, and any other entry is fetched by
                // id. Entries that do not resolve are skipped, and the break after the first
                // resolved suspect means only one is imported.
                foreach (var s in sin7Alert.suspects)
                {
                    Suspect sinClientPerson;
                    if(s is Suspect){
                        sinClientPerson = (Suspect) s;
                    }else{
                        sinClientPerson = Suspect.GetSuspect(sinConnection, s.id);
                    }
                    
                    if (sinClientPerson != null)
                    {
                        sinAlert.Suspect7Id = sinClientPerson.id;
                        // The suspect's names become the single primary name, and its person
                        // fields overwrite the alert's.
                        sinChildren.PrimaryNames.Add(new Name(sinClientPerson.firstName, sinClientPerson.middleName, sinClientPerson.lastName));
                        sinAlert.EyeColor = sinClientPerson.eyes;
                        sinAlert.DOB = sinClientPerson.dateOfBirth_date;
                        sinAlert.SinDescription = GalnoBex.Utils.HtmlHelper.HtmlDecode(sinClientPerson.description);
                        sinAlert.Gender = sinClientPerson.gender;
                        sinAlert.HairColor = sinClientPerson.hair;
                        sinAlert.Height = sinClientPerson.height;
                        sinAlert.Race = sinClientPerson.race;
                        sinAlert.Weight = sinClientPerson.weight;

                        if (sinClientPerson.tags != null)
                        {
                            foreach (var tag in sinClientPerson.tags)
                            {
                                SinKeyword sinKeyword = new SinKeyword();
                                sinKeyword.Value = tag;

                                sinChildren.Keywords.Add(sinKeyword);
                            }
                        }

                        if (sinClientPerson.aliases != null)
                        {
                            foreach (var a in sinClientPerson.aliases)
                            {
                                if (a.action != "REMOVE") //Files come in with REMOVE actions to remove the current aliases on a alert refresh
                                {
                                    Alias sinAlias = new Alias();
                                    sinAlias.First = a.firstName;
                                    sinAlias.Middle = a.middleName;
                                    sinAlias.Last = a.lastName;
                                    sinAlias.DOB = a.dateOfBirth_date;

                                    sinChildren.Aliases.Add(sinAlias);
                                }
                            }
                        }
                        break; //For now we pick only first one...
                    }
                }

                // The summary is built from whatever primary names were added, possibly none if no
                // suspect resolved. A null suspect list gets the fixed text instead.
                sinAlert.PrimaryNameSummary = sinChildren.GetPrimaryNameSummary(", ");
            }
            else
            {
                sinAlert.PrimaryNameSummary = "No Person Attached";
            }

            // The remote photo list is taken as is, without the source copying that SetPhoto7List
            // performs.
            sinAlert.photo7List = sin7Alert.photos;

            //Read-only in bulk
            if (sin7Alert.isPublic)
            {
                // A public alert is treated as addressed to every known property. Each entry of
                // allPropertyList becomes a destination, and the passed-in remote alert's
                // recipients are replaced with the same list, so the caller's object is changed.
                var destinations = new List<IDestination>();
                foreach (SinClient7.BL.Property prop in allPropertyList)
                {
                    var dest = new Destination();
                    dest.DestinationId = prop.propertyCode;
                    dest.DestinationName = prop.name;
                    destinations.Add(dest);
                }
                sinChildren.Destinations.AddRange(destinations);

                sin7Alert.recipients.Clear();
                sin7Alert.recipients.AddRange(allPropertyList);
            }
            else
            {
                // For a non-public alert, each recipient is resolved through the property cache,
                // and recipients not found there are dropped.
                foreach (SinClient7.BL.Property prop in sin7Alert.recipients)
                {
                    var destinationProperty = SinClient7.BL.Property.GetPropertyByIdCache(sinConnection, prop.id);
                    if (destinationProperty != null)
                    {
                        var dest = new Destination();
                        dest.DestinationId = destinationProperty.propertyCode;
                        dest.DestinationName = destinationProperty.name;
                        sinChildren.Destinations.Add(dest);
                    }
                }
            }

            // Only when requested: published and read gives Read, published and unread gives New,
            // and unpublished gives Draft. Without updateType, Type keeps the Draft value set by
            // Clear.
            if (updateType)
            {
                if (sin7Alert.isPublished)
                {
                    if (sin7Alert.isRead)
                    {
                        sinAlert.Type = SinAlertType.Read;
                    }
                    else
                    {
                        sinAlert.Type = SinAlertType.New;
                    }
                }
                else
                {
                    sinAlert.Type = SinAlertType.Draft;
                }
            }

            // Only active tags are imported. A tag with a null name is passed to FixTag first, and
            // its name is read after that call.
            foreach (var sinClientTag in sin7Alert.tags)
            {
                if (sinClientTag.isActive)
                {
                    Alravik.VisualCasino.BL.Keyword sinKeyword = new Alravik.VisualCasino.BL.Keyword();
                    if (sinClientTag.name == null)
                    {
                        Alravik.VisualCasino.SinClient7.BL.Tag.FixTag(sinConnection, sinClientTag); //api seems to have a bug in some version, hack to fix
                    }
                    sinKeyword.Value = sinClientTag.name;

                    sinChildren.Keywords.Add(sinKeyword);
                }
            }

            // The keyword summary joins every keyword collected above, both suspect tags and alert
            // tags, separated by ", ".
            sinAlert.KeywordSummary = sinChildren.GetKeywordSummary(", ");

            return sinAlert;
        }

        #endregion

        #region Properties
        /// <summary>
        /// The display and sort forms of the number are derived inside SinEntity. GetExportAlert
        /// sends SinAlertNumberForDisplay as alertNumberFull.
        /// </summary>
        public string SinAlertNumberForDisplayBoth
        {
            get { return sinEntity.SinAlertNumberForDisplayBoth; }
        }

        public string SinAlertNumberForDisplay
        {
            get { return sinEntity.SinAlertNumberForDisplay; }
        }

        public int SinAlertNumberForSort
        {
            get { return sinEntity.SinAlertNumberForSort; }
        }

        public PersonType PersonType
        {
            get { return sinEntity.PersonType; }
            set { sinEntity.PersonType = value; }
        }

        public bool IsCid
        {
            get { return sinEntity.IsCid; }
            set { sinEntity.IsCid = value; }
        }

        /// <summary>
        /// Read from the RefreshedOn column. UpdateRefreshedOn sets both the column and this field,
        /// but AddFieldValues does not write it.
        /// </summary>
        DateTime refreshedOn = DateTime.MinValue;
        public DateTime RefreshedOn
        {
            get
            {
                return refreshedOn;
            }
            set
            {
                refreshedOn = value;
            }
        }

        public string Race
        {
            get { return sinEntity.Race; }
            set { sinEntity.Race = value; }
        }

        public string Gender
        {
            get { return sinEntity.Gender; }
            set { sinEntity.Gender = value; }
        }

        public string Height
        {
            get { return sinEntity.Height; }
            set { sinEntity.Height = value; }
        }

        /// <summary>
        /// Treats Height as total inches and splits it into feet and inches. For example, "70"
        /// gives 5' 10''. A value that is not an integer gives an empty string.
        /// </summary>
        public string HeightFormatted
        {
            get
            {
                int v;
                if (int.TryParse(sinEntity.Height, out v))
                    return (v / 12).ToString() + "' " + (v % 12).ToString() + "''";
                return "";
            }
        }

        public string Weight
        {
            get { return sinEntity.Weight; }
            set { sinEntity.Weight = value; }
        }

        public string HairColor
        {
            get { return sinEntity.HairColor; }
            set { sinEntity.HairColor = value; }
        }

        public string EyeColor
        {
            get { return sinEntity.EyeColor; }
            set { sinEntity.EyeColor = value; }
        }

        public string Identification
        {
            get { return sinEntity.Identification; }
            set { sinEntity.Identification = value; }
        }

        public string Vehicle
        {
            get { return sinEntity.Vehicle; }
            set { sinEntity.Vehicle = value; }
        }

        public string History
        {
            get { return sinEntity.History; }
            set { sinEntity.History = value; }
        }

        public string PersonCreatedByCustomerCode
        {
            get { return sinEntity.PersonCreatedByCustomerCode; }
            set { sinEntity.PersonCreatedByCustomerCode = value; }
        }

        public string PersonCreatedByCustomerId
        {
            get { return sinEntity.PersonCreatedByCustomerId; }
            set { sinEntity.PersonCreatedByCustomerId = value; }
        }

        public string PersonId
        {
            get { return sinEntity.PersonId; }
            set { sinEntity.PersonId = value; }
        }

        public string Category
        {
            get { return sinEntity.Category; }
            set { sinEntity.Category = value; }
        }

        /// <summary>
        /// Saved to CommentLarge. The old Comment column is written empty and is read only as a
        /// fallback.
        /// </summary>
        public string Comment
        {
            get { return sinEntity.Comment; }
            set { sinEntity.Comment = value; }
        }

        public DateTime LastUpdate
        {
            get { return sinEntity.LastUpdate; }
            set { sinEntity.LastUpdate = value; }
        }

        public string OccurrenceType
        {
            get { return sinEntity.OccurrenceType; }
            set { sinEntity.OccurrenceType = value; }
        }

        public string OccurrenceNotes
        {
            get { return sinEntity.OccurrenceNotes; }
            set { sinEntity.OccurrenceNotes = value; }
        }

        public DateTime OccurrenceDate
        {
            get { return sinEntity.OccurrenceDate; }
            set { sinEntity.OccurrenceDate = value; }
        }

        /// <summary>
        /// int.MinValue marks "no value", and AddFieldValues writes it as NULL.
        /// </summary>
        public int ReplyCount
        {
            get { return sinEntity.ReplyCount; }
            set { sinEntity.ReplyCount = value; }
        }

        /// <summary>
        /// Uses the same int.MinValue marker as ReplyCount. ImportFromVC7 sets it only for replies.
        /// </summary>
        public int OriginalSinAlertNumber
        {
            get { return sinEntity.OriginalSinAlertNumber; }
            set { sinEntity.OriginalSinAlertNumber = value; }
        }

        /// <summary>
        /// Starts as Draft and is reset to Draft by Clear. BeforeSave numbers only Draft and
        /// Sending alerts, and UpdateType compares against this field.
        /// </summary>
        SinAlertType type = SinAlertType.Draft;
        public SinAlertType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        /// <summary>
        /// Keyword text joined with ", " by ImportFromVC7, written with a size of 100.
        /// </summary>
        string keywordSummary = "";
        public string KeywordSummary
        {
            get
            {
                return keywordSummary;
            }
            set
            {
                keywordSummary = value;
            }
        }

        /// <summary>
        /// Primary names joined with ", " by ImportFromVC7, or "No Person Attached", written with a
        /// size of 250.
        /// </summary>
        string primaryNameSummary = "";
        public string PrimaryNameSummary
        {
            get
            {
                return primaryNameSummary;
            }
            set
            {
                primaryNameSummary = value;
            }
        }

        /// <summary>
        /// MinValue when unknown. FixWithMHTData overwrites it with the value parsed from MhtData
        /// when the two differ.
        /// </summary>
        public DateTime DOB
        {
            get;
            set;
        }

        /// <summary>
        /// Document text held in memory. SaveChildren saves it zipped, and SetMHTDataWithReader
        /// loads it, only while ObtainMhtData is true.
        /// </summary>
        StringBuilder mhtData = new StringBuilder("");
        public StringBuilder MhtData
        {
            get
            {
                return mhtData;
            }
            set
            {
                mhtData = value;
            }
        }


        public int ImageCount
        {
            get
            {
                return imageCount;
            }
            set
            {
                imageCount = value;
            }
        }
        /// <summary>
        /// Length read from the MhtDataLength column, for rows fetched without their MhtData.
        /// </summary>
        int mhtDataLength = 0;
        /// <summary>
        /// When the data is loaded, the live buffer length is reported. Otherwise the stored column
        /// value is reported, so lists fetched without MhtData can still show a size.
        /// </summary>
        public int MhtDataLength
        {
            get
            {
                if (ObtainMhtData)
                {
                    return mhtData.Length;
                }
                else
                {
                    return mhtDataLength;
                }
            }
        }

        /// <summary>
        /// Per-instance flag, combined with ForceNoMHTData. GetSinAlerts sets it from selectMht
        /// before reading, so SetPropertiesWithReader does not ask for blob columns the query left
        /// out.
        /// </summary>
        bool obtainMhtData = true;
        public bool ObtainMhtData
        {
            get
            {
                return obtainMhtData && !ForceNoMHTData;
            }
            set
            {
                obtainMhtData = value;
            }
        }

        /// <summary>
        /// Set by SetPropertiesWithReader when the MhtZip blob raised BadReadException. MhtData
        /// then holds the error text instead of the document.
        /// </summary>
        public bool isExceptionObtain = false;

        #endregion

        #region Ctors,Cloners
        /// <summary>
        /// New instances start cleared, marked modified and not in the database, and bound to the
        /// SinAlerts table with SinAlertGuid as the key field.
        /// </summary>
        public SinAlert()
        {
            Clear();
            IsModified = true;
            InDatabase = false;
            tableName = "SinAlerts";
            recordIDFieldName = "SinAlertGuid";
        }
        /// <summary>
        /// Resets the base state, the shared entity, the type (back to Draft) and the MhtData
        /// buffer. The constructor calls this before setting its flags.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            sinEntity.Clear();
            type = SinAlertType.Draft;
            mhtData = new StringBuilder("");
        }
        #endregion

        #region UpdateType

        /// <summary>
        /// Writes a new Type straight to the row in the given transaction, then to the object,
        /// without saving any other field. It does nothing when either the new or the current type
        /// is read-only per SinAlertEnum, or when the type is unchanged.
        /// </summary>
        public void UpdateType(DbConnection connection, DbTransaction trans, SinAlertType newType)
        {
            if (SinAlertEnum.IsReadOnlyType(newType)) return;

            if (SinAlertEnum.IsReadOnlyType(type)) return;

            if (type == newType) return;

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText =
@"UPDATE SinAlerts
SET Type = @Type
WHERE SinAlerts.SinAlertGuid = @SinAlertGuid";

                ConnectionUtils.AddParameter(cmd, "Type", newType.ToString());
                ConnectionUtils.AddParameter(cmd, "SinAlertGuid", RecordID);
                cmd.ExecuteNonQuery();
            }

            // The field changes only after the UPDATE has run, so a command that throws leaves the
            // in-memory type as it was.
            Type = newType;
        }

        /// <summary>
        /// Only New moves to Read, and other types are left alone. UpdateType's read-only checks
        /// still apply.
        /// </summary>
        public void MarkAsRead(DbConnection connection, DbTransaction trans)
        {
            if (Type == SinAlertType.New)
            {
                UpdateType(connection, trans, SinAlertType.Read);
            }
        }

        /// <summary>
        /// Stamps the row with the database server's clock, while the object takes the local clock,
        /// so the two values can differ slightly.
        /// </summary>
        public void UpdateRefreshedOn(DbConnection connection, DbTransaction trans)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText =
@"UPDATE SinAlerts
SET RefreshedOn = GetDate()
WHERE SinAlerts.SinAlertGuid = " + Renronia.Data.SQLUtils.ToQuotedString(RecordID);

                cmd.ExecuteNonQuery();
            }

            refreshedOn = DateTime.Now;
        }
        #endregion

        #region Renronia.Data.DbObject Members

        /// <summary>
        /// Runs the transactional overload with no transaction.
        /// </summary>
        protected override void BeforeSave(DbConnection connection)
        {
            BeforeSave(connection, null);
        }
        
        /// <summary>
        /// Gives a new Draft or Sending alert a provisional number one below the current table
        /// minimum, clamped so it is always negative. For example, a minimum of -4 gives -5, and a
        /// minimum of 17 is clamped to 0 and gives -1. Rows already in the database and other types
        /// keep their number.
        /// </summary>
        protected override void BeforeSave(DbConnection con, DbTransaction tx)
        {
            if (type == SinAlertType.Draft || type== SinAlertType.Sending)
            {
                if (!InDatabase)
                {
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "SELECT MIN(SinAlertNumber) SinAlertNumber FROM SinAlerts";
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                SinAlertNumber = SQLUtils.ReadInt(reader, "SinAlertNumber");
                                // A positive minimum means no negative numbers exist yet, so
                                // counting starts again from -1.
                                if (SinAlertNumber > 0) SinAlertNumber = 0;
                                SinAlertNumber = SinAlertNumber - 1;
                                return;
                            }
                            SinAlertNumber = -1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When MhtData is in use, zips it as a single UTF-8 MhtData.xml entry through a temporary
        /// file and writes it to this row's MhtZip blob. The blob is updated by SinAlertGuid, so
        /// the row must already exist when this runs.
        /// </summary>
        protected override void SaveChildren(DbConnection connection, DbTransaction trans, bool commit)
        {
            if (ObtainMhtData)
            {
                using (ZipFile zf = new ZipFile())
                {
                    zf.AddEntry("MhtData.xml", MhtData.ToString(), Encoding.UTF8);

                    using (FileStreamTemp fileStream = new FileStreamTemp(PathHelper.GetTempFileName()))
                    {
                        zf.Save(fileStream);
                        // Rewinds the stream so SaveBlob reads the zip from its start.
                        fileStream.Position = 0;
                        SqlUtils.SaveBlob(connection, trans, "SinAlerts", "MhtZip",
                            "WHERE SinAlertGuid = " + SQLUtils.ToQuotedString(RecordID), fileStream);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the raw MhtData bytes: from the MhtZip blob if present, otherwise from the plain
        /// MhtData column, otherwise it throws. A zip with exactly one entry is extracted to the
        /// temp folder, read back and deleted. A zip with any other number of entries yields an
        /// empty array.
        /// </summary>
        public byte[] GetMhtBytes(DbConnection connection, DbTransaction trans)
        {
            bool isZip = true;
            FileStreamTemp stream = SqlUtils.LoadBlob(connection, trans, "SinAlerts", "MhtZip",
                "WHERE SinAlertGuid = " + SQLUtils.ToQuotedString(RecordID));
            if (stream == null)
            {
                isZip = false;
                stream = SqlUtils.LoadBlob(connection, trans, "SinAlerts", "MhtData",
                                "WHERE SinAlertGuid = " + SQLUtils.ToQuotedString(RecordID));
                if (stream == null)
                {
                    throw new Exception("No MHTZIP Or MHTDATA!");
                }
            }
            try
            {
                stream.Position = 0;
                if (isZip)
                {
                    using (ZipFile zf = ZipFile.Read(stream))
                    {
                        var entryNames = zf.EntryFileNames;

                        var names = new string[entryNames.Count];
                        entryNames.CopyTo(names, 0);
                        var path = System.IO.Path.GetTempPath();

                        // A leftover file with the first entry's name is removed first, so
                        // extraction does not collide with it.
                        if (System.IO.File.Exists(path + names[0]))
                        {
                            System.IO.File.Delete(path + names[0]);
                        }
                        zf.ExtractAll(path);
                        try{
                            if (entryNames.Count == 1)
                            {
                                using (var tempStream = new FileStream(path + names[0], FileMode.Open, FileAccess.Read))
                                {
                                    tempStream.Position = 0;
                                    return GalnoBex.IO.StreamHelper.ReadFully(tempStream);
                                }
                            }
                            else
                            {
                                return new byte[] { };
                            }
                        }finally{
                            // Every extracted entry is deleted, whether the read succeeded or not.
                            for(int i = 0; i < entryNames.Count; i++)
                                System.IO.File.Delete(path + names[i]);
                        }
                    }
                }
                else
                {
                    return GalnoBex.IO.StreamHelper.ReadFully(stream);
                }
            }
            finally
            {
                // The blob stream is disposed on every path, including an exception from reading
                // the zip.
                stream.Dispose();
            }
        }

        /// <summary>
        /// Maps the fields to columns for an insert or update, with the string sizes given. As a
        /// side effect, an Empty type is changed to Read on the object before it is written.
        /// MhtData and MhtDataLength are written only while MhtData is in use, so rows saved from
        /// lists fetched without it keep their stored length.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("PropertyGuid", propertyGuid);
            values.AddFieldValue("SinAlertNumber", SinAlertNumber);
            values.AddFieldValue("SinStatusId", SinStatusId, 50);
            values.AddFieldValue("SinStatusName", SinStatusName, 50);
            values.AddFieldValue("SinOriginId", SinOriginId, 50);
            values.AddFieldValue("SinOriginName", SinOriginName, 250);
            values.AddFieldValue("SinDescription", SinDescription, 250);
            values.AddFieldValue("SinPurge", SinPurge, 50);
            values.AddFieldValue("SinDate", SinDate);
            values.AddFieldValue("UTCSinDate", UTCSinDate);
            values.AddFieldValue("PersonType", PersonType.ToString(), 50);
            values.AddFieldValue("IsCid", IsCid);
            values.AddFieldValue("Race", Race, 50);
            values.AddFieldValue("Gender", Gender, 50);
            values.AddFieldValue("Height", Height, 50);
            values.AddFieldValue("Weight", Weight, 50);
            values.AddFieldValue("HairColor", HairColor, 50);
            values.AddFieldValue("EyeColor", EyeColor, 50);
            values.AddFieldValue("Identification", Identification, 50);
            values.AddFieldValue("Vehicle", Vehicle, 50);
            values.AddFieldValue("History", History, 50);
            values.AddFieldValue("PersonCreatedByCustomerCode", PersonCreatedByCustomerCode, 50);
            values.AddFieldValue("PersonCreatedByCustomerId", PersonCreatedByCustomerId, 50);
            values.AddFieldValue("PersonId", PersonId, 50);
            values.AddFieldValue("Category", Category, 50);
            values.AddFieldValue("Comment", "", 8000);//Deprecated
            // SetPropertiesWithReader prefers this column whenever it holds text.
            values.AddFieldValue("CommentLarge", Comment, 8000);
            values.AddFieldValue("LastUpdate", LastUpdate);
            values.AddFieldValue("OccurrenceType", OccurrenceType, 50);
            values.AddFieldValue("OccurrenceNotes", OccurrenceNotes, 1000);
            values.AddFieldValue("OccurrenceDate", OccurrenceDate);
            // int.MinValue stands for "no value" and is stored as NULL. Any other number,
            // including 0, is stored as is.
            values.AddFieldValue("ReplyCount", ReplyCount > int.MinValue ? ReplyCount : (int?)null);
            values.AddFieldValue("OriginalSinAlertNumber", OriginalSinAlertNumber > int.MinValue ? OriginalSinAlertNumber : (int?)null);
            if (Type == SinAlertType.Empty)
            {
                Type = SinAlertType.Read;
            }
            values.AddFieldValue("Type", Type.ToString(), 50);
            values.AddFieldValue("KeywordSummary", KeywordSummary, 100);
            values.AddFieldValue("PrimaryNameSummary", PrimaryNameSummary, 250);
            values.AddFieldValue("DOB", DOB);
            values.AddFieldValue("ImageCount", ImageCount);
            if (ObtainMhtData)
            {
                // The plain MhtData column is cleared because SaveChildren writes the document to
                // MhtZip in the same save.
                values.AddNull("MhtData");
                values.AddFieldValue("MhtDataLength", MhtDataLength);
            }
        }
        /// <summary>
        /// Returns the SELECT shared by every list and fetch method. It joins Properties for
        /// PropertyName and SIN for a fallback origin name when SinOriginName is empty or NULL.
        /// Callers append their own WHERE and ORDER BY text.
        /// </summary>
        public static string GetPropertiesSelectFrom(bool selectMht)
        {
            //Pay attention to any changes in SetPropertiesWithReader
            String query =
@"SELECT 
SinAlerts.SinAlertGuid, SinAlerts.PropertyGuid, SinAlerts.SinAlertNumber, 
SinAlerts.SinStatusId, SinAlerts.SinStatusName, SinAlerts.SinOriginId,
ISNULL(NULLIF(SinAlerts.SinOriginName, ''), SIN.Casino) AS SinOriginName, 
SinAlerts.SinOriginDescription, SinAlerts.SinDate, SinAlerts.UTCSinDate, SinAlerts.SinDescription, SinAlerts.SinPurge,
SinAlerts.Type, SinAlerts.IsNew, SinAlerts.MhtData, SinAlerts.Race, SinAlerts.Gender, SinAlerts.Height, 
SinAlerts.Weight, SinAlerts.HairColor, SinAlerts.EyeColor, SinAlerts.Identification, 
SinAlerts.Vehicle, SinAlerts.History, SinAlerts.PersonCreatedByCustomerCode, SinAlerts.PersonCreatedByCustomerId, 
SinAlerts.PersonId, SinAlerts.Category, SinAlerts.Comment, SinAlerts.CommentLarge, 
SinAlerts.LastUpdate, SinAlerts.OccurrenceType, SinAlerts.OccurrenceNotes, 
SinAlerts.OccurrenceDate, SinAlerts.KeywordSummary, SinAlerts.PrimaryNameSummary, SinAlerts.DOB,
SinAlerts.ImageCount, SinAlerts.MhtDataLength, SinAlerts.PersonType, SinAlerts.IsCid, 
SinAlerts.CreationDate, SinAlerts.RefreshedOn, SinAlerts.ReplyCount, SinAlerts.OriginalSinAlertNumber,
SinAlerts.MhtZip, Properties.PropertyName
FROM SinAlerts
LEFT JOIN Properties
ON Properties.PropertyGUID = SinAlerts.PropertyGUID
LEFT JOIN SIN
ON CAST(SIN.Code AS varchar(50)) = SinAlerts.SinOriginID
";
            // Without MHT, both blob columns are removed by plain text replacement. The exact text
            // "SinAlerts.MhtData," and "SinAlerts.MhtZip," must therefore stay in the query, each
            // with its trailing comma, and readers of such rows must have ObtainMhtData false.
            if (!selectMht)
            {
                query = query.Replace("SinAlerts.MhtData,", "");
                query = query.Replace("SinAlerts.MhtZip,", "");
            }

            return query;
        }

        /// <summary>
        /// Moves rows that still hold plain MhtData into MhtZip and sets their MhtData to NULL, all
        /// in the given transaction. All matching rows are loaded into a DataTable first, so the
        /// reader is closed before the updates run on the same connection.
        /// </summary>
        public static void FixMhtSinsToZip(DbConnection connection, DbTransaction trans)
        {
            DataTable dataTable = new DataTable();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT MhtData, SinAlertGuid FROM SinAlerts WHERE MhtData IS NOT NULL";
                cmd.Transaction = trans;

                using (var reader = cmd.ExecuteReader())
                {
                    dataTable.Load(reader);
                }
            }
            foreach (DataRow row in dataTable.Rows)
            {
                // The WHERE clause excludes NULL, so this cast never meets DBNull.
                string mhtData = (string)row["MhtData"];

                using (ZipFile zf = new ZipFile())
                {
                    zf.AddEntry("MhtData.xml", mhtData, Encoding.UTF8);

                    using (FileStreamTemp fileStream = new FileStreamTemp(PathHelper.GetTempFileName()))
                    {
                        zf.Save(fileStream);
                        fileStream.Position = 0;
                        SQLUtils.SaveBlob(connection, trans, "SinAlerts", "MhtZip",
                            "WHERE SinAlertGuid = " + SQLUtils.ToQuotedString((Guid)row["SinAlertGuid"]), fileStream);

                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.CommandText = "UPDATE SinAlerts SET MhtData = NULL WHERE SinAlertGuid = " + SQLUtils.ToQuotedString((Guid)row["SinAlertGuid"]);
                            cmd.Transaction = trans;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Load Mht Data if nessesary and fix all mht things not set with reader (avoided )
        /// </summary>
        /// <param name="sinAlert"></param>
        /// <param name="connection"></param>
        /// <param name="trans"></param>
        /// <param name="successful"></param>
        public static void FixWithMHTData(SinAlert sinAlert, SinChildren sinChildren, DbConnection connection, DbTransaction trans, out bool successful)
        {
            // An alert read without MhtData has it loaded from its row now. A missing row, or a
            // zip that raises BadReadException, ends with successful false.
            if (!sinAlert.ObtainMhtData)
            {
                var sql = "SELECT MhtData, MhtZip FROM SinAlerts WHERE SinAlertGUID = @SinAlertGuid";
                var parameters = new Dictionary<string, object>();
                parameters.Add("SinAlertGuid",sinAlert.RecordID);
                using (var reader = ConnectionUtils.ExecuteDataReader(connection, trans, sql, parameters))
                {
                    if (reader.Read())
                    {
                        bool isException;
                        sinAlert.SetMHTDataWithReader(reader, out isException);
                        if (isException)
                        {
                            successful = false;
                            return;
                        }
                    }
                    else
                    {
                        successful = false;
                        return;
                    }
                }
            }
            SinAlert sinAlertMHT = new SinAlert();
            SinChildren sinChildrenMHT = new SinChildren();
            bool forceUpdateSinAlert = false;
            bool forceUpdateSinChildren = false;


            // Parses into throwaway objects, so the alert is changed only where a difference is
            // found below.
            SinEntity.SetPropertiesFromMht(sinAlertMHT, sinChildrenMHT, null, sinAlert.MhtData, out successful);
            if (!successful) return;
            if (sinAlertMHT.DOB != sinAlert.DOB)
            {
                sinAlert.DOB = sinAlertMHT.DOB;
                forceUpdateSinAlert = true;
            }

            // Tolerance of ten minutes: 09:00 against 09:07 keeps the stored date, while 09:00
            // against 09:11 takes the MhtData value.
            if (Math.Abs(sinAlertMHT.UTCSinDate.Subtract(sinAlert.UTCSinDate).TotalMinutes) > 10)
            {
                sinAlert.UTCSinDate = sinAlertMHT.UTCSinDate;
                forceUpdateSinAlert = true;
            }

            // Aliases match on exact first, middle and last name. A matched MhtData alias is
            // removed from its list, so it cannot match a second database alias.
            foreach (SinAlias sinAliasDB in sinChildren.Aliases)
            {
                IName sinAliasMHTs = null;
                IDateValue sinAliasMHT = null;
                foreach (IName sinAliasMHTT in sinChildrenMHT.Aliases)
                {
                    if (sinAliasMHTT.First == sinAliasDB.First && sinAliasMHTT.Last == sinAliasDB.Last && sinAliasMHTT.Middle == sinAliasDB.Middle)
                    {
                        sinAliasMHTs = sinAliasMHTT;
                        sinAliasMHT = (IDateValue)(object)sinAliasMHTT;
                        break;
                    }
                }
                if (sinAliasMHTs != null) //Remove from array (not needed for updating)
                {
                    sinChildrenMHT.Aliases.Remove(sinAliasMHTs);
                    // A MinValue date in MhtData means "none", so it never clears a stored birth
                    // date.
                    if (sinAliasMHT.Value > DateTime.MinValue)
                    {
                        if (sinAliasMHT.Value != sinAliasDB.DOB)
                        {
                            sinAliasDB.DOB = sinAliasMHT.Value;
                            sinAliasDB.SetModifiedFlag();
                            forceUpdateSinChildren = true;
                        }
                    }
                }
            }
            // The alert and its aliases are saved separately, and each only when something in it
            // changed.
            if (forceUpdateSinAlert)
            {
                sinAlert.SetModifiedFlag();
                sinAlert.Save(connection, trans, true);
            }
            if (forceUpdateSinChildren)
            {
                sinChildren.SaveAliases(connection, trans, sinAlert.RecordID);
            }
        }

        /// <summary>
        /// Loads MhtData from a row. The plain MhtData column is used when it is not NULL or when
        /// MhtZip is NULL, and otherwise the MhtData.xml entry of the zip is read as UTF-8. A
        /// BadReadException sets isException and stores the error message and stack trace as the
        /// text, while other exceptions propagate.
        /// </summary>
        private void SetMHTDataWithReader(DbDataReader reader, out bool isException)
        {
            isException = false;
            // Examples: MhtData and MhtZip both set reads MhtData, both NULL also takes this
            // branch, and only MhtZip set reads the zip.
            if (!reader.IsDBNull(reader.GetOrdinal("MhtData")) || reader.IsDBNull(reader.GetOrdinal("MhtZip")))
            {
                MhtData = new StringBuilder(SQLUtils.ReadString(reader, "MhtData"));
            }
            else
            {
                using (var stream = SQLUtils.ReadBlob(reader, "MhtZip"))
                {
                    stream.Position = 0;
                    try
                    {
                        using (ZipFile zf = ZipFile.Read(stream))
                        {
                            using (MemoryStream zfStream = new MemoryStream())
                            {
                                zf["MhtData.xml"].Extract(zfStream);
                                zfStream.Position = 0;

                                using (var reader2 = new StreamReader(zfStream, Encoding.UTF8))
                                {
                                    MhtData = new StringBuilder(reader2.ReadToEnd());
                                }
                            }
                        }
                    }
                    catch (BadReadException ex)
                    {
                        isException = true;
                        MhtData = new StringBuilder(ex.Message + ": " + ex.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        /// Fills every field from a row shaped by GetPropertiesSelectFrom. MhtData is read only
        /// when ObtainMhtData is true, so the query must include the blob columns in that case.
        /// Type must hold a SinAlertType name, or Enum.Parse throws.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            PropertyGuid = SQLUtils.ReadGuid(reader, "PropertyGuid");
            PropertyName = SQLUtils.ReadString(reader, "PropertyName");
            SinAlertNumber = SQLUtils.ReadInt(reader, "SinAlertNumber");
            SinStatusId = SQLUtils.ReadString(reader, "SinStatusId");
            SinStatusName = SQLUtils.ReadString(reader, "SinStatusName");
            SinOriginId = SQLUtils.ReadString(reader, "SinOriginId");
            SinOriginName = SQLUtils.ReadString(reader, "SinOriginName");
            SinDescription = SQLUtils.ReadString(reader, "SinDescription");
            SinPurge = SQLUtils.ReadString(reader, "SinPurge");
            SinDate = SQLUtils.ReadDateTime(reader, "SinDate");
            UTCSinDate = SQLUtils.ReadDateTime(reader, "UTCSinDate");
            string strPersonType = SQLUtils.ReadString(reader, "PersonType");
            // A blank PersonType defaults to Patron.
            if (strPersonType == "")
            {
                PersonType = Alravik.VisualCasino.BL.PersonType.Patron;
            }
            else
            {
                PersonType = PersonEnums.GetPersonType(strPersonType);
            }
            IsCid = SQLUtils.ReadLogicalInt(reader, "IsCid");
            RefreshedOn = SQLUtils.ReadDateTime(reader, "RefreshedOn");
            Race = SQLUtils.ReadString(reader, "Race");
            Gender = SQLUtils.ReadString(reader, "Gender");
            Height = SQLUtils.ReadString(reader, "Height");
            Weight = SQLUtils.ReadString(reader, "Weight");
            HairColor = SQLUtils.ReadString(reader, "HairColor");
            EyeColor = SQLUtils.ReadString(reader, "EyeColor");
            Identification = SQLUtils.ReadString(reader, "Identification");
            Vehicle = SQLUtils.ReadString(reader, "Vehicle");
            History = SQLUtils.ReadString(reader, "History");
            PersonCreatedByCustomerCode = SQLUtils.ReadString(reader, "PersonCreatedByCustomerCode");
            PersonCreatedByCustomerId = SQLUtils.ReadString(reader, "PersonCreatedByCustomerId");
            PersonId = SQLUtils.ReadString(reader, "PersonId");
            Category = SQLUtils.ReadString(reader, "Category");
            // The old Comment column is read first and is replaced by CommentLarge whenever that
            // holds any text.
            Comment = SQLUtils.ReadString(reader, "Comment");
            string largeComment = SQLUtils.ReadString(reader, "CommentLarge");
            if (largeComment.Length > 0)
                Comment = largeComment;
            LastUpdate = SQLUtils.ReadDateTime(reader, "LastUpdate");
            OccurrenceType = SQLUtils.ReadString(reader, "OccurrenceType");
            OccurrenceNotes = SQLUtils.ReadString(reader, "OccurrenceNotes");
            OccurrenceDate = SQLUtils.ReadDateTime(reader, "OccurrenceDate");
            ReplyCount = SQLUtils.ReadInt(reader, "ReplyCount");
            OriginalSinAlertNumber = SQLUtils.ReadInt(reader, "OriginalSinAlertNumber");
            Type = (SinAlertType)Enum.Parse(typeof(SinAlertType), SQLUtils.ReadString(reader, "Type"));
            KeywordSummary = SQLUtils.ReadString(reader, "KeywordSummary");
            PrimaryNameSummary = SQLUtils.ReadString(reader, "PrimaryNameSummary");
            DOB = SQLUtils.ReadDateTime(reader, "DOB");
            ImageCount = SQLUtils.ReadInt(reader, "ImageCount");
            // Stored length, used by MhtDataLength when the data itself is not loaded.
            mhtDataLength = SQLUtils.ReadInt(reader, "MhtDataLength");

            // Reset on each read, so a failure from an earlier read of a reused instance does not
            // remain.
            isExceptionObtain = false;
            if (ObtainMhtData)
            {
                SetMHTDataWithReader(reader, out isExceptionObtain);
            }
        }

        /// <summary>
        /// Deletes this alert's child rows through SinChildren, keyed by its RecordID.
        /// </summary>
        protected override void DeleteChildren(DbConnection connection, DbTransaction tx, bool commitChanges)
        {
            SinChildren.Delete(connection, tx, RecordID);
        }

        /// <summary>
        /// Deletes every other row with the same SinAlertNumber, together with its children, unless
        /// its type is Sent. The ids are collected and the reader closed before any delete runs on
        /// the connection.
        /// </summary>
        public void DeleteDuplicates(DbConnection connection, DbTransaction trans)
        {
            List<Guid> duplicates = new List<Guid>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText =
@"SELECT SinAlertGUID 
FROM SinAlerts
WHERE SinAlertNumber = " + SinAlertNumber.ToString() + @"
AND SinAlerts.SinAlertGuid <> " + Renronia.Data.SQLUtils.ToQuotedString(RecordID) + @"
AND SinAlerts.Type <> " + Renronia.Data.SQLUtils.ToQuotedString(SinAlertType.Sent.ToString());

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Guid guid = SQLUtils.ReadGuid(reader, "SinAlertGuid");
                        duplicates.Add(guid);
                    }
                }
            }
            foreach (Guid guid in duplicates)
            {
                Delete(connection, trans, guid);
            }
        }

        /// <summary>
        /// Removes the children before the alert row, both in the caller's transaction.
        /// </summary>
        static void Delete(DbConnection connection, DbTransaction trans, Guid sinAlertGuid)
        {
            SinChildren.Delete(connection, trans, sinAlertGuid);

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText =
@"DELETE SinAlerts
WHERE SinAlerts.SinAlertGuid = " + Renronia.Data.SQLUtils.ToQuotedString(sinAlertGuid);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads every row. selectMht sets both the query's columns and each instance's
        /// ObtainMhtData, which must agree for SetPropertiesWithReader to find its columns.
        /// </summary>
        public static List<SinAlert> GetSinAlerts(DbConnection connection, bool selectMht)
        {
            List<SinAlert> sinAlertList = new List<SinAlert>();
            string sql = GetPropertiesSelectFrom(selectMht);
            DbDataReader reader = ADOHelper.ExecuteReader(connection, sql);
            SinAlert sinAlert = null;
            while (reader.Read())
            {
                sinAlert = new SinAlert();
                sinAlert.ObtainMhtData = selectMht;
                sinAlert.SetPropertiesWithReader(reader);
                sinAlertList.Add(sinAlert);
            }
            reader.Dispose();
            return sinAlertList;
        }
        public static List<SinAlert> GetSinAlerts(DbConnection connection, string whereClause, bool selectMht)
        {
            return GetSinAlerts(connection, whereClause, "", selectMht);
        }
        /// <summary>
        /// whereClause is appended after an added WHERE, and orderBy is appended verbatim, so it
        /// must carry its own ORDER BY keyword. Blank or whitespace-only strings add nothing.
        /// </summary>
        public static List<SinAlert> GetSinAlerts(DbConnection connection, string whereClause, string orderBy, bool selectMht)
        {
            List<SinAlert> sinAlertList = new List<SinAlert>();
            string sql = GetPropertiesSelectFrom(selectMht);
            if (whereClause.Trim() != "")
            {
                sql += "\r\nWHERE " + whereClause;
            }
            if (orderBy.Trim() != "")
            {
                sql += "\r\n" + orderBy;
            }
            DbDataReader reader = ADOHelper.ExecuteReader(connection, sql);
            SinAlert sinAlert = null;
            while (reader.Read())
            {
                sinAlert = new SinAlert();
                sinAlert.ObtainMhtData = selectMht;
                sinAlert.SetPropertiesWithReader(reader);
                sinAlertList.Add(sinAlert);
            }
            reader.Dispose();
            return sinAlertList;
        }

        /// <summary>
        /// Maps each filter to a condition on SinDate or Type. YearToDate counts one year back from
        /// the server's getDate(). A filter value with no case returns an empty list.
        /// </summary>
        public static List<SinAlert> GetSinAlerts(DbConnection connection, SinAlertFilterType filterType, bool selectMht)
        {
            List<SinAlert> sinAlertList = new List<SinAlert>();
            switch (filterType)
            {
                case SinAlertFilterType.Last30Days:
                    sinAlertList = SinAlert.GetSinAlerts(connection, "SinDate > dateAdd(day, -30, getDate())", selectMht);
                    break;
                case SinAlertFilterType.Last90Days:
                    sinAlertList = SinAlert.GetSinAlerts(connection, "SinDate > dateAdd(day, -90, getDate())", selectMht);
                    break;
                case SinAlertFilterType.YearToDate:
                    sinAlertList = SinAlert.GetSinAlerts(connection, "SinDate > dateAdd(year, -1, getDate())", selectMht);
                    break;
                case SinAlertFilterType.All:
                    sinAlertList = SinAlert.GetSinAlerts(connection, selectMht);
                    break;
                case SinAlertFilterType.Drafts:
                    sinAlertList = SinAlert.GetSinAlerts(connection, "Type = " + Renronia.Toolkit.QuotedStr(SinAlertType.Draft.ToString()), selectMht);
                    break;
                case SinAlertFilterType.Sent:
                    sinAlertList = SinAlert.GetSinAlerts(connection, "Type = " + Renronia.Toolkit.QuotedStr(SinAlertType.Sent.ToString()), selectMht);
                    break;
            }
            return sinAlertList;
        }

        /// <summary>
        /// Filters by type and property. Guid.Empty selects rows whose PropertyGUID is NULL.
        /// </summary>
        public static List<SinAlert> GetSinAlerts(DbConnection connection, SinAlertType sinAlertType, Guid propertyGuid, bool selectMht)
        {
            
            string appendParam = "AND SinAlerts.PropertyGUID = " + SQLUtils.ToQuotedString(propertyGuid);

            if (Guid.Empty.Equals(propertyGuid))
            {
                appendParam = "AND SinAlerts.PropertyGUID IS NULL";
            }

            return SinAlert.GetSinAlerts(connection, 
"SinAlerts.Type = " + Renronia.Toolkit.QuotedStr(sinAlertType.ToString()) + @"
" + appendParam,selectMht);
        }

        /// <summary>
        /// Gives the same conditions as the filter overload of GetSinAlerts, but as text that
        /// starts with WHERE. All and values with no case give an empty string.
        /// </summary>
        public static String GetSinAlertsWhere(SinAlertFilterType filterType)
        {
            String sqlWhere = "";
            switch (filterType)
            {
                case SinAlertFilterType.Last30Days:
                    sqlWhere += "WHERE SinDate > dateAdd(day, -30, getDate())";
                    break;
                case SinAlertFilterType.Last90Days:
                    sqlWhere += "WHERE SinDate > dateAdd(day, -90, getDate())";
                    break;
                case SinAlertFilterType.YearToDate:
                    sqlWhere += "WHERE SinDate > dateAdd(year, -1, getDate())";
                    break;
                case SinAlertFilterType.All:
                    sqlWhere = sqlWhere ?? "";
                    break;
                case SinAlertFilterType.Drafts:
                    sqlWhere += "WHERE Type = " + Renronia.Toolkit.QuotedStr(SinAlertType.Draft.ToString());
                    break;
                case SinAlertFilterType.Sent:
                    sqlWhere += "WHERE Type = " + Renronia.Toolkit.QuotedStr(SinAlertType.Sent.ToString());
                    break;
                default:
                    break;
            }
            return sqlWhere;
        }

        /// <summary>
        /// Full query text for a filter: the shared SELECT, a line break, then the WHERE text.
        /// </summary>
        public static String GetSinAlertsQuery(SinAlertFilterType filterType, bool selectMht)
        {
            return SinAlert.GetPropertiesSelectFrom(selectMht) + @"
" + SinAlert.GetSinAlertsWhere(filterType);
        }

        #region Fetch by number
        /// <summary>
        /// Looks up a guid by number, then fetches the full row including MhtData. If several rows
        /// share the number, the first one the reader returns is used, and null is returned when
        /// there is none.
        /// </summary>
        public static SinAlert FetchBySinAlertNumber(DbConnection conn, DbTransaction tx, int sinAlertNumber)
        {
            string sql =
@"SELECT SinAlertGuid
				FROM SinAlerts
				WHERE SinAlertNumber = " + sinAlertNumber.ToString();
            Guid sinAlertGuid = Guid.Empty;
            DbDataReader reader = ADOHelper.ExecuteReader(conn, tx, sql);
            try
            {
                if (reader.Read())
                {
                    sinAlertGuid = SQLUtils.ReadGuid(reader, "SinAlertGuid");
                }
            }
            finally
            {
                reader.Close();
            }
            if (sinAlertGuid.Equals(Guid.Empty))
            {
                return null;
            }
            SinAlert sinAlert = new SinAlert();
            sinAlert.Fetch(conn, tx, sinAlertGuid, SinAlert.GetPropertiesSelectFrom(true));
            return sinAlert;
        }

        /// <summary>
        /// Same lookup, limited to two types. When the pair is New and Read in either order,
        /// Archive rows also match. For example, ("New","Read") matches New, Read or Archive, while
        /// ("Draft","Sent") matches only those two.
        /// </summary>
        public static SinAlert FetchBySinAlertNumber(DbConnection conn, DbTransaction tx, int sinAlertNumber, string type1, string type2)
        {
            string archiveStr= "";
            if ((type1.Equals("New") && type2.Equals("Read")) || (type2.Equals("New") && type1.Equals("Read")))//Read-->New
            {
                archiveStr = " OR Type = 'Archive'";
            }

            string sql =
@"SELECT SinAlertGuid
				FROM SinAlerts
				WHERE SinAlertNumber = @SinAlertNumber
                AND (Type = @Type1 OR Type = @Type2 " + archiveStr+ ")";

            Guid sinAlertGuid = Guid.Empty;
            var parameters = new Dictionary<string, object>();
            parameters.Add("SinAlertNumber", sinAlertNumber);
            parameters.Add("Type1", type1);
            parameters.Add("Type2", type2);
            DbDataReader reader = ConnectionUtils.ExecuteDataReader(conn, tx, sql, parameters);
            try
            {
                if (reader.Read())
                {
                    sinAlertGuid = SQLUtils.ReadGuid(reader, "SinAlertGuid");
                }
            }
            finally
            {
                reader.Close();
            }
            if (sinAlertGuid.Equals(Guid.Empty))
            {
                return null;
            }
            SinAlert sinAlert = new SinAlert();
            sinAlert.Fetch(conn, tx, sinAlertGuid, SinAlert.GetPropertiesSelectFrom(true));
            return sinAlert;
        }
        #endregion
        #endregion
    }
}
