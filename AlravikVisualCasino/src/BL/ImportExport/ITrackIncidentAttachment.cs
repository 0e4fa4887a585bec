/*
 * Reads attachment rows from the import source database and writes each one into the matching
 * record type of this application. There are three static queries, for subject, employee and
 * incident attachments, and all return the same column set; BlotterAction is the column that later
 * picks the target. SetProperties fills the object from one reader row. SaveAttachment then runs
 * on the caller's connection and transaction and saves the row as a face template image, a person
 * attachment, a daily log attachment or an incident attachment. When the existence check under the
 * attachment's GUID succeeds, nothing is written.
 */
using System;
using System.Data.Common;
using System.Drawing;
using System.Data.SqlClient;

using GalnoBex.Data;
using GalnoBex.Drawing;
using UserManagement;

namespace Alravik.VisualCasino.BL.ImportExport
{
    /// <summary>
    /// Holds one imported attachment row. PersonGuid is the owning record's key, and depending on
    /// the query it refers to a subject, an employee or a blotter entry, so it is not always a
    /// person.
    /// </summary>
    class ITrackIncidentAttachment :
        ILoaderGuid,
        ISelectQuery
    {
        /// <summary>
        /// The attachment's own key, reused as the key of whatever record SaveAttachment creates;
        /// the existence checks also look records up by this key.
        /// </summary>
        private Guid IncidentAttachmentGuid { get; set; }
        private Guid PersonGuid { get; set; }
        public string AttachedType { get; set; }
        public long AttachmentSize { get; set; }
        public string OriginalFilename { get; set; }
        public byte[] AttachedmentData { get; set; }
        public byte[] Thumbnail { get; set; }
        /// <summary>
        /// Routing value for SaveAttachment. The first two queries set 'PersonAttachment' and
        /// 'EmployeeAttachment' as literals, while the incident query takes the value from the
        /// Blotter table, where 'Daily Log Entry' and any other value are possible.
        /// </summary>
        public string BlotterAction { get; set; }
        public string MediaTitle { get; set; }


        /// <summary>
        /// Subject attachments only. The inner join keeps attachments whose owner GUID matches a
        /// subject profile, and the left join keeps attachments that have no description row, which
        /// leaves MediaTitle null.
        /// </summary>
        public static string GetPropertiesSelectFrom()
        {

            return "SELECT IncidentAttachment.IncidentAttachment, IncidentAttachment.DetailedReportGUID as PersonGuid, \r\n" +
                    "AttachedType, AttachmentSize, OriginalFilename, AttachedmentData, Thumbnail, 'PersonAttachment' as BlotterAction, IncidentAttachmentDescription.MediaTitle\r\n" +
                    "FROM IncidentAttachment\r\n" +
                        "LEFT JOIN IncidentAttachmentDescription\r\n" +
                        "ON IncidentAttachment.IncidentAttachment = IncidentAttachmentDescription.AttachmentGUID\r\n" +
                        "INNER JOIN SubjectProfile\r\n" +
                        "ON SubjectProfile.SubjectGUID = IncidentAttachment.DetailedReportGUID\r\n" +
                    "WHERE Deleted <> 1 \r\n";
        }

        /// <summary>
        /// Employee variant, in which MediaTitle carries the employee's EmployeeID instead of a
        /// description. SaveAttachment uses that value as a fallback lookup by employee number.
        /// </summary>
        public static string GetPropertiesSelectFromForEmployee()
        {

            return "SELECT IncidentAttachment.IncidentAttachment, IncidentAttachment.DetailedReportGUID as PersonGuid, \r\n" +
                    "AttachedType, AttachmentSize, OriginalFilename, AttachedmentData, Thumbnail, 'EmployeeAttachment' as BlotterAction, Employee.EmployeeID as MediaTitle\r\n" +
                    "FROM IncidentAttachment\r\n" +
                        "LEFT JOIN IncidentAttachmentDescription\r\n" +
                        "ON IncidentAttachment.IncidentAttachment = IncidentAttachmentDescription.AttachmentGUID\r\n" +
                        "INNER JOIN Employee\r\n" +
                        "ON Employee.EmployeeGUID = IncidentAttachment.DetailedReportGUID\r\n" +
                    "WHERE Deleted <> 1 \r\n";
        }

        /// <summary>
        /// Incident variant. The owner GUID is replaced by the blotter GUID reached through
        /// DetailedReport, and the blotter's own action chooses the target. Deleted is
        /// table-qualified here but unqualified in the other two queries.
        /// </summary>
        public static string GetPropertiesSelectFromForIncidents()
        {

            return "SELECT IncidentAttachment.IncidentAttachment, Blotter.BlotterGuid as PersonGuid, \r\n" +
                    "AttachedType, AttachmentSize, OriginalFilename, AttachedmentData, Thumbnail, Blotter.BlotterAction, IncidentAttachmentDescription.MediaTitle\r\n" +
                    "FROM IncidentAttachment\r\n" +
                        "LEFT JOIN IncidentAttachmentDescription\r\n" +
                        "ON IncidentAttachment.IncidentAttachment = IncidentAttachmentDescription.AttachmentGUID\r\n" +
                        "INNER JOIN DetailedReport\r\n" +
                        "ON DetailedReport.DetailedReportGUID = IncidentAttachment.DetailedReportGUID\r\n" +
                        "INNER JOIN Blotter\r\n" +
                        "ON Blotter.BlotterGuid = DetailedReport.BlotterGUID\r\n" +
                    "WHERE IncidentAttachment.Deleted <> 1\r\n";
        }

        #region ILoaderGuid Members

        /// <summary>
        /// Exposes the owner key (PersonGuid) as the record key, in line with RecordFieldName,
        /// rather than the attachment's own GUID.
        /// </summary>
        public Guid RecordGuid
        {
            get
            {
                return PersonGuid;
            }
            set
            {
                PersonGuid = value;
            }
        }

        public string RecordFieldName
        {
            get
            {
                return "PersonGuid";
            }
        }


        #endregion

        #region ILoader Members

        /// <summary>
        /// The column names match the aliases used by all three queries, so any new query must
        /// supply every one of them.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {

            IncidentAttachmentGuid = ReaderUtils.ReadGuid(reader, "IncidentAttachment");
            PersonGuid = ReaderUtils.ReadGuid(reader, "PersonGuid");
            AttachedType = ReaderUtils.ReadString(reader, "AttachedType");
            AttachmentSize = ReaderUtils.ReadInt64(reader, "AttachmentSize");
            OriginalFilename = ReaderUtils.ReadString(reader, "OriginalFilename");
            AttachedmentData = ReaderUtils.ReadBlob(reader, "AttachedmentData");
            Thumbnail = ReaderUtils.ReadBlob(reader, "Thumbnail");
            BlotterAction = ReaderUtils.ReadString(reader, "BlotterAction");
            MediaTitle = ReaderUtils.ReadString(reader, "MediaTitle");
        }

