/*
 * Implements a file-backed gallery. A settings XML names an image folder, a reference XML file and
 * an enrolment file, and the reference file lists every entry with its face rectangles and stored
 * face image paths. The constructor reads or creates the settings, creates the image folder, then
 * creates the wrapper and loads or creates the reference file. Add, RemoveAt and EntryCount all
 * work by index, so the order of Entry nodes must match the order of the wrapper's subjects. Add
 * undoes both sides if writing the XML fails.
 */
using System.Xml;
using System.IO;
using Alravik.FRInterfaces;
using GalnoBex.Xml;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace Alravik.ProgenyFRestfull
{
    public class ProgenyFaceGalleryLoader : ProgenyFaceGallery
    {
		/// <summary>
		/// Template for a new settings file; LoadIntoXml fills its four elements.
		/// </summary>
		const string BaseXml =
"<?xml version='1.0' encoding='utf-8'?>\r\n" +
"<FRSettings>\r\n" +
"	<FRSDK></FRSDK>\r\n" +
"	<ImageFolder></ImageFolder>\r\n" +
"	<ReferenceFile></ReferenceFile>\r\n" +
"	<EnrolmentFile></EnrolmentFile>\r\n" +
"</FRSettings>\r\n";

        /// <summary>
        /// Empty reference document, used when the reference file does not exist.
        /// </summary>
        const string RefBaseXml =
"<?xml version='1.0' encoding='utf-8'?>\r\n" +
"<Entries>	\r\n" +
"</Entries>\r\n";

		string imageFolder = "";
		string referenceFile = "";
		/// <summary>
		/// Its path is written to and read from the settings file, but nothing in this class reads
		/// or writes the enrolment file itself.
		/// </summary>
		string enrollmentFile = "";

        public ProgenyFaceGalleryLoader(string loaderXmlFile) :
            base(false)
        {
            // For a missing settings file, all paths are derived from the file's name and new
            // settings are saved; otherwise the paths are read from the file.
            if (!File.Exists(loaderXmlFile))
            {
                string dir = Path.GetFullPath(loaderXmlFile);
                string fileName = Path.GetFileNameWithoutExtension(loaderXmlFile);
                string ext = Path.GetFileName(loaderXmlFile);
                // Example: for C:\data\gal.xml, ext holds gal.xml and tempStr is C:\data\. That
                // gives imageFolder C:\data\gal_IMG, the reference file
                // C:\data\gal_IMG\gal_REF.xml and the enrolment file
                // C:\data\gal_IMG\gal_ENROL.gal.
                string tempStr = dir.Substring(0, dir.Length - ext.Length);
                imageFolder = tempStr + fileName + "_IMG";
                referenceFile = imageFolder + @"\" + fileName + @"_REF.xml";
                enrollmentFile = imageFolder + @"\" + fileName + @"_ENROL.gal";

                XmlDocument brandNewXml = LoadIntoXml();

                brandNewXml.Save(loaderXmlFile);
            }
            else
            {
				FromXml(loaderXmlFile);
           }

            // The folder must exist before LoadFromReferenceFile, which may save the reference
            // file inside it.
            if (!Directory.Exists(imageFolder))
            {
                Directory.CreateDirectory(imageFolder);
            }

            // Created only now, because the base constructor was passed false.
            InitWrapper();

            LoadFromReferenceFile();
        }

		/// <summary>
		/// Loads the reference file, or creates it from RefBaseXml and saves it straight away.
		/// </summary>
		private void LoadFromReferenceFile()
		{
			refXmlDoc = new XmlDocument();

            if (File.Exists(referenceFile))
            {
                refXmlDoc.Load(referenceFile);
            }
            else
            {
                refXmlDoc.LoadXml(RefBaseXml);
                refXmlDoc.Save(referenceFile);
            }
		}

        public override void Add(IFaceGalleryEntry entry)
        {
            // IDs are assigned only when DatabaseID is 0 and entries already exist. Example: a
            // last Entry with EntryID 7 gives the new entry DatabaseID and EntryID 8. In an empty
            // gallery the entry keeps 0.
            if (entry.DatabaseID == 0)
            {
                XmlNodeList entryNodeList = refXmlDoc.SelectNodes("//Entry");

                if (entryNodeList.Count != 0)
                {
                    XmlNode lastEntry = entryNodeList[entryNodeList.Count - 1];

                    if (lastEntry != null)
                    {
                        entry.DatabaseID = int.Parse(lastEntry.Attributes["EntryID"].Value) + 1;
                        entry.EntryID = entry.DatabaseID;
                    }
                }
            }

			// Index of the new entry in both lists, taken from the XML count before either side
			// changes.
			int newIndex = EntryCount;
			base.Add(entry);
            try
            {
                AddXmlEntry(entry);
            }
            catch
            {
                // Keep the XML entries and the wrapper's subjects in the same order.
                if (EntryCount > newIndex)
                {
                    // If AddXmlEntry had already appended the node, for example when the final
                    // save fails, the node is removed before the wrapper subject is.
                    XmlNode addedNode = refXmlDoc.SelectNodes("//Entry")[newIndex];
                    addedNode.ParentNode.RemoveChild(addedNode);
                }
                base.RemoveAt(newIndex);
                throw;
            }
        }

        /// <summary>
        /// Returns the EntryID of the last Entry node rather than searching for the largest value,
        /// or 0 when there are no entries.
        /// </summary>
        public int MaxEntryID
        {
            get
            {
                XmlNodeList entryNodeList = refXmlDoc.SelectNodes("//Entry");

                if (entryNodeList.Count == 0)
                    return 0;

                XmlNode lastEntry = entryNodeList[entryNodeList.Count - 1];

                if (lastEntry == null)
                    return 0;

                return int.Parse(lastEntry.Attributes["EntryID"].Value);
            }
        }

        /// <summary>
        /// Counts XML Entry nodes, not wrapper subjects.
        /// </summary>
        public override int EntryCount
        {
            get
            {
                return refXmlDoc.SelectNodes("//Entry").Count;
            }
        }

        /// <summary>
        /// The removal is not saved here; the reference file on disk changes only at the next save
        /// in AddXmlEntry.
        /// </summary>
        public override void RemoveAt(int index)
        {
            XmlNode entryNode = refXmlDoc.SelectNodes("//Entry")[index];
            entryNode.ParentNode.RemoveChild(entryNode);
			
            base.RemoveAt(index);
        }

        /// <summary>
        /// Rebuilds an entry from its XML node with only the IDs, the name, the face rectangles and
        /// the image paths; Score stays 0 and FaceImage is null. An out-of-range index yields a
        /// null node, and the indexer then returns null.
        /// </summary>
        public override IFaceGalleryEntry this[int index]
        {
            get
            {
                XmlNode entryNode = refXmlDoc.SelectNodes("//Entry")[index];

                if (entryNode == null)
                    return null;

                ProgenyFaceGalleryEntry entry = new ProgenyFaceGalleryEntry();

                entry.DatabaseID = int.Parse(entryNode.Attributes["DatabaseID"].Value);
                entry.EntryID = int.Parse(entryNode.Attributes["EntryID"].Value);
                entry.Name = entryNode.Attributes["Name"].Value;

                foreach (XmlNode faceDataNode in entryNode.SelectNodes("FaceData"))
                {
                    ProgenyFaceData faceData = new ProgenyFaceData(faceDataNode);
                    entry.Add(faceData);
                }

                return entry;
            }
        }

        /// <summary>
        /// Builds the Entry node and writes each non-null face's rectangle. Each crop is saved as a
        /// JPEG at imageFolder\{EntryID}_{Name}\{i}.jpg, and then the node is appended and the
        /// whole reference file saved. Example: EntryID 8, Name Ann, second face gives
        /// gal_IMG\8_Ann\1.jpg.
        /// </summary>
        private void AddXmlEntry(IFaceGalleryEntry entry)
        {
            XmlElement eElem = refXmlDoc.CreateElement("Entry");
            XmlAttribute dbAttr = refXmlDoc.CreateAttribute("DatabaseID");
            XmlAttribute eAttr = refXmlDoc.CreateAttribute("EntryID");
            XmlAttribute nAttr = refXmlDoc.CreateAttribute("Name");

            dbAttr.Value = entry.DatabaseID.ToString();
            eAttr.Value = entry.EntryID.ToString();
            nAttr.Value = entry.Name;

            eElem.Attributes.Append(dbAttr);
            eElem.Attributes.Append(eAttr);
            eElem.Attributes.Append(nAttr);

            for (int i=0; i<entry.FaceDataCount; i++)
            {
                var fd = entry[i];

                // Create a face data element
                if (fd != null)
                {
                    XmlElement fElem = refXmlDoc.CreateElement("FaceData");
                    XmlAttribute frXAttr = refXmlDoc.CreateAttribute("FaceRectX");
                    XmlAttribute frYAttr = refXmlDoc.CreateAttribute("FaceRectY");
                    XmlAttribute frWAttr = refXmlDoc.CreateAttribute("FaceRectWidth");
                    XmlAttribute frHAttr = refXmlDoc.CreateAttribute("FaceRectHeight");

                    frXAttr.Value = fd.FaceRect.X.ToString();
                    frYAttr.Value = fd.FaceRect.Y.ToString();
                    frWAttr.Value = fd.FaceRect.Width.ToString();
                    frHAttr.Value = fd.FaceRect.Height.ToString();
                    
                    fElem.Attributes.Append(frXAttr);
                    fElem.Attributes.Append(frYAttr);
                    fElem.Attributes.Append(frWAttr);
                    fElem.Attributes.Append(frHAttr);

    
                    using (var img = fd.GetFaceImage())
                    {
                        // get directory for storage of faceData
                        string directory = imageFolder + @"\" + entry.EntryID.ToString() + "_" + entry.Name;

                        // check directory does exist
                        if (!Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        // get the name of the file to be saved as
                        string fileName = directory + @"\" + i.ToString() + ".jpg";

                        XmlAttribute fileNameAttr = refXmlDoc.CreateAttribute("ImageFile");
                        fileNameAttr.Value = fileName;

                        fElem.Attributes.Append(fileNameAttr);

                        using (var fs = File.Create(fileName)) img.Save(fs, ImageFormat.Jpeg);

                        // Other IFaceData types get the file path only in the XML.
                        if (fd is ProgenyFaceData)
                        {
                            (fd as ProgenyFaceData).ImageFile = fileName;
                        }
                    }
                    eElem.AppendChild(fElem);
                }
            }

            refXmlDoc.DocumentElement.AppendChild(eElem);
            refXmlDoc.Save(referenceFile);
        }

		/// <summary>
		/// Builds the settings document from BaseXml and the current path fields, with Progeny as
		/// the SDK name.
		/// </summary>
		private XmlDocument LoadIntoXml()
		{
			XmlDocument newXml = new XmlDocument();
			newXml.LoadXml(BaseXml);

			newXml.SelectSingleNode("//FRSDK").InnerXml = "Progeny";
			newXml.SelectSingleNode("//ImageFolder").InnerXml = imageFolder;
			newXml.SelectSingleNode("//ReferenceFile").InnerXml = referenceFile;
			newXml.SelectSingleNode("//EnrolmentFile").InnerXml = enrollmentFile;

			return newXml;
		}

		/// <summary>
		/// Reads the three paths back from an existing settings file; the FRSDK element is not
		/// checked.
		/// </summary>
		private void FromXml(string xmlFile)
		{
            XmlDocument doc = new XmlDocument();

            doc.Load(xmlFile);

            imageFolder = doc.SelectSingleNode("//ImageFolder").InnerXml;
            referenceFile = doc.SelectSingleNode("//ReferenceFile").InnerXml;
            enrollmentFile = doc.SelectSingleNode("//EnrolmentFile").InnerXml;
		}

		/// <summary>
		/// Created by LoadFromReferenceFile during construction; every entry operation reads it.
		/// </summary>
		XmlDocument refXmlDoc;
    }
}
