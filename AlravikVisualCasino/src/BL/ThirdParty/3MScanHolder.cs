/*
 * Holds the data read from a document scan: machine-readable code-line fields, AAMV licence
 * fields, RF chip fields, diagnostic lists and up to eight bitmaps, and offers merged views of
 * them. LoadFromZip fills an instance from a zip archive in two passes. It first populates the
 * fields from the MMMInfo.json entry, which clears earlier state, and then decodes each image
 * entry into a detached Bitmap. That order matters because the clear step drops the image
 * references. Accessors such as GetFirstNameList or GetDateOfBirthList combine the same value from
 * several sources into one trimmed, de-duplicated list, while GetImages can flip every bitmap once
 * by 180 degrees and adds images decoded from raw data-file bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GalnoBex.IO;
using Newtonsoft.Json;
using Ionic.Zip;
using Microsoft.Extensions.Logging;

namespace Alravik.VisualCasino.BL.ThirdParty
{
    /// <summary>
    /// Instances are filled either field by field or through LoadFromZip; the public fields double
    /// as the JSON shape that Json.NET populates by name, while the Bitmap fields are excluded from
    /// JSON and read from separate zip entries.
    /// </summary>
    public class _3MScanHolder
    {
        /// <summary>
        /// Not touched by Clear, so it keeps its value across loads unless the JSON sets it.
        /// </summary>
        public Guid PersonDocumentGuid = Guid.Empty;
        /// <summary>
        /// Set only by the LoadFromZip(string) overload; the stream overload leaves it as it was.
        /// </summary>
        public string originalFileName = "";
        public string scanPath = "";
        /// <summary>
        /// Private and without a JSON attribute, so Json.NET's default settings skip it during
        /// PopulateObject; in the shown code it is only ever assigned "N/A".
        /// </summary>
        string status = "N/A";
        /// <summary>
        /// Read by IsChecksumValid: 1 and -2 (warning) count as valid, -1 as invalid, and any other
        /// value, including the default 0, as valid. Clear does not reset it.
        /// </summary>
        public int checksum = 0;
        /// <summary>
        /// Treated as a bit field by IsSecurityCheckValid, which fails when either of the two
        /// lowest bits is set.
        /// </summary>
        public int securityCheck = 0;

        public string codeLine1 = "";
        public string codeLine2 = "";
        public string codeLine3 = "";
        public string codeLineSurname = "";
        public string codeLineForename = "";
        public string codeLineNationality = "";
        public string codeLineSex = "";
        /// <summary>
        /// Dates start as unset objects (-1 parts) rather than null, so AddDate and ToString always
        /// have an object to read.
        /// </summary>
        public _3MDate codeLineDateOfBirth = new _3MDate();
        public _3MDate codeLineExpiryDate = new _3MDate();
        public string codeLineDocumentNumber = "";
        public string codeLineDocumentType = "";

        public string aamvFullName = "";
        public string aamvLicenceNumber = "";
        public string aamvForename = "";
        public string aamvGivenNames = "";
        public string aamvMiddleName = "";
        public string aamvNameSuffix = "";
        public string aamvSurname = "";
        public string aamvAddressCity = "";
        public string aamvAddressCountry = "";
        public string aamvAddressPostalCode = "";
        public string aamvAddressState = "";
        public string aamvAddressStreet = "";
        public _3MDate aamvDateOfBirth = new _3MDate();
        public _3MDate aamvExpiryDate = new _3MDate();
        public _3MDate aamvIssueDate = new _3MDate();
        public string aamvEyeColour = "";
        public string aamvHairColour = "";
        public string aamvHeight = "";
        public string aamvSex = "";
        public string aamvShortSex = "";
        public string aamvWeight = "";

        public string airBaudRate = "";

        /// <summary>
        /// Excluded from JSON; LoadFromZip decodes each image from the zip entry whose name equals
        /// the field name exactly.
        /// </summary>
        [JsonIgnore]
        public Bitmap irImage = null;
        [JsonIgnore]
        public Bitmap visibleImage = null;
        [JsonIgnore]
        public Bitmap photoImage = null;
        [JsonIgnore]
        public Bitmap uvImage = null;
        [JsonIgnore]
        public Bitmap irImageRear = null;
        [JsonIgnore]
        public Bitmap visibleImageRear = null;
        [JsonIgnore]
        public Bitmap uvImageRear = null;
        [JsonIgnore]
        public Bitmap rfImage = null;
        /// <summary>
        /// Printed by ToString through its object overload, which falls back to the exception's own
        /// ToString.
        /// </summary>
        public Exception rfImageException = null;

        public int backKeyCorrectionCounter = 0;
        public string rFCodeline = "";
        public string rFSurname = "";
        public string rFForenames = "";
        public string rFNationality = "";
        public string rFSex = "";
        public _3MDate rFDateOfBirth = new _3MDate();
        public string rFDocNumber = "";
        public bool rFExpiredDocumentFlag = false;
        public _3MDate rFExpiryDate = new _3MDate();
        public string chipId = "";
        public List<string> validatedList = new List<string>();
        public List<string> validatedStateList = new List<string>();
        public List<string> fileInfoList = new List<string>();
        public string epcField = "";
        public string uhfManufacturerIDValue = "";
        public string uhfMaskDesignerIDValue = "";
        public string uhfModelNumberValue = "";
        public string uhfSerialNumberValue = "";
        public string bacStatus = "";
        public string sacStatus = "";
        public List<string> dataErrorList = new List<string>();
        public List<string> otherDataTypeList = new List<string>();
        /// <summary>
        /// Extra text data files keyed by name; ToString prints each key with its text.
        /// </summary>
        public Dictionary<string, string> dataFileStrings = new Dictionary<string, string>();
        /// <summary>
        /// Raw data-file contents; ToString prints only each array's length, and GetByteImages
        /// tries to decode every entry as an image.
        /// </summary>
        public Dictionary<string, byte[]> dataFileBytes = new Dictionary<string, byte[]>();
        public List<string> timingsList = new List<string>();
        public List<string> eventLogs = new List<string>();
        public List<string> errorLogs = new List<string>();
        public List<string> warningLogs = new List<string>();
        public List<string> messages = new List<string>();

        public string GetStatus()
        {
            return status;
        }

        //Checksum +1==valid, -1==invalid, -2==warning
        public bool IsValid(out bool isChecksumWarning)
        {
            // Both checks must pass; a checksum warning still counts as valid and is reported only
            // through isChecksumWarning.
            return IsChecksumValid(out isChecksumWarning) && IsSecurityCheckValid();
        }

        public bool IsChecksumValid(out bool isChecksumWarning)
        {
            // Cleared first so every return path leaves it defined; only the -2 branch sets it.
            isChecksumWarning = false;
            if (checksum == 1)
                return true;
            if (checksum == -1)
                return false;
            if (checksum == -2)
            {
                isChecksumWarning = true;
                return true;
            }
            // Any value other than 1, -1 or -2, such as the default 0, is treated as valid without
            // a warning.
            return true;
        }

        public bool IsSecurityCheckValid()
        {
            // Masks the two lowest bits: 4 & 3 = 0 passes, while 5 & 3 = 1 and 2 & 3 = 2 fail;
            // higher bits are ignored.
            return ((securityCheck & 3) == 0);
        }

        public List<string> GetLastNameList()
        {
            // Sources are added in a fixed order, AAMV first, then code line, then RF, so the
            // first entry comes from the first source that has a value; the AAMV name suffix is
            // placed in this list too.
            List<string> nameList = new List<string>();
            AddString(nameList, aamvSurname);
            AddString(nameList, aamvNameSuffix);
            AddString(nameList, codeLineSurname);
            AddString(nameList, rFSurname);
            return nameList;
        }

        public static void AddString(List<string> list, string value)
        {
            // Null and empty values are skipped, but a whitespace-only value passes this test and
            // is added as an empty string after trimming.
            if (string.IsNullOrEmpty(value))
                return;
            // Duplicates are detected on the trimmed value with ordinal, case-sensitive
            // comparison, so "SMITH " and "SMITH" merge but "Smith" and "SMITH" do not.
            if (list.Contains(value.Trim()))
                return;
            list.Add(value.Trim());
        }

        public List<string> GetFirstNameList()
        {
            List<string> nameList = new List<string>();
            AddString(nameList, aamvForename);
            AddString(nameList, aamvGivenNames);
            AddString(nameList, codeLineForename);
            AddString(nameList, rFForenames);
            return nameList;
        }

        public List<string> GetMiddleNameList()
        {
            List<string> nameList = new List<string>();
            AddString(nameList, aamvMiddleName);
            return nameList;
        }


        public static void AddDate(List<DateTime> list, _3MDate date)
        {
            // A null date, for example one set to null by the JSON, is ignored.
            if (date == null)
                return;
            int day = date.Day;
            int mon = date.Month;
            int yea = date.Year;
            // Unknown day or month parts fall back to 1, so a year-only date still yields a value:
            // Day -1, Month -1, Year 1985 becomes 1 January 1985. An unknown year drops the date
            // entirely.
            if (day <= 0)
                day = 1;
            if (mon <= 0)
                mon = 1;
            if (yea <= 0)
                return;
            // Parts outside the calendar, such as month 13 or 30 February, make the DateTime
            // constructor throw ArgumentOutOfRangeException, which is not caught here, unlike in
            // _3MDate.getDate.
            DateTime date1 = new DateTime(yea, mon, day);
            // Duplicates compare by DateTime value, so the same birth date from code line and chip
            // appears once.
            if (list.Contains(date1))
                return;
            list.Add(date1);
        }

        public List<DateTime> GetDateOfBirthList()
        {
            List<DateTime> dobList = new List<DateTime>();
            // Sources follow the same order as the name lists: AAMV, code line, then RF.
            AddDate(dobList, aamvDateOfBirth);
            AddDate(dobList, codeLineDateOfBirth);
            AddDate(dobList, rFDateOfBirth);
            return dobList;
        }

        public List<DateTime> GetExpiryDateList()
        {
            List<DateTime> list = new List<DateTime>();
            AddDate(list, aamvExpiryDate);
            AddDate(list, codeLineExpiryDate);
            AddDate(list, rFExpiryDate);
            return list;
        }
        public List<DateTime> GetIssueDateList()
        {
            List<DateTime> list = new List<DateTime>();
            AddDate(list, aamvIssueDate);
            return list;
        }

        public List<string> GetDocumentTypes()
        {
            List<string> list = new List<string>();
            // A fixed label stands for the AAMV source whenever a licence number is present,
            // placed ahead of any code-line document type.
            if (!string.IsNullOrEmpty(aamvLicenceNumber))
                AddString(list, "AAMV License");
            AddString(list, codeLineDocumentType);
            return list;
        }

        public List<string> GetDocumentNumbers()
        {
            List<string> list = new List<string>();
            // Licence number first, code-line number second; identical numbers collapse into one
            // entry.
            AddString(list, aamvLicenceNumber);
            AddString(list, codeLineDocumentNumber);
            return list;
        }

        public List<string> GetAddresses()
        {
            List<string> list = new List<string>();
            // Like the other single-source accessors below, this returns zero or one item, taken
            // from the AAMV fields only.
            AddString(list, aamvAddressStreet);
            return list;
        }

        public List<string> GetCities()
        {
            List<string> list = new List<string>();
            AddString(list, aamvAddressCity);
            return list;
        }

        public List<string> GetStates()
        {
            List<string> list = new List<string>();
            AddString(list, aamvAddressState);
            return list;
        }

        public List<string> GetZipCodes()
        {
            List<string> list = new List<string>();
            AddString(list, aamvAddressPostalCode);
            return list;
        }

        public List<string> GetHairColors()
        {
            List<string> list = new List<string>();
            AddString(list, aamvHairColour);
            return list;
        }

        public List<string> GetEyeColors()
        {
            List<string> list = new List<string>();
            AddString(list, aamvEyeColour);
            return list;
        }

        public List<string> GetHeights()
        {
            List<string> list = new List<string>();
            AddString(list, aamvHeight);
            return list;
        }

        public List<string> GetWeights()
        {
            List<string> list = new List<string>();
            AddString(list, aamvWeight);
            return list;
        }

        private void CopyImage(ref Bitmap destImage, ZipEntry entry)
        {
            // The entry is extracted into memory and rewound so Image.FromStream reads from the
            // start.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                entry.Extract(memoryStream);
                memoryStream.Position = 0;
                CopyImage(ref destImage, memoryStream);
            }
        }

        private void CopyImage(ref Bitmap destImage, Stream newStream)
        {
            // Any bitmap still held is disposed before replacement, releasing its GDI+ resources.
            if (destImage != null)
            {
                destImage.Dispose();
                destImage = null;
            }
            // An image from Image.FromStream needs its stream to stay open; copying it into a new
            // Bitmap and disposing the original leaves destImage independent of the stream, which
            // the caller disposes right after.
            using (Image img2 = Image.FromStream(newStream))
            {
                destImage = new Bitmap(img2);
            }
        }

        private void LoadFromJson(string jsonText)
        {
            // Clear runs before population so fields absent from the JSON revert to defaults
            // instead of keeping values from an earlier scan; it drops image references without
            // disposing them.
            Clear();
            try
            {
                // Json.NET writes matching public members onto this instance; JsonIgnore keeps the
                // Bitmap fields out.
                JsonConvert.PopulateObject(jsonText, this);
            }
            catch (Exception ex)
            {
                // Malformed JSON is logged at Debug level and swallowed, so the holder may end up
                // cleared or only partly filled and the caller gets no exception.
                GalnoBex.Logging.ApplicationLogs.AddLog("3MScanHolder: Exception", ex.Message + ": " + ex.StackTrace, LogLevel.Debug);
            }
        }

        public void LoadFromZip(FileStreamTemp tempStream)
        {
            // Reads the archive from the supplied stream; originalFileName is left unchanged.
            using (ZipFile zipFile = ZipFile.Read(tempStream))
            {
                LoadFromZip(zipFile);
            }
        }

        public void LoadFromZip(string fileName)
        {
            originalFileName = fileName;
            using (ZipFile zipFile = new ZipFile(fileName))
            {
                LoadFromZip(zipFile);
            }
        }

        public void LoadFromZip(ZipFile zipFile)
        {
            // Resetting the flag lets UpdateImages flip the freshly loaded bitmaps even if the
            // previous set had already been flipped.
            AlreadyInverted = false;
            var entries = zipFile.Entries;
            // First pass reads only the MMMInfo.json entry. It must come before the image pass
            // because LoadFromJson calls Clear, which nulls every image field; with more than one
            // such entry the last one wins.
            foreach (ZipEntry entry in entries)
            {
                // Entry names are compared exactly and case-sensitively, so a name inside a folder
                // does not match.
                if (entry.FileName.Equals("MMMInfo.json"))
                {
                    using (MemoryStream memStream = new MemoryStream())
                    {
                        entry.Extract(memStream);
                        memStream.Position = 0;
                        using (StreamReader sr = new StreamReader(memStream))
                        {
                            string jsonText = sr.ReadToEnd();
                            LoadFromJson(jsonText);
                        }
                    }
                }
            }

            // Second pass: each image entry replaces the field of the same name and other entries
            // are ignored; a missing entry leaves that field as it was, which is null after a JSON
            // load.
            foreach (ZipEntry entry in entries)
            {
                if (entry.FileName.Equals("irImage"))
                    CopyImage(ref irImage, entry);
                if (entry.FileName.Equals("visibleImage"))
                    CopyImage(ref visibleImage, entry);
                if (entry.FileName.Equals("photoImage"))
                    CopyImage(ref photoImage, entry);
                if (entry.FileName.Equals("uvImage"))
                    CopyImage(ref uvImage, entry);
                if (entry.FileName.Equals("irImageRear"))
                    CopyImage(ref irImageRear, entry);
                if (entry.FileName.Equals("visibleImageRear"))
                    CopyImage(ref visibleImageRear, entry);
                if (entry.FileName.Equals("uvImageRear"))
                    CopyImage(ref uvImageRear, entry);
                if (entry.FileName.Equals("rfImage"))
                    CopyImage(ref rfImage, entry);
            }
        }

        /// <summary>
        /// When true, GetImages flips every held bitmap by 180 degrees the first time it runs after
        /// a load.
        /// </summary>
        public bool InvertImages { get; set; }
        /// <summary>
        /// Guards against flipping twice, since RotateNoneFlipXY applied again restores the
        /// original orientation; only LoadFromZip(ZipFile) resets it.
        /// </summary>
        bool AlreadyInverted { get; set; }
        public void UpdateImages()
        {
            if (!InvertImages)
                return;
            // A later call after a flip returns here, so repeated GetImages calls keep a stable
            // orientation.
            if (InvertImages && AlreadyInverted)
                return;
            // Bitmaps are flipped in place, so callers already holding these references see the
            // change; images from GetByteImages are created afresh and are not flipped.
            if (irImage != null)
                irImage.RotateFlip(RotateFlipType.RotateNoneFlipXY);
            if (visibleImage != null)
                visibleImage.RotateFlip(RotateFlipType.RotateNoneFlipXY);
            if (photoImage != null)
                photoImage.RotateFlip(RotateFlipType.RotateNoneFlipXY);
            if (uvImage != null)
                uvImage.RotateFlip(RotateFlipType.RotateNoneFlipXY);
            if (irImageRear != null)
                irImageRear.RotateFlip(RotateFlipType.RotateNoneFlipXY);
            if (visibleImageRear != null)
                visibleImageRear.RotateFlip(RotateFlipType.RotateNoneFlipXY);
            if (uvImageRear != null)
                uvImageRear.RotateFlip(RotateFlipType.RotateNoneFlipXY);
            if (rfImage != null)
                rfImage.RotateFlip(RotateFlipType.RotateNoneFlipXY);
            AlreadyInverted = true;
        }

        public List<Image> GetImages(bool includeIR, bool includeUV)
        {
            if (InvertImages)
                UpdateImages();

            List<Image> imageList = new List<Image>();
            // Order is front IR, visible, photo, UV, then rear IR, visible, UV, then the RF image;
            // IR and UV images are filtered by the flags, while visible, photo and RF images are
            // always included when present.
            if (includeIR && (irImage != null))
                imageList.Add(irImage);
            if (visibleImage != null)
                imageList.Add(visibleImage);
            if (photoImage != null)
                imageList.Add(photoImage);
            if (includeUV && (uvImage != null))
                imageList.Add(uvImage);
            if (includeIR && (irImageRear != null))
                imageList.Add(irImageRear);
            if (visibleImageRear != null)
                imageList.Add(visibleImageRear);
            if (includeUV && (uvImageRear != null))
                imageList.Add(uvImageRear);
            if (rfImage != null)
                imageList.Add(rfImage);
            // Images decoded from the data-file bytes are appended only when both IR and UV are
            // requested.
            if (includeUV && includeIR)
                imageList.AddRange(GetByteImages());
            // The list holds the holder's own Bitmap instances, so disposing an entry disposes the
            // field.
            return imageList;
        }

        public List<Image> GetImages()
        {
            if (InvertImages)
                UpdateImages();

            List<Image> imageList = new List<Image>();
            if (irImage != null)
                imageList.Add(irImage);
            if (visibleImage != null)
                imageList.Add(visibleImage);
            if (photoImage != null)
                imageList.Add(photoImage);
            if (uvImage != null)
                imageList.Add(uvImage);
            if (irImageRear != null)
                imageList.Add(irImageRear);
            if (visibleImageRear != null)
                imageList.Add(visibleImageRear);
            if (uvImageRear != null)
                imageList.Add(uvImageRear);
            if (rfImage != null)
                imageList.Add(rfImage);
            // Unlike the filtered overload, byte images are always appended here, each decoded
            // anew on every call.
            imageList.AddRange(GetByteImages());
            return imageList;
        }

        public override string ToString()
        {
            // Builds one "title: value" line per field; overload resolution picks the form, so
            // images print only whether they exist.
            string str = ToString("Status", status);
            str += ToString("codeLine1", codeLine1);
            str += ToString("codeLine2", codeLine2);
            str += ToString("codeLine3", codeLine3);
            str += ToString("codeLineSurname", codeLineSurname);
            str += ToString("codeLineForename", codeLineForename);
            str += ToString("codeLineNationality", codeLineNationality);
            str += ToString("codeLineSex", codeLineSex);
            // The object overload applies here, printing getDate(), which gives DateTime.MinValue
            // for an unset or impossible date.
            str += ToString("codeLineDateOfBirth", codeLineDateOfBirth);
            str += ToString("codeLineExpiryDate", codeLineExpiryDate);
            str += ToString("codeLineDocumentNumber", codeLineDocumentNumber);
            str += ToString("codeLineDocumentType", codeLineDocumentType);
            str += ToString("irImage", irImage);
            str += ToString("visibleImage", visibleImage);
            str += ToString("photoImage", photoImage);
            str += ToString("uvImage", uvImage);
            str += ToString("irImageRear", irImageRear);
            str += ToString("visibleImageRear", visibleImageRear);
            str += ToString("uvImageRear", uvImageRear);
            str += ToString("rfImage", rfImage);
            str += ToString("rfImageException", rfImageException);
            str += ToString("airBaudRate", airBaudRate);
            str += ToString("backKeyCorrectionCounter", backKeyCorrectionCounter);
            str += ToString("rFCodeline", rFCodeline);
            str += ToString("rFSurname", rFSurname);
            str += ToString("rFForenames", rFForenames);
            str += ToString("rFNationality", rFNationality);
            str += ToString("rFSex", rFSex);
            str += ToString("rFDateOfBirth", rFDateOfBirth);
            str += ToString("rFDocNumber", rFDocNumber);
            str += ToString("chipId", chipId);
            str += ToString("validatedList", validatedList);
            str += ToString("validatedStateList", validatedStateList);
            str += ToString("fileInfoList", fileInfoList);
            str += ToString("epcField", epcField);
            str += ToString("uhfManufacturerIDValue", uhfManufacturerIDValue);
            str += ToString("uhfMaskDesignerIDValue", uhfMaskDesignerIDValue);
            str += ToString("uhfModelNumberValue", uhfModelNumberValue);
            str += ToString("uhfSerialNumberValue", uhfSerialNumberValue);
            str += ToString("bacStatus", bacStatus);
            str += ToString("sacStatus", sacStatus);
            str += ToString("dataErrorList", dataErrorList);
            str += ToString("otherDataTypeList", otherDataTypeList);
            // Each text data file prints as its own dataFileStrings line with key and content.
            foreach (string text in dataFileStrings.Keys)
            {
                str += ToString("dataFileStrings", text + ": " + dataFileStrings[text]);
            }
            foreach (string text2 in dataFileBytes.Keys)
            {
                // Byte data files print only their length, not their content.
                str += ToString("dataFileBytes", text2 + ": " + dataFileBytes[text2].Length.ToString());
            }

            str += ToString("timingsList", timingsList);
            str += ToString("eventLogs", eventLogs);
            str += ToString("errorLogs", errorLogs);
            str += ToString("warningLogs", warningLogs);
            str += ToString("messages", messages);
            return str;
        }

        private string ToString(string title, string value)
        {
            // Lines end with CR LF.
            return title + ": " + value + "\r\n";
        }

        /// <summary>
        /// Bitmap arguments bind here rather than to the object overload because Image is the more
        /// specific match.
        /// </summary>
        private string ToString(string title, Image img)
        {
            if (img == null)
                return ToString(title, "No Image");
            return ToString(title, "Has Image");
        }

        private string ToString(string title, object obj)
        {
            if (obj == null)
                return ToString(title, "No Object");
            return ToString(title, obj.ToString());
        }

        private string ToString(string title, List<string> items)
        {
            // Lists print a header line with an empty value, then one line per item that repeats
            // the title; a two-item list gives three lines, an empty list only the header.
            string result = ToString(title, "");
            foreach (string item in items)
                result += ToString(title, item);
            return result;
        }

        public List<Image> GetByteImages()
        {
            List<Image> images = new List<Image>();
            // Every entry is tried as an image; entries in an unsupported format throw and are
            // skipped.
            foreach (string key in dataFileBytes.Keys)
            {
                try
                {
                    // The stream is not disposed because an Image from Image.FromStream needs its
                    // stream to stay open for the image's lifetime.
                    MemoryStream memStream = new MemoryStream();
                    memStream.Write(dataFileBytes[key], 0, dataFileBytes[key].Length);
                    memStream.Position = 0;
                    Image testImage = Image.FromStream(memStream);
                    images.Add(testImage);
                }
                catch (Exception ex)
                {
                    // Decoding failures are logged at Debug level and do not stop the other
                    // entries.
                    GalnoBex.Logging.ApplicationLogs.AddLog("3MScanHolder", ex.Message + " : " + ex.StackTrace, LogLevel.Debug);
                }
            }
            return images;
        }

        void Clear()
        {
            // Resets the same defaults as the field initialisers, but only for the code-line,
            // image, RF and diagnostic fields; the AAMV fields, checksum, securityCheck,
            // PersonDocumentGuid, file names, rFExpiredDocumentFlag and rFExpiryDate keep their
            // values.
            status = "N/A";
            codeLine1 = "";
            codeLine2 = "";
            codeLine3 = "";
            codeLineSurname = "";
            codeLineForename = "";
            codeLineNationality = "";
            codeLineSex = "";
            codeLineDateOfBirth = new _3MDate();
            codeLineExpiryDate = new _3MDate();
            codeLineDocumentNumber = "";
            codeLineDocumentType = "";

            // Image references are dropped without Dispose, so bitmaps still referenced elsewhere
            // stay usable.
            irImage = null;
            visibleImage = null;
            photoImage = null;
            uvImage = null;
            irImageRear = null;
            visibleImageRear = null;
            uvImageRear = null;
            rfImage = null;
            rfImageException = null;

            airBaudRate = "";

            backKeyCorrectionCounter = 0;
            rFCodeline = "";
            rFSurname = "";
            rFForenames = "";
            rFNationality = "";
            rFSex = "";
            rFDateOfBirth = new _3MDate();
            rFDocNumber = "";
            chipId = "";
            // Collections are replaced with new instances rather than cleared, so lists handed out
            // earlier keep their old contents.
            validatedList = new List<string>();
            validatedStateList = new List<string>();
            fileInfoList = new List<string>();
            epcField = "";
            uhfManufacturerIDValue = "";
            uhfMaskDesignerIDValue = "";
            uhfModelNumberValue = "";
            uhfSerialNumberValue = "";
            bacStatus = "";
            sacStatus = "";
            dataErrorList = new List<string>();
            otherDataTypeList = new List<string>();
            dataFileStrings = new Dictionary<string, string>();
            dataFileBytes = new Dictionary<string, byte[]>();
            timingsList = new List<string>();
            eventLogs = new List<string>();
            errorLogs = new List<string>();
            warningLogs = new List<string>();
            messages = new List<string>();
        }
    }

    /// <summary>
    /// Holds a date as three separate parts with -1 meaning unknown, so partial dates such as
    /// year-only can be stored.
    /// </summary>
    public class _3MDate
    {
        public int Day = -1;
        public int Month = -1;
        public int Year = -1;

        public DateTime getDate()
        {
            // A negative year means no date; Year 0 passes this test but fails in the constructor
            // below and also yields MinValue.
            if (Year < 0)
                return DateTime.MinValue;
            // Any invalid part, including an unset day or month of -1, makes the constructor
            // throw. This returns MinValue where AddDate would substitute 1: Day -1, Month 6, Year
            // 1990 gives MinValue here but 1 June 1990 there.
            try
            {
                return new DateTime(Year, Month, Day);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        public override string ToString()
        {
            // Formats with the current culture; an unknown date prints as DateTime.MinValue.
            return getDate().ToString();
        }
    }


}