        /// <summary>
        /// Expects SetProperties to have run first. Each branch checks for the target under
        /// IncidentAttachmentGuid first and returns without writing when that fetch or refresh
        /// succeeds, so a repeated import skips rows already saved.
        /// </summary>
        public void SaveAttachment(DbConnection connection, DbTransaction trans)
        {
            // Both blobs pass through the shared decryption hook only when one is registered;
            // otherwise the bytes are saved exactly as read.
            if (ITrackImportSubjectImages.DecryptImageCall != null)
            {
                AttachedmentData = ITrackImportSubjectImages.DecryptImageCall(AttachedmentData);
                Thumbnail = ITrackImportSubjectImages.DecryptImageCall(Thumbnail);
            }

            if (BlotterAction.Equals("PersonAttachment"))
            {
                // JPG subject attachments become face template images rather than file
                // attachments. The comparison is exact and case-sensitive, so 'jpg' or 'JPEG' take
                // the file attachment path.
                if (AttachedType == "JPG")
                {
                    TemplateImage templateImage = new TemplateImage();

                    // If the template fetch succeeds or throws, the call ends without saving
                    // anything.
                    try
                    {                        
                        if (templateImage.Fetch(connection, trans, 
                            IncidentAttachmentGuid,
                            @"SELECT TemplateImageGUID, PersonGuid, TemplateID, LeftEyeCenterX, LeftEyeCenterY
    , RightEyeCenterX, RightEyeCenterY, MouthCenterX, MouthCenterY
    , Quality, Rank, ImageTitle
    FROM TemplateImages"))
                            return;
                    }
                    catch (Exception ex)
                    {
                        return;
                    }
                    
                    
                    
                    templateImage.TemplateImageGuid = IncidentAttachmentGuid;
                    templateImage.PersonGuid = PersonGuid;
                    templateImage.TemplateImageGuid = IncidentAttachmentGuid;
                    // The decoded image is disposed once the bio image reference has been built
                    // from it, and the SDK face class's global flag is set before each
                    // construction.
                    using (Image image = ImageHelper.FromByteArray(AttachedmentData))
                    {
                        SourceFoundationSDK8_4.IsolatedFace.useRenroniaImageRefs = false;
                        templateImage.BioBitmap = new GalnoBex.IO.BioImageRef(image);
                    }
                    templateImage.InDatabase = false;
                    templateImage.SetModifiedFlag();
                    templateImage.Save(connection, trans, true);
                    templateImage.Dispose();
                }
                else
                {
                    PersonAttachment personAttachment = new PersonAttachment();
                    if (PersonAttachmentDb.Refresh(connection, trans, personAttachment, IncidentAttachmentGuid))
                        return;
                    personAttachment.PersonAttachmentGuid = IncidentAttachmentGuid;
                    personAttachment.PersonGuid = PersonGuid;
                    // The size is converted through its text form to fit the int field; int.Parse
                    // throws an OverflowException for sizes above 2,147,483,647 bytes.
                    personAttachment.AttachmentSize = int.Parse(AttachmentSize.ToString());
                    personAttachment.FileBytes = AttachedmentData;
                    personAttachment.Thumbnail = Thumbnail;
                    personAttachment.FileName = OriginalFilename;
                    // An empty or null description falls back to a fixed import text.
                    if (string.IsNullOrEmpty(MediaTitle))
                        personAttachment.Description = "Imported from ITrak";
                    else
                        personAttachment.Description = this.MediaTitle;
                    // The record, its file bytes and its thumbnail are written by three separate
                    // calls on the same transaction.
                    PersonAttachmentDb.Save(connection, trans, personAttachment, true);
                    PersonAttachmentDb.SaveFile(connection, trans, personAttachment);
                    PersonAttachmentDb.SaveThumbnail(connection, trans, personAttachment);
                }
            }
            else if (BlotterAction.Equals("EmployeeAttachment"))
            {
                if (AttachedType == "JPG")
                {
                    TemplateImage templateImage = new TemplateImage();

                    try
                    {
                        if (templateImage.Fetch(connection, trans,
                        IncidentAttachmentGuid,
                        @"SELECT TemplateImageGUID, PersonGuid, TemplateID, LeftEyeCenterX, LeftEyeCenterY
    , RightEyeCenterX, RightEyeCenterY, MouthCenterX, MouthCenterY
    , Quality, Rank, ImageTitle
    FROM TemplateImages"))
                            return;
                    }
                    catch (Exception ex)
                    {
                        return;
                    }
                    

                    // Employee attachments are attached to a person record. If no person exists
                    // under the owner GUID, the person is looked up by the employee number held in
                    // MediaTitle, and PersonGuid is replaced with that person's ID; when there is
                    // no match, the call ends. Example: the owner GUID is unknown and MediaTitle
                    // '1042' matches the person with EmployeeNumber '1042', so that person's
                    // RecordID becomes the owner.
                    Person person = new Person();
                    if (!person.Fetch(connection, trans, PersonGuid, Person.GetPropertiesSelectFrom(null)))
                    {
                        
                        if (!person.Fetch(connection, trans, Person.GetPropertiesSelectFrom(null) + " WHERE EmployeeNumber = " + MediaTitle.ToQuotedString()))
                            return;
                        PersonGuid = person.RecordID;
                    }

                    templateImage.TemplateImageGuid = IncidentAttachmentGuid;
                    templateImage.PersonGuid = PersonGuid;
                    templateImage.TemplateImageGuid = IncidentAttachmentGuid;
                    using (Image image = ImageHelper.FromByteArray(AttachedmentData))
                    {
                        SourceFoundationSDK8_4.IsolatedFace.useRenroniaImageRefs = false;
                        templateImage.BioBitmap = new GalnoBex.IO.BioImageRef(image);
                    }
                    templateImage.InDatabase = false;
                    templateImage.SetModifiedFlag();
                    templateImage.Save(connection, trans, true);
                    templateImage.Dispose();
                }
                else
                {
                    // Uses the same existence check and employee lookup as the JPG branch, but the
                    // description is always the fixed import text because MediaTitle holds the
                    // employee ID.
                    PersonAttachment personAttachment = new PersonAttachment();
                    if (PersonAttachmentDb.Refresh(connection, trans, personAttachment, IncidentAttachmentGuid))
                        return;

                    Person person = new Person();
                    if (!person.Fetch(connection, trans, PersonGuid, Person.GetPropertiesSelectFrom(null)))
                    {

                        if (!person.Fetch(connection, trans, Person.GetPropertiesSelectFrom(null) + " WHERE EmployeeNumber = " + MediaTitle.ToQuotedString()))
                            return;
                        PersonGuid = person.RecordID;
                    }

                    personAttachment.PersonAttachmentGuid = IncidentAttachmentGuid;
                    personAttachment.PersonGuid = PersonGuid;
                    personAttachment.AttachmentSize = int.Parse(AttachmentSize.ToString());
                    personAttachment.FileBytes = AttachedmentData;
                    personAttachment.Thumbnail = Thumbnail;
                    personAttachment.FileName = OriginalFilename;

                    personAttachment.Description = "Imported from ITrak";
                    PersonAttachmentDb.Save(connection, trans, personAttachment, true);
                    PersonAttachmentDb.SaveFile(connection, trans, personAttachment);
                    PersonAttachmentDb.SaveThumbnail(connection, trans, personAttachment);
                }
            }
            else if (BlotterAction.Equals("Daily Log Entry"))
            {
                // Daily log attachments use the owner GUID as the daily log key and save no
                // thumbnail.
                var dailyLogAttachment = new DailyLogAttachment();
                if (DailyLogAttachmentDb.Refresh(connection, trans, dailyLogAttachment, IncidentAttachmentGuid))
                    return;
                dailyLogAttachment.DailyLogAttachmentGuid = IncidentAttachmentGuid;
                dailyLogAttachment.DailyLogGuid = PersonGuid;
                dailyLogAttachment.AttachmentSize = int.Parse(AttachmentSize.ToString());
                dailyLogAttachment.FileBytes = AttachedmentData;
                dailyLogAttachment.FileName = OriginalFilename;
                if (string.IsNullOrEmpty(MediaTitle))
                    dailyLogAttachment.Description = "Imported from ITrak";
                else
                    dailyLogAttachment.Description = this.MediaTitle;
                DailyLogAttachmentDb.Save(connection, trans, dailyLogAttachment, true);
                DailyLogAttachmentDb.SaveFile(connection, trans, dailyLogAttachment);                
            }
            else
            {
                // Any other blotter action is treated as an incident, with the owner GUID used as
                // the incident key.
                IncidentAttachment incidentAttachment = new IncidentAttachment();
                if (IncidentAttachmentDb.Refresh(connection, trans, incidentAttachment, IncidentAttachmentGuid))
                    return;
                incidentAttachment.IncidentAttachmentGuid = IncidentAttachmentGuid;
                incidentAttachment.IncidentGuid = PersonGuid;
                incidentAttachment.AttachmentSize = int.Parse(AttachmentSize.ToString());
                incidentAttachment.FileBytes = AttachedmentData;
                incidentAttachment.Thumbnail = Thumbnail;
                incidentAttachment.FileName = OriginalFilename;
                if (string.IsNullOrEmpty(MediaTitle))
                    incidentAttachment.Description = "Imported from ITrak";
                else
                    incidentAttachment.Description = this.MediaTitle;
                IncidentAttachmentDb.Save(connection, trans, incidentAttachment, true);
                IncidentAttachmentDb.SaveFile(connection, trans, incidentAttachment);                
                IncidentAttachmentDb.SaveThumbnail(connection, trans, incidentAttachment);
            }                     
        }

        #endregion

        #region ISelectQuery Members

        /// <summary>
        /// Only the subject query is exposed here; the employee and incident queries are reached
        /// through their static methods.
        /// </summary>
        public string SelectQuery
        {
            get { return GetPropertiesSelectFrom(); }
        }

        #endregion
    }
}
