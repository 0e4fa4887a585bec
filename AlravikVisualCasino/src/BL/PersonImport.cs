/*
 * Imports person records into the Persons table from two kinds of input. CSV files are mapped
 * through CsvHelper and written with generated insert or update SQL, and their photos go to
 * TemplateImages; MHT files are each parsed into a Person and saved inside that file's own
 * transaction. Both paths list matching files in a directory, walk them one at a time, and report
 * progress, errors and pauses through DoUpdateEvent, which blocks while a subscriber keeps the run
 * paused. The CSV path stops at its first failure, while the MHT path reports a failed file and
 * moves on. The MHT path reads Renumber and the static UpdateLiveFRData flag, so set them before
 * calling DoImport.
 */
using Renronia.Data;
using GalnoBex;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static System.Enum;

namespace Alravik.VisualCasino.BL
{
    public class PersonImport
    {
        /// <summary>
        /// Converter used by the CSV map for enum columns. Reading turns a field into T, and
        /// writing emits the enum's numeric value rather than its name. T must be an enum type for
        /// Parse and TryParse to work.
        /// </summary>
        public class AlravikEnumConverter<T> : ITypeConverter where T : struct
        {
            public object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
            {
                // Enum.Parse accepts either a member name (case-sensitive) or a number string. An
                // empty or unknown name throws, which surfaces as a read failure for the record.
                return (T)Parse(typeof(T), text);
            }

            public string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
            {
                // Round-trips through the name so the numeric value can be written: a value whose
                // underlying number is 2 becomes "2". If the name does not parse, enumValue stays
                // at its default and "0" is written.
                TryParse(value.ToString(), out T enumValue);
                var intValue = Convert.ToInt32(enumValue);
                return intValue.ToString();
           }
        }

        /// <summary>
        /// Maps CSV header names to PersonCsvImportRecord properties. Every header matches its
        /// property name, and Height and Weight go through the rounding converters below.
        /// </summary>
        internal class PersonRecordMap : ClassMap<PersonCsvImportRecord>
        {
            public PersonRecordMap()
            {
                // The three enum columns take the header named after the property and use the
                // converter above, so the file may hold names or numbers.
                Map(m => m.PersonType).TypeConverter<AlravikEnumConverter<PersonType>>();
                Map(m => m.Gender).TypeConverter<AlravikEnumConverter<PersonGender>>();
                Map(m => m.BanStatus).TypeConverter<AlravikEnumConverter<BanStatus>>();

                Map(m => m.AccountNumber).Name(nameof(PersonCsvImportRecord.AccountNumber));
                Map(m => m.FirstName).Name(nameof(PersonCsvImportRecord.FirstName));
                Map(m => m.AddressCity).Name(nameof(PersonCsvImportRecord.AddressCity));

                Map(m => m.FirstName).Name(nameof(PersonCsvImportRecord.FirstName));
                Map(m => m.MiddleName).Name(nameof(PersonCsvImportRecord.MiddleName));
                Map(m => m.LastName).Name(nameof(PersonCsvImportRecord.LastName));
                Map(m => m.EyeColor).Name(nameof(PersonCsvImportRecord.EyeColor));
                Map(m => m.HairColor).Name(nameof(PersonCsvImportRecord.HairColor));
                Map(m => m.Height).Convert(e => ConvertHeight(e));
                Map(m => m.Weight).Convert(e => ConvertWeight(e));
                Map(m => m.Race).Name(nameof(PersonCsvImportRecord.Race));
                Map(m => m.Build).Name(nameof(PersonCsvImportRecord.Build));
                Map(m => m.AddressStreet).Name(nameof(PersonCsvImportRecord.AddressStreet));
                Map(m => m.AddressCity).Name(nameof(PersonCsvImportRecord.AddressCity));
                Map(m => m.AddressStateProvince).Name(nameof(PersonCsvImportRecord.AddressStateProvince));
                Map(m => m.AddressZipCode).Name(nameof(PersonCsvImportRecord.AddressZipCode));
                Map(m => m.AddressCountry).Name(nameof(PersonCsvImportRecord.AddressCountry));
                Map(m => m.PhoneNumber).Name(nameof(PersonCsvImportRecord.PhoneNumber));
                Map(m => m.Email).Name(nameof(PersonCsvImportRecord.Email));
                Map(m => m.LicenseNumber).Name(nameof(PersonCsvImportRecord.LicenseNumber));
                Map(m => m.LicenseStateProvince).Name(nameof(PersonCsvImportRecord.LicenseStateProvince));
                Map(m => m.LicenseCountry).Name(nameof(PersonCsvImportRecord.LicenseCountry));
                Map(m => m.SSN).Name(nameof(PersonCsvImportRecord.SSN));
                Map(m => m.Category).Name(nameof(PersonCsvImportRecord.Category));
                Map(m => m.AccountNumber).Name(nameof(PersonCsvImportRecord.AccountNumber));
                Map(m => m.EmployeeNumber).Name(nameof(PersonCsvImportRecord.EmployeeNumber));
                // Listing empty as a null value makes a blank field yield null instead of a failed
                // conversion; TempBannedDate below follows the same rule.
                Map(m => m.PositionGuid).Name(nameof(PersonCsvImportRecord.PositionGuid)).TypeConverterOption.NullValues(string.Empty);
                Map(m => m.IsActive).Name(nameof(PersonCsvImportRecord.IsActive));
                Map(m => m.IsTempBanned).Name(nameof(PersonCsvImportRecord.IsTempBanned));
                Map(m => m.IsPermanentlyBanned).Name(nameof(PersonCsvImportRecord.IsPermanentlyBanned));
                Map(m => m.IsSelfExcluded).Name(nameof(PersonCsvImportRecord.IsSelfExcluded));
                Map(m => m.TempBannedDate).Name(nameof(PersonCsvImportRecord.TempBannedDate)).TypeConverterOption.NullValues("");
                Map(m => m.DOB).Name(nameof(PersonCsvImportRecord.DOB));
                Map(m => m.PhysicalComments).Name(nameof(PersonCsvImportRecord.PhysicalComments));
                Map(m => m.Alias).Name(nameof(PersonCsvImportRecord.Alias));
                Map(m => m.Photos).Name(nameof(PersonCsvImportRecord.Photos));
                Map(m => m.Keywords).Name(nameof(PersonCsvImportRecord.Keywords));
                Map(m => m.Groups).Name(nameof(PersonCsvImportRecord.Groups));
            }

            /// <summary>
            /// Reads the Height field straight from the row, rounds it to a whole number, and
            /// returns null for a blank or whitespace field. decimal.Parse uses the thread's
            /// current culture, and Math.Round rounds halves to even, so "70.5" gives 70 and "71.5"
            /// gives 72.
            /// </summary>
            private int? ConvertHeight(ConvertFromStringArgs args)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(args.Row.GetField("Height")))
                        return Convert.ToInt32(Math.Round(decimal.Parse(args.Row.GetField("Height"))));
                    return null;
                }
                catch (Exception e)
                {
                    // Rewraps any failure as a plain Exception whose message starts with the
                    // column name, so the import's error text shows which column failed.
                    throw new Exception($"Column Height " + e.Message);
                }
            }

            /// <summary>
            /// Same rules as ConvertHeight, applied to the Weight field: a blank field gives null,
            /// and "180.4" gives 180.
            /// </summary>
            private int? ConvertWeight(ConvertFromStringArgs args)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(args.Row.GetField("Weight")))
                        return Convert.ToInt32(Math.Round(decimal.Parse(args.Row.GetField("Weight"))));
                    return null;
                }
                catch (Exception e)
                {
                    throw new Exception($"Column Weight " + e.Message);
                }
            }
        }

        /// <summary>
        /// Static, so one value is shared by every PersonImport; the MHT import copies it onto each
        /// Person it builds.
        /// </summary>
        public static bool UpdateLiveFRData = true;
        /// <summary>
        /// Folder searched by the MHT import; the CSV import takes its own directory argument
        /// instead.
        /// </summary>
        private string importDirectory;
        private bool forceUpdate;
        private bool convertToJpeg;
        /// <summary>
        /// Read by the MHT import: when set, each person gets a new PersonId before saving.
        /// </summary>
        private bool renumber;

        /// <summary>
        /// Handles the event that typically flows back across processes, ie: from UI to BL.
        /// </summary>
        public event Renronia.UpdateEventEventHandler UpdateEvent;

        /// <summary>
        /// Raises UpdateEvent and copies the handler's Cancelled answer into isCancelled. While a
        /// handler leaves IsPaused set, it sleeps one second and raises the event again with status
        /// Paused, so the calling thread blocks until the pause ends. If every handler unsubscribes
        /// meanwhile, it returns with the last cancel value. With no subscribers nothing happens,
        /// and isCancelled is left unchanged.
        /// </summary>
        private void DoUpdateEvent(int progress, int total, string statusDisplay,
            Renronia.UpdateStatus updateStatus, object tag, ref bool isCancelled)
        {
            if (UpdateEvent != null)
            {
                Renronia.UpdateEventArgs updateEventArgs =
                    new Renronia.UpdateEventArgs(progress, total, statusDisplay, updateStatus, tag);
                UpdateEvent(this, updateEventArgs);
                isCancelled = updateEventArgs.Cancelled;
                while (updateEventArgs.IsPaused)
                {
                    System.Threading.Thread.Sleep(1000);
                    if (UpdateEvent == null)
                        return;
                    updateEventArgs = new Renronia.UpdateEventArgs(progress, total, statusDisplay, Renronia.UpdateStatus.Paused, tag);
                    UpdateEvent(this, updateEventArgs);
                    isCancelled = updateEventArgs.Cancelled;
                }
            }
        }

        public string ImportDirectory
        {
            get { return importDirectory; }
            set { importDirectory = value; }
        }

        public bool ForceUpdate
        {
            get { return forceUpdate; }
            set { forceUpdate = value; }
        }

        public bool ConvertToJpeg
        {
            get { return convertToJpeg; }
            set { convertToJpeg = value; }
        }

        public bool Renumber
        {
            get { return renumber; }
            set { renumber = value; }
        }

        /// <summary>
        /// Filled by both import paths and by the test-mode fake error. Only the MHT import clears
        /// it, so CSV messages pile up across calls.
        /// </summary>
        private List<string> errors = new List<string>();
        public List<string> Errors
        {
            get { return errors; }
        }

        /// <summary>
        /// Runs the CSV import on the thread pool and yields true when every file and record went
        /// through. The first exception stops the whole run: it is reported as an Error event,
        /// added to Errors with the record counter, and the task returns false, leaving rows
        /// already written in place.
        /// </summary>
        public Task<bool> DoCsvImport(DbConnection connection, string importDirectory)
        {
            string statusDisplay = string.Empty;
            int progress = 0;
            int total = 0;
            bool isCancelled = false;

            return Task.Run(() =>
            {
                try
                {
                    // fileCount is filled by GetFileList. line counts records across all files,
                    // starting at 1 and not reset between files, and serves both as the progress
                    // value and as the position in error messages.
                    int fileCount = 0;
                    int line = 1;

                    try
                    {
                        var files = Renronia.Toolkit.GetFileList(importDirectory, "*.csv", 100, ref fileCount);
                        foreach (var item in files)
                        {
                            // Passing false for leaveOpen means that disposing the CsvReader also
                            // closes this StreamReader.
                            using (TextReader streamReader = new StreamReader(item))
                            using (var csvReader = new CsvReader(streamReader, System.Globalization.CultureInfo.InvariantCulture, false))
                            {
                                // Each new reader has its own context, so the class map must be
                                // registered per file for the header names and converters to
                                // apply.
                                csvReader.Context.RegisterClassMap<PersonRecordMap>();
                                // ToArray reads and converts the whole file up front, so a bad
                                // field fails before any record from that file reaches the
                                // database.
                                PersonCsvImportRecord[] importRecords = csvReader.GetRecords<PersonCsvImportRecord>().ToArray();
                                var dbCommand = connection.CreateCommand();
                                // The highest PersonId is read once per file, and new records get
                                // consecutive ids counting up from it. On an empty table the
                                // scalar is not an int and counting starts at 0, so the first new
                                // person gets 1. With a last id of 41, two new rows get 42 and 43.
                                dbCommand.CommandText = "Select top 1 PersonId from Persons order by PersonId DESC";
                                var lastPersonId = dbCommand.ExecuteScalar();
                                var personId = lastPersonId is int lastId ? lastId : 0;
                                int totalRecords = importRecords.Count();
                                foreach (var importRecord in importRecords)
                                {
                                    // Every record is stamped with the licensed customer's code
                                    // and id before validation and SQL building.
                                    importRecord.CreatedByCustomerCode = Licensing.VisualCasinoLicensing.VisualCasinoLicense.CustomerCode;
                                    importRecord.CreatedByCustomerId = Licensing.VisualCasinoLicensing.VisualCasinoLicense.CustomerId;

                                    new PersonCsvRecordValidator().Validate(importRecord);


                                    string statusMessage;

                                    DbCommand countCommand = connection.CreateCommand();

                                    // AccountNumber is the match key: any stored row with the same
                                    // account number turns this record into an update.
                                    countCommand.CommandText = "SELECT COUNT(1) FROM Persons WHERE AccountNumber = @accountNumber";

                                    DbParameter accountNumberParameter = countCommand.CreateParameter();
                                    accountNumberParameter.ParameterName = "@accountNumber";
                                    accountNumberParameter.Value = importRecord.AccountNumber;
                                    countCommand.Parameters.Add(accountNumberParameter);

                                    string sqlInsUpdateQuery;

                                    // The cast expects the provider to return COUNT as a 32-bit
                                    // integer. For an existing account, that person's id and GUID
                                    // are reused so the update targets the stored row, and no
                                    // number is taken from personId.
                                    if ((int)countCommand.ExecuteScalar() > 0)
                                    {
                                        (importRecord.PersonId, importRecord.PersonGUID) = GetPersonsGuid(connection, importRecord);
                                        sqlInsUpdateQuery = new PersonSqlQueryBuilder().BuildUpdateQuery(importRecord);
                                    }
                                    else
                                    {
                                        // Pre-increment, so the new id is one above the last one
                                        // assigned.
                                        importRecord.PersonId = ++personId;
                                        importRecord.PersonGUID = Guid.NewGuid();
                                        sqlInsUpdateQuery = new PersonSqlQueryBuilder().BuildInsertQuery(importRecord);
                                    }

                                    var dbCommand2 = connection.CreateCommand();
                                    dbCommand2.CommandText = sqlInsUpdateQuery;
                                    // ExecuteScalar only runs the insert or update here; its
                                    // result is ignored.
                                    dbCommand2.ExecuteScalar();

                                    statusMessage = $"Importing {importRecord.FirstName} {importRecord.LastName}";
                                    // importPhotos reports one progress event per photo it stores.
                                    // When it stores none, or fails, it returns 0 and this single
                                    // event reports the record instead, so each record produces at
                                    // least one Busy event.
                                    if (importPhotos(connection, importRecord.PersonGUID, importDirectory, importRecord.Photos, totalRecords, line, statusMessage) == 0)
                                        DoUpdateEvent(line, totalRecords, statusMessage, Renronia.UpdateStatus.Busy, null, ref isCancelled);
                                    Console.WriteLine($"Name: {importRecord.FirstName} {importRecord.LastName}, Type: {importRecord.PersonType}, Gender: {importRecord.Gender}, BanStatus: {importRecord.BanStatus}");
                                    line++;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        statusDisplay = "Error occured.";
                        // progress and total still hold 0 here, so the event carries the message
                        // without a position; the failing record is identified by line.
                        DoUpdateEvent(progress, total, $"Error in Line:{line}: {e.Message}", Renronia.UpdateStatus.Error, null, ref isCancelled);
                        errors.Add($"Error in Line:{line}: {e.Message}");
                        return false;
                    }

                    return true;
                }
                catch (ReaderException e)
                {
                    statusDisplay = "Error processing csv file, Value is incorrect " + e.Message;
                    DoUpdateEvent(progress, total, statusDisplay, Renronia.UpdateStatus.Error, null, ref isCancelled);
                    errors.Add(statusDisplay);
                }

                return false;
            });
        }

        /// <summary>
        /// Looks up a stored person by account number and returns (PersonId, PersonGUID). Callers
        /// must first confirm a matching row exists, because the result of Read is not checked.
        /// With several matches, the first row returned is used.
        /// </summary>
        private (int, Guid) GetPersonsGuid(DbConnection connection, PersonCsvImportRecord record)
        {
            using (var dbCommand = connection.CreateCommand())
            {
                dbCommand.CommandText = "SELECT  [PersonGUID], [PersonId] FROM Persons WHERE AccountNumber = @accountNumber";

                // Create and add parameter
                DbParameter accountNumberParameter = dbCommand.CreateParameter();
                accountNumberParameter.ParameterName = "@accountNumber";
                accountNumberParameter.Value = record.AccountNumber;
                dbCommand.Parameters.Add(accountNumberParameter);

                // Execute the query and read the result
                using (DbDataReader reader = dbCommand.ExecuteReader())
                {
                    reader.Read();
                    // The SELECT lists the GUID first and the id second, so index 1 is the id and
                    // index 0 the GUID, swapped into the tuple's order.
                    return (reader.GetInt32(1), reader.GetGuid(0));
                }
            }
        }

        /// <summary>
        /// Loads the photos named in a record's Photos field, stores each as a new TemplateImages
        /// row tied to the person's GUID, and returns how many were stored. photosPath may name one
        /// image file, a folder relative to baseImportPath, or an absolute folder with a drive
        /// letter. Any exception makes it return 0, such as a null path, a path under two
        /// characters or an unreadable image, and rows already inserted stay.
        /// </summary>
        private int importPhotos(DbConnection connection, Guid recordPersonGuid, string baseImportPath, string photosPath, int total, int progress, string statusMessage)
        {
            try
            {
                //loading photo 
                Bitmap[] images = null;

                // A path ending in an image extension is a single file. A colon at index 1 marks
                // it absolute; otherwise it is joined to the import folder, so "photos\a.jpg"
                // under "D:\import" becomes "D:\import\photos\a.jpg".
                if (singleImagePath(photosPath))
                {
                    if (relativeSingleImagePath(photosPath))
                    {
                        images = new Bitmap[]
                        {
                            loadSingleImage(Path.GetFullPath(Path.Combine(baseImportPath,photosPath))),
                        };
                    }
                    else
                    {
                        //can be imported directly
                        images = new Bitmap[]
                        {
                            loadSingleImage(photosPath),
                        };
                    }
                }

                // Both folder tests exclude single-image paths and split on the drive colon, so
                // for any path of two or more characters exactly one of the three branches assigns
                // images.
                if (relativeFolderPath(photosPath))
                {
                    images = loadPhotosFromRelativePath(Path.Combine(baseImportPath,photosPath));
                }

                if (absoluteFoldePath(photosPath))
                {
                    images = loadPhotosFromRelativePath(photosPath);
                }

                var dbCommand = connection.CreateCommand();
                // TemplateId values are numbered like PersonId in the CSV import: the highest
                // stored value plus one for each image, starting at 1 on an empty table.
                dbCommand.CommandText = "Select top 1 TemplateId from TemplateImages order by TemplateId DESC";
                var lastTemplateId = dbCommand.ExecuteScalar();
                var id = lastTemplateId is int lastId ? lastId : 0;
                int image = 1;
                int totalImages = images.Length;
                foreach (var importRecord in images)
                {
                    var imageRecord = new PersonPhotoImportRecord
                    {
                        PersonGUID = recordPersonGuid,
                        Image = importRecord,
                        ImageId = ++id,
                    };

                    DbCommand imageCommand = imageRecord.GetInsertSqlCommand(connection);
                    imageCommand.ExecuteScalar();

                    // The cancel answer lands in a fresh local for each image, so a cancel
                    // requested here does not stop this loop or reach the CSV import's own flag.
                    bool isCancelled = false;
                    string message = statusMessage + $" importing photos {image} of {totalImages}";
                    // Each stored image is passed as the event tag, so a subscriber can show it
                    // while the import runs.
                    DoUpdateEvent(progress, total, message, Renronia.UpdateStatus.Busy, importRecord, ref isCancelled);

                    image++;
                }
                return images.Length;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// True for a non-image path with a drive letter, such as "C:\Photos", where index 1 is a
        /// colon.
        /// </summary>
        private bool absoluteFoldePath(string photosPath)
        {
            if (!singleImagePath(photosPath) && photosPath.Substring(1, 1) == ":")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Serves both relative and absolute folders. It searches the folder and all its subfolders
        /// for files with the extension jpg, gif or png in any letter case, and loads each one in
        /// enumeration order.
        /// </summary>
        private Bitmap[] loadPhotosFromRelativePath(string path)
        {
            List<Bitmap> imgList = new List<Bitmap>();
            List<string> ext = new List<string> { "jpg", "gif", "png" };
            foreach (string file in Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories).Where(s => ext.Contains(Path.GetExtension(s).TrimStart('.').ToLowerInvariant())))
            {
                var image = loadSingleImage(file);
                imgList.Add(image);
            }
            return imgList.ToArray();
        }

        /// <summary>
        /// True for any non-image path without a colon at index 1, such as "photos\Smith", which
        /// the caller then joins to the import folder.
        /// </summary>
        private bool relativeFolderPath(string photosPath)
        {
            if (!singleImagePath(photosPath) && photosPath.Substring(1, 1) != ":")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Image.FromFile keeps the file open for the life of the returned image, and the cast
        /// throws for an image that does not decode to a Bitmap.
        /// </summary>
        private Bitmap loadSingleImage(string photosPath)
        {
            return (Bitmap)Image.FromFile(photosPath);
        }

        /// <summary>
        /// True for an image file path with no colon at index 1, such as "a.png" or "photos\a.jpg".
        /// </summary>
        public bool relativeSingleImagePath(string photosPath)
        {
            if (singleImagePath(photosPath) && photosPath.Substring(1, 1) != ":")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides by extension only, after lowercasing: .bmp, .jpg, .jpeg and .png count as one
        /// image file. The other path tests all build on this result.
        /// </summary>
        private bool singleImagePath(string photosPath)
        {
            photosPath = photosPath.ToLower();
            if (photosPath.EndsWith(".bmp") || photosPath.EndsWith(".jpg") || photosPath.EndsWith(".jpeg") || photosPath.EndsWith(".png"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Imports MHT person files from ImportDirectory one by one. Each file is split into
        /// sections, turned into a Person, matched to any stored record, optionally renumbered,
        /// locked when already stored, saved and committed in its own transaction. A failure rolls
        /// back and reports that file only, and the loop goes on. A cancel answer stops the run
        /// after the current file.
        /// </summary>
        public void DoImport(DbConnection connection, bool isTest)
        {
            int progress = 0;
            int total = 0;
            string statusDisplay = "Starting Import";
            bool isCancelled = false;

            // Clearing here drops messages from earlier runs, CSV ones included, so the Completed
            // count uses only this run's errors.
            errors.Clear();

            DoUpdateEvent(progress, total, statusDisplay, Renronia.UpdateStatus.Busy, null, ref isCancelled);
            if (isCancelled) return;

            int fileCount = 0;
            List<String> files = Renronia.Toolkit.GetFileList(importDirectory, "*.mht", 100, ref fileCount);
            total = files.Count;
            SQLUtils.GetServerDateTime(connection);

            bool noMemory = false;

            foreach (String filePath in files)
            {
                progress++;
                // The whole file is read into memory, split into sections, and the buffer is
                // emptied right away so only the sections stay alive.
                StringBuilder fileText = new StringBuilder(File.ReadAllText(filePath));

                if (noMemory) GC.Collect();
                Image image = null;
                List<StringBuilder> sectionList = fileText.ToSections();
                fileText.Remove(0, fileText.Length);
                fileText = null;
                if (noMemory) GC.Collect();

                List<String> businessDataStrings;
                // GetImageList also hands back the non-image sections as text. Only the first
                // image is kept, as the tag for this file's progress event.
                List<Image> images = sectionList.GetImageList(out businessDataStrings);
                if (images.Count > 0)
                    image = images[0];

                // In test mode an error event is faked for status display only, when the clock's
                // millisecond is 0 to 10, so roughly 11 files in 1000 get one. The message is also
                // added to Errors, which lowers the Completed count.
                if (isTest)
                {
                    //Testing status messages only, not attual work
                    if (DateTime.Now.Millisecond <= 10)
                    {
                        statusDisplay = "some fake error \n\r testing \\n\\r \n\r Last Line lets make this line really really long really really long" +
                           "really really long" +
                           "really really long" +
                           "really really long" +
                           "really really long" +
                           "really really long" +
                           "really really long" +
                           "really really long";
                        errors.Add(statusDisplay);
                        DoUpdateEvent(progress, total, statusDisplay, Renronia.UpdateStatus.Error, null, ref isCancelled);
                    }
                }

                try
                {
                    bool success = false;
                    // One transaction per file: nothing from this file is kept unless it reaches
                    // Commit.
                    DbTransaction transaction = connection.BeginTransaction();
                    try
                    {
                        // Id record data is built only for real imports, so test runs skip every
                        // IdRecordData step below.
                        bool createIdRecordData = false;

                        if (!isTest)
                            createIdRecordData = true;

                        using (Person Person = Person.CreateFromMhtString(sectionList, createIdRecordData))
                        {
                            Person.UpdateFRData = PersonImport.UpdateLiveFRData;

                            // Once the Person is built, the section buffers are emptied and
                            // dropped to free memory before the database work starts.
                            foreach (var section in sectionList)
                            {
                                section.Remove(0, section.Length);
                            }
                            sectionList.Clear();
                            if (noMemory) GC.Collect();

                            // When the Person asks for it, the last-modified date comes from a
                            // file name with four dash-separated parts, read as
                            // name-year-month-day: "P-1-2-3" gives year 1, month 2, day 3. A name
                            // with another part count or with non-numeric parts leaves the date as
                            // is.
                            if (Person.ResetLastModifiedDate)
                            {
                                string suspectDateStr = System.IO.Path.GetFileNameWithoutExtension(filePath);
                                var suspectDateParts = suspectDateStr.Split('-');
                                if (suspectDateParts.Length == 4)
                                {
                                    if (int.TryParse(suspectDateParts[1], out int year) &&
                                        int.TryParse(suspectDateParts[2], out int month) &&
                                        int.TryParse(suspectDateParts[3], out int day))
                                    {
                                        // An impossible date, such as month 2 day 30, makes the
                                        // constructor throw. The empty catch then leaves both the
                                        // date and ResetLastModifiedDate unchanged.
                                        try
                                        {
                                            var lastModifiedDate = new DateTime(year, month, day);

                                            Person.LastModifiedDate = lastModifiedDate;
                                            Person.ResetLastModifiedDate = false;
                                        }
                                        catch
                                        {

                                        }
                                    }
                                }
                            }

                            // The category text "<Deleted>" is the only thing that marks a person
                            // inactive; every other category reactivates the person.
                            if (Person.Category == "<Deleted>")
                            {
                                Person.IsActive = false;
                            }
                            else
                            {
                                Person.IsActive = true;
                            }

                            // An empty GUID from this lookup means no stored person matched. That
                            // decides between the new-record path and the duplicate cleanup below.
                            Person.RecordID = Person.GetPersonGuid(connection, transaction, Person.CreatedByCustomerId, Person.PersonId);

                            if (!isTest)
                                Person.IdRecordData.RecordID = IdRecordData.GetIdRecordDataGuid(connection, transaction, Person.RecordID);

                            if (Person.RecordID.Equals(Guid.Empty))
                                Person.InDatabase = false;
                            else
                            {
                                // For an existing person, duplicate aliases, birthdates, groups
                                // and keywords are cleaned up inside the same transaction before
                                // saving.
                                Person.InDatabase = true;
                                Person.FixDuplicateAliases(connection, transaction);
                                Person.FixDuplicateBirthdates(connection, transaction);
                                Person.FixDuplicateGroups(connection, transaction);
                                Person.FixDuplicateKeywords(connection, transaction);
                            }

                            // Renumbering gives the person a new PersonId and copies it, with the
                            // customer id, onto the id record so both stay in step.
                            if (Renumber)
                            {
                                Person.ForceNewPersonId(connection, transaction);
                                Person.IdRecordData.DatabaseId = Person.CreatedByCustomerId;
                                Person.IdRecordData.PersonId = Person.PersonId;
                            }

                            bool isLocked = false;

                            // Only stored persons that are not Cid records are locked. A failed
                            // lock reports an error and skips to the next file.
                            if (Person.InDatabase && !Person.IsCid)
                            {
                                LockResult lockStatus = default;
                                string lockMessage = String.Empty;
                                if (!Person.Lock(connection, transaction, ref lockStatus, ref lockMessage))
                                {
                                    statusDisplay = "Error processing " + filePath + "\r\nCould not obtain lock\r\n" + lockMessage;

                                    DoUpdateEvent(progress, total, statusDisplay, Renronia.UpdateStatus.Error, null, ref isCancelled);
                                    // continue leaves the using and try blocks with success still
                                    // false, so the transaction is rolled back. The Imported event
                                    // and the cancel check are also skipped for this file.
                                    continue;
                                }
                                else
                                {
                                    isLocked = true;
                                }
                            }

                            try
                            {
                                // Test mode writes nothing here, yet it still runs the lookups and
                                // duplicate fixes above and commits them.
                                if (!isTest)
                                {
                                    if (Person.IdRecordData.RecordID.Equals(Guid.Empty))
                                        Person.IdRecordData.InDatabase = false;
                                    else
                                    {
                                        Person.IdRecordData.InDatabase = true;

                                        // For an id record that is already stored, the person's
                                        // existing template images are deleted before Save writes
                                        // the new data.
                                        Person.DeleteTemplateImages(connection, transaction, Person.RecordID);
                                    }

                                    // Both objects are flagged as modified so that Save writes
                                    // them.
                                    Person.IsModified = true;
                                    Person.IdRecordData.IsModified = true;
                                    Person.Save(connection, transaction, false);
                                }
                            }
                            finally
                            {
                                // The lock is released inside the same transaction, before commit
                                // or rollback, whether Save succeeded or threw.
                                if (isLocked)
                                {
                                    Person.Unlock(connection, transaction);
                                }
                            }
                        }

                        success = true;
                        // success is set before Commit, so the finally block rolls back only when
                        // an exception left the block early or a lock failed.
                        transaction.Commit();
                    }
                    finally
                    {
                        if (!success)
                        {
                            transaction.Rollback();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure for this file ends up here, Commit included. It is reported with
                    // the stack trace and the exception as the tag, is not added to Errors, and
                    // the loop continues.
                    statusDisplay = "Error processing " + filePath + "\n\r" + ex.Message + "\n\r" + ex.StackTrace;
                    DoUpdateEvent(progress, total, statusDisplay, Renronia.UpdateStatus.Error, ex, ref isCancelled);
                }

                // After each file, whether it succeeded or not, a Busy event reports the count so
                // far, and a cancel answer from it ends the loop.
                statusDisplay = "Imported " + progress.ToString() + " of " + total.ToString() + " (" + filePath + ")";

                DoUpdateEvent(progress, total, statusDisplay, Renronia.UpdateStatus.Busy, image, ref isCancelled);
                if (isCancelled)
                    break;
            }

            // Runs once after the loop, also when the run was cancelled.
            VisualCasinoToolkit.BumpAutoIncCounters(connection, null);

            if (!isCancelled)
            {
                // Success is reported only when the run was not cancelled. For example, 10 files
                // and 2 entries in Errors give "Completed 8 of 10".
                statusDisplay = "Completed " + (progress - errors.Count).ToString() + " of " + total.ToString();
                DoUpdateEvent(0, 0, statusDisplay, Renronia.UpdateStatus.Success, null, ref isCancelled);
            }
        }

        /// <summary>
        /// Runs the CSV import from importDirectory and blocks until it finishes. Its true or false
        /// result is dropped, so callers check Errors instead.
        /// </summary>
        public void DoImport(DbConnection connection, string importDirectory, bool isTesting)
        {
            DoCsvImport(connection, importDirectory).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Stores the directory and options in the instance fields, then runs the MHT import, which
        /// reads ImportDirectory and Renumber from them.
        /// </summary>
        public void DoImport(DbConnection connection, string importDirectory, bool forceUpdate, bool convertToJpeg, bool renumber, bool isTesting)
        {
            this.importDirectory = importDirectory;
            this.forceUpdate = forceUpdate;
            this.convertToJpeg = convertToJpeg;
            this.renumber = renumber;
            DoImport(connection, isTesting);
        }
    }


    /// <summary>
    /// Holds one photo for a person and builds the parameterized insert that stores it as a
    /// TemplateImages row.
    /// </summary>
    class PersonPhotoImportRecord
    {
        public Guid PersonGUID { get; set; }
        public Bitmap Image { get; set; }
        public int ImageId { get; set; }

        /// <summary>
        /// Returns the command without running it; the caller executes it. The image is stored as
        /// JPEG bytes whatever its source format.
        /// </summary>
        public DbCommand GetInsertSqlCommand(DbConnection connection)
        {
            string query = @"INSERT INTO [TemplateImages] ([TemplateID], [PersonGUID], [Image]) VALUES (@templateImageId, @templatePersonGUID, @image)";
            DbCommand dbCommand = connection.CreateCommand();
            dbCommand.CommandText = query;
            var compressionparam = dbCommand.CreateParameter();

            SQLUtils.AddParameter(dbCommand, "@image", BitmapToByteArray(Image), ParameterDirection.Input, DbType.Binary);
            SQLUtils.AddParameter(dbCommand, "@templatePersonGUID", PersonGUID, ParameterDirection.Input);
            SQLUtils.AddParameter(dbCommand, "@templateImageId", ImageId, ParameterDirection.Input);
            return dbCommand;
        }

        private byte[] BitmapToByteArray(Bitmap bitmap)
        {
            using var stream = new System.IO.MemoryStream();
            // The bitmap is encoded as JPEG into memory, and ToArray copies the written bytes into
            // a new array.
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
            return stream.ToArray();
        }
    }
}
