/*
 * Parses MIME-style multipart text held in StringBuilders. ToSections cuts the whole text into
 * sections at the boundary named in its boundary="..." header. Each section is then read as Name:
 * Value header lines, followed by a blank line and a body. The property getters and
 * GetContent/GetContentSB read a section's headers and body. The extractors built on them pick
 * sections by Content-Type and decode the Base64 body into images, streams, record data or
 * template images, or load it as XML. Searching goes through the chunked IndexOf and Split rather
 * than turning the whole StringBuilder into one string, and the XML helpers convert element names
 * between a spaced form and a form without spaces.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Xml;
using System.IO;
using Renronia;
using Renronia.Data;
using System.ComponentModel;
using System.Drawing.Imaging;
using GalnoBex.Utils;
using GalnoBex.Logging;

namespace Alravik.VisualCasino.BL
{
    public static class MhtHelper
    {
        /// <summary>
        /// Header names looked up in each section; GetPropertyValue matches them exactly and
        /// case-sensitively.
        /// </summary>
        public const string crcHeader = "CRC";
        public const string contentTypeHeader = "Content-Type";
        public const string imageNumberHeader = "ImageNumber";
        public const string imageTitleHeader = "ImageTitle";

        /// <summary>
        /// Reads at most the first 25 lines of the section, each cut to 500 characters and trimmed
        /// by Split, and stops at the first blank line, which ends the header block. Lines without
        /// a colon are skipped, and the name is the text before the first colon, so Content-Type:
        /// image/jpeg gives Content-Type.
        /// </summary>
        public static List<string> GetPropertyNames(StringBuilder mhtSectionString)
        {
            List<string> propertyNames = new List<string>();
            List<StringBuilder> strArr = Split("\n", mhtSectionString, 500, 25);
            for (int i = 0; i < strArr.Count; i++)
            {
                string str = strArr[i].ToString();
                try
                {
                    if (str.Trim().Equals(""))
                        break;
                    int index = str.IndexOf(":");
                    if (index >= 0)
                    {
                        string name = str.Substring(0, index);
                        propertyNames.Add(name.Trim());
                    }
                }
                finally
                {
                    // Only drops the references to each line so the text can be collected; the
                    // list itself is cleared before returning.
                    str = null;
                    strArr[i] = null;
                }
            }
            strArr.Clear();
            return propertyNames;
        }

        /// <summary>
        /// Same scan, limits and stop rule as GetPropertyNames, returning each name as a
        /// StringBuilder.
        /// </summary>
        public static List<StringBuilder> GetPropertyNamesSB(StringBuilder mhtSectionString)
        {
            List<StringBuilder> names = new List<StringBuilder>();
            List<StringBuilder> strArr = Split("\n", mhtSectionString, 500, 25);
            for (int i = 0; i < strArr.Count; i++)
            {
                string str = strArr[i].ToString();
                try
                {
                    if (str.Trim().Equals(""))
                        break;
                    int index = str.IndexOf(":");
                    if (index >= 0)
                    {
                        StringBuilder name = new StringBuilder(str.Substring(0, index).Trim());
                        names.Add(name);
                    }
                }
                finally
                {
                    str = null;
                    strArr[i] = null;
                }
            }
            strArr.Clear();
            return names;
        }
        /// <summary>
        /// Uses the same lines, stop rule and colon test as GetPropertyNames, so the value at
        /// position i belongs to the name at position i. The value is everything after the first
        /// colon, trimmed, so X: a:b gives a:b.
        /// </summary>
        public static List<string> GetPropertyValues(StringBuilder mhtSectionString)
        {
            List<string> propertyValues = new List<string>();
            List<StringBuilder> strArr = Split("\n", mhtSectionString, 500, 25);
            for (int i = 0; i < strArr.Count; i++)
            {
                string str = strArr[i].ToString();
                try
                {
                    if (str.Trim().Equals(""))
                        break;
                    int index = str.IndexOf(":");
                    if (index >= 0)
                    {
                        string value = str.Substring(index + 1);
                        propertyValues.Add(value.Trim());
                    }
                }
                finally
                {
                    str = null;
                    strArr[i] = null;
                }
            }
            strArr.Clear();
            return propertyValues;
        }

        /// <summary>
        /// Runs the name and value scans and pairs them by position; a missing header gives an
        /// empty string, and when a name repeats the first occurrence wins.
        /// </summary>
        public static string GetPropertyValue(StringBuilder mhtSectionString, string propertyName)
        {
            List<string> names = GetPropertyNames(mhtSectionString);
            List<string> values = GetPropertyValues(mhtSectionString);

            int index = names.IndexOf(propertyName);
            if (index < 0) return "";
            return values[index];
        }

        /// <summary>
        /// Finds the first occurrence of the last header name in the section, then the next newline
        /// after it, and returns everything from that newline to the end, untrimmed. With no
        /// headers, names[Count - 1] throws, and a failed search passes -1 into IndexOf, whose
        /// ToString call then throws; the catch turns both cases into an empty string.
        /// </summary>
        public static string GetContent(StringBuilder mhtSectionString)
        {
            List<string> names = GetPropertyNames(mhtSectionString);
            try
            {
                int index = IndexOf(names[names.Count - 1], 0, mhtSectionString);
                index = IndexOf("\n", index, mhtSectionString);
                return mhtSectionString.ToString(index, mhtSectionString.Length - index);
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Same lookup as GetContent, but the body is trimmed, which drops the blank separator line
        /// and surrounding whitespace before Base64 decoding or XML parsing.
        /// </summary>
        public static StringBuilder GetContentSB(StringBuilder mhtSectionString)
        {
            List<StringBuilder> names = GetPropertyNamesSB(mhtSectionString);
            try
            {
                int index = IndexOf(names[names.Count - 1].ToString(), 0, mhtSectionString);
                index = IndexOf("\n", index, mhtSectionString);
                return new StringBuilder(mhtSectionString.ToString(index, mhtSectionString.Length - index).Trim());
            }
            catch
            {
                return new StringBuilder("");
            }
        }
        /// <summary>
        /// Searches the StringBuilder in 1000-character windows, turning one window at a time into
        /// a string, compares ordinally, and returns the absolute position or -1. Each window
        /// starts boundry.Length characters before the previous one ended, so a match across a
        /// window edge is still found: for a 10-character target the windows start at 0, 990, 1980
        /// and so on.
        /// </summary>
        public static int IndexOf(string boundry, int startIndex, StringBuilder source)
        {
            int blockSize = 1000;
            int strLen = boundry.Length;
            int index = startIndex;

            // A startIndex at or past the end returns -1 without searching.
            while (index < source.Length)
            {
                string str;
                if (index + blockSize <= source.Length)
                    str = source.ToString(index, blockSize);
                else
                    str = source.ToString(index, source.Length - index);

                int foundIndex = str.IndexOf(boundry, 0, StringComparison.Ordinal);
                if (foundIndex >= 0)
                {
                    foundIndex = foundIndex + index;
                    return foundIndex;
                }

                index += blockSize - strLen;
            }

            return -1;
        }
        /// <summary>
        /// Cuts source at each separator and trims every piece. A maxLength above zero truncates a
        /// piece before it is trimmed, a maxLines above zero stops once that many pieces are
        /// collected, and zero means no limit for either. Lines a, b, an empty line and c give four
        /// pieces, the third one empty. Text ending in the separator gives a final empty piece, and
        /// an empty source gives one empty piece.
        /// </summary>
        public static List<StringBuilder> Split(string seperator, StringBuilder source, int maxLength, int maxLines)
        {
            List<StringBuilder> ret = new List<StringBuilder>();
            int startIndex = 0;
            do
            {
                StringBuilder str = new StringBuilder("");
                int index = IndexOf(seperator, startIndex, source);

                if (index < 0)
                {
                    int length = source.Length - startIndex;
                    if (maxLength < length && maxLength > 0)
                        length = maxLength;
                    ret.Add(new StringBuilder(source.ToString(startIndex, length).Trim()));
                    break;
                }
                else
                {
                    int length = index - startIndex;
                    if (maxLength < length && maxLength > 0)
                        length = maxLength;
                    ret.Add(new StringBuilder(source.ToString(startIndex, length).Trim()));
                }
                // Moves past the whole separator so the next search starts after it; the maxLines
                // check comes only at the loop end, so with a limit of 25 nothing past the 25th
                // piece is read.
                startIndex = index + seperator.Length;
            }
            while (ret.Count < maxLines || maxLines <= 0);
            return ret;
        }

        /// <summary>
        /// Takes the text between boundary=" and the next quote, prefixes it with --, and splits
        /// the whole text on that marker without limits. Each piece is trimmed, so a section starts
        /// directly with its first header line. The preamble before the first boundary and the tail
        /// after the closing marker also come back as pieces, but the extractors skip them because
        /// they carry none of the Content-Type values they test. Text without a boundary header
        /// gives an empty list.
        /// </summary>
        public static List<StringBuilder> ToSections(this StringBuilder mhtString)
        {
            List<StringBuilder> sections = new List<StringBuilder>();
            string boundary = "";
            string boundaryHeader = "boundary=\"";
            int headerIndex = IndexOf(boundaryHeader, 0, mhtString);
            if (headerIndex < 0)
                return sections;

            int valueStart = headerIndex + boundaryHeader.Length;
            int valueEnd = IndexOf("\"", valueStart, mhtString);
            boundary = mhtString.ToString(valueStart, valueEnd - valueStart);
            boundary = "--" + boundary.Trim();

            List<StringBuilder> parts = Split(boundary, mhtString, 0, 0);
            for (int i = 0; i < parts.Count; i++)
            {
                sections.Add(parts[i]);
            }
            return sections;
        }

        /// <summary>
        /// Uses only the first section whose Content-Type is exactly text/xml, renames the spaced
        /// element names with ToGoodXmlString and parses the result. Returns null when there is no
        /// such section or its body is empty; LoadXml throws on text that is still not well-formed.
        /// </summary>
        public static XmlDocument ToXml(List<StringBuilder> sections)
        {
            StringBuilder contentStr = new StringBuilder("");
            foreach (StringBuilder section in sections)
            {
                if (GetPropertyValue(section, contentTypeHeader).Equals("text/xml"))
                {
                    contentStr = GetContentSB(section);
                    break;
                }
            }
            if (contentStr.Length == 0)
                return null;

            XmlDocument xmlDoc = new XmlDocument();
            contentStr = ToGoodXmlString(contentStr);
            xmlDoc.LoadXml(contentStr.ToString());
            return xmlDoc;
        }

        /// <summary>
        /// Produces the spaced-name form that ToGoodXmlString reverses: the text is parsed and
        /// written back out, a line break goes before opening tags of the first three levels, and a
        /// fixed list of element names gets spaces. Each replacement matches a name followed by
        /// &gt;, so opening and closing tags both change; for example,
        /// &lt;HairColor&gt;5&lt;/HairColor&gt; becomes &lt;Hair Color&gt;5&lt;/Hair Color&gt;.
        /// Names with spaces are not valid XML names, so the result has to go through
        /// ToGoodXmlString before it is parsed again.
        /// </summary>
        public static string ToBackwardXmlString(string goodXmlString)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(goodXmlString);
            xmlDoc.PreserveWhitespace = true;
            string outerXml = xmlDoc.OuterXml;

            //indent the outer xml
            foreach (XmlNode node in xmlDoc.ChildNodes)
            {
                // Only tags written exactly as <Name>, without attributes, match, and every
                // occurrence of that tag anywhere in the text gets the break, not just this node.
                outerXml = outerXml.Replace("<" + node.Name + ">", "\r\n<" + node.Name + ">");
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    outerXml = outerXml.Replace("<" + node1.Name + ">", "\r\n<" + node1.Name + ">");
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        outerXml = outerXml.Replace("<" + node2.Name + ">", "\r\n<" + node2.Name + ">");
                    }
                }
            }

            outerXml = outerXml.Replace("HairColor>", "Hair Color>");
            outerXml = outerXml.Replace("EyeColor>", "Eye Color>");
            outerXml = outerXml.Replace("LastUpdate>", "Last Update>");

            // Any name added to this list needs its exact inverse in both ToGoodXmlString
            // overloads, or the text will no longer parse after a round trip.
            outerXml = outerXml.Replace("SINAlertNumber>", "SIN Alert #>");
            outerXml = outerXml.Replace("SINStatusID>", "SIN Status ID>");
            outerXml = outerXml.Replace("SINOriginID>", "SIN Origin ID>");
            outerXml = outerXml.Replace("SINOriginName>", "SIN Origin Name>");
            outerXml = outerXml.Replace("SINPurge>", "SIN Purge>");
            outerXml = outerXml.Replace("SINDate>", "SIN Date>");
            outerXml = outerXml.Replace("SINDateDT>", "SIN Date DT>");
            outerXml = outerXml.Replace("SINDestinationID>", "SIN Destination ID>");
            outerXml = outerXml.Replace("SINDestinationName>", "SIN Destination Name>");
            outerXml = outerXml.Replace("SINDescription>", "SIN Description>");
            outerXml = outerXml.Replace("PersonID>", "Person ID>");
            outerXml = outerXml.Replace("NOTUSED>", "NOT USED>");
            outerXml = outerXml.Replace("OccurrenceNotes>", "Occurrence Notes>");

            // When the same tag name is met more than once in the loops, each Replace adds another
            // break, so repeated line breaks are collapsed into one.
            while (outerXml.Contains("\r\n\r\n"))
                outerXml = outerXml.Replace("\r\n\r\n", "\r\n");

            return outerXml;
        }

        /// <summary>
        /// Copies the input first because StringBuilder.Replace changes the instance it is called
        /// on; the mapping is the exact inverse of ToBackwardXmlString and must stay identical to
        /// the string overload.
        /// </summary>
        public static StringBuilder ToGoodXmlString(StringBuilder backwardXmlString)
        {
            StringBuilder goodXmlString = new StringBuilder(backwardXmlString.ToString());
            goodXmlString = goodXmlString.Replace("Hair Color>","HairColor>");
            goodXmlString = goodXmlString.Replace("Eye Color>", "EyeColor>");
            goodXmlString = goodXmlString.Replace("Last Update>", "LastUpdate>");

            goodXmlString = goodXmlString.Replace("SIN Alert #>", "SINAlertNumber>");
            goodXmlString = goodXmlString.Replace("SIN Status ID>", "SINStatusID>");
            goodXmlString = goodXmlString.Replace("SIN Origin ID>", "SINOriginID>");
            goodXmlString = goodXmlString.Replace("SIN Origin Name>", "SINOriginName>");
            goodXmlString = goodXmlString.Replace("SIN Purge>", "SINPurge>");
            goodXmlString = goodXmlString.Replace("SIN Date>", "SINDate>");
            goodXmlString = goodXmlString.Replace("SIN Destination ID>", "SINDestinationID>");
            goodXmlString = goodXmlString.Replace("SIN Destination Name>", "SINDestinationName>");
            goodXmlString = goodXmlString.Replace("SIN Description>", "SINDescription>");
            goodXmlString = goodXmlString.Replace("Person ID>", "PersonID>");
            goodXmlString = goodXmlString.Replace("NOT USED>", "NOTUSED>");
            goodXmlString = goodXmlString.Replace("SIN Date DT>", "SINDateDT>");
            goodXmlString = goodXmlString.Replace("Occurrence Notes>", "OccurrenceNotes>");

            return goodXmlString;
        }
        /// <summary>
        /// The same mapping for callers that hold a string.
        /// </summary>
        public static string ToGoodXmlString(string backwardXmlString)
        {
            string goodXmlString = backwardXmlString.Replace("Hair Color>", "HairColor>");
            goodXmlString = goodXmlString.Replace("Eye Color>", "EyeColor>");
            goodXmlString = goodXmlString.Replace("Last Update>", "LastUpdate>");

            goodXmlString = goodXmlString.Replace("SIN Alert #>", "SINAlertNumber>");
            goodXmlString = goodXmlString.Replace("SIN Status ID>", "SINStatusID>");
            goodXmlString = goodXmlString.Replace("SIN Origin ID>", "SINOriginID>");
            goodXmlString = goodXmlString.Replace("SIN Origin Name>", "SINOriginName>");
            goodXmlString = goodXmlString.Replace("SIN Purge>", "SINPurge>");
            goodXmlString = goodXmlString.Replace("SIN Date>", "SINDate>");
            goodXmlString = goodXmlString.Replace("SIN Destination ID>", "SINDestinationID>");
            goodXmlString = goodXmlString.Replace("SIN Destination Name>", "SINDestinationName>");
            goodXmlString = goodXmlString.Replace("SIN Description>", "SINDescription>");
            goodXmlString = goodXmlString.Replace("Person ID>", "PersonID>");
            goodXmlString = goodXmlString.Replace("NOT USED>", "NOTUSED>");
            goodXmlString = goodXmlString.Replace("SIN Date DT>", "SINDateDT>");
            goodXmlString = goodXmlString.Replace("Occurrence Notes>", "OccurrenceNotes>");

            return goodXmlString;
        }

        /// <summary>
        /// Splits the text into sections, extracts the images, and then empties every section in
        /// the finally block so the large text is released even if extraction throws; a maxImages
        /// of 0 means no limit.
        /// </summary>
        public static List<Image> GetImageList(StringBuilder mhtString, out List<string> imageTitles, int maxImages)
        {
            List<StringBuilder> sections = ToSections(mhtString);
            try
            {
                return GetImageList(sections, out imageTitles, maxImages);
            }
            finally
            {
                for (int i = 0; i < sections.Count; i++)
                {
                    sections[i].Remove(0, sections[i].Length);
                    sections[i] = null;
                }
            }
        }
        public static List<Image> GetImageList(StringBuilder mhtString, out List<string> imageTitles)
        {
            return GetImageList(mhtString, out imageTitles, 0);
        }

        /// <summary>
        /// Accepts sections whose Content-Type is exactly image/bmp, image/jpg or image/jpeg,
        /// decodes each body from Base64, and tags the image with its ImageNumber header, which is
        /// an empty string when absent. A body that fails to decode is skipped silently, and
        /// imageTitles grows only with successful images, so the two lists stay aligned by index.
        /// </summary>
        public static List<Image> GetImageList(List<StringBuilder> sections, out List<string> imageTitles, int maxImages)
        {
            List<Image> imageList = new List<Image>();
            imageTitles = new List<string>();

            foreach (StringBuilder section in sections)
            {
                //determine if this is a good section to be added
                bool isGood = false;
                string contentType = GetPropertyValue(section, contentTypeHeader);
                string imageNumber = GetPropertyValue(section, imageNumberHeader);
                string imageTitle = GetPropertyValue(section, imageTitleHeader);

                if (contentType.Equals("image/bmp"))
                    isGood = true;
                if (contentType.Equals("image/jpg"))
                    isGood = true;
                if (contentType.Equals("image/jpeg"))
                    isGood = true;

                //add it if good
                if (isGood)
                {
                    StringBuilder content = GetContentSB(section);
                    try
                    {
                        Image bm = Base64Helper.ImageFromBase64String(content);
                        content.Remove(0, content.Length);
                        content = null;
                        bm.Tag = imageNumber;
                        imageList.Add(bm);
                        imageTitles.Add(imageTitle);
                    }
                    catch (Exception) { }
                }

                //see if we should stop
                if (imageList.Count >= maxImages && maxImages > 0)
                    break;
            }

            return imageList;
        }

        public static List<ImageRef> GetImageRefList(StringBuilder mhtString, out List<string> imageTitles)
        {
            return GetImageRefList(mhtString, out imageTitles, 0);
        }
        /// <summary>
        /// Like the GetImageList wrapper, it empties the sections in the finally block whether or
        /// not extraction succeeds.
        /// </summary>
        public static List<ImageRef> GetImageRefList(StringBuilder mhtString, out List<string> imageTitles, int maxImages)
        {
            List<StringBuilder> sections = ToSections(mhtString);
            try
            {
                return GetImageRefList(sections, out imageTitles, maxImages);
            }
            finally
            {
                for (int i = 0; i < sections.Count; i++)
                {
                    sections[i].Remove(0, sections[i].Length);
                    sections[i] = null;
                }
            }
        }
        /// <summary>
        /// Uses the same section filter as GetImageList, but hands each decoded image to
        /// VC6ImageStore.AddRef and collects the returned ImageRef, copying ImageNumber onto the
        /// ref and its ThumbnailImage. Unlike GetImageList, a decode or AddRef failure is logged at
        /// Debug level and rethrown, so one bad section ends the whole call.
        /// </summary>
        public static List<ImageRef> GetImageRefList(List<StringBuilder> sections, out List<string> imageTitles, int maxImages)
        {
            List<ImageRef> imageList = new List<ImageRef>();
            imageTitles = new List<string>();

            foreach (StringBuilder section in sections)
            {
                //determine if this is a good section to be added
                bool isGood = false;
                string contentType = GetPropertyValue(section, contentTypeHeader);
                string imageNumber = GetPropertyValue(section, imageNumberHeader);
                string imageTitle = GetPropertyValue(section, imageTitleHeader);

                if (contentType.Equals("image/bmp"))
                    isGood = true;
                if (contentType.Equals("image/jpg"))
                    isGood = true;
                if (contentType.Equals("image/jpeg"))
                    isGood = true;

                //add it if good
                if (isGood)
                {
                    Image bm = null;
                    try
                    {
                        StringBuilder content = GetContentSB(section);
                    
                        try
                        {
                            bm = Base64Helper.ImageFromBase64String(content);

                            content.Remove(0, content.Length);
                            content = null;
                            bm.Tag = imageNumber;
                            // bm is passed by ref, so the finally block disposes whatever image bm
                            // refers to once AddRef returns.
                            ImageRef iRef = VC6ImageStore.AddRef(ref bm);
                            iRef.Tag = imageNumber;
                            iRef.ThumbnailImage.Tag = iRef.Tag;

                            imageList.Add(iRef);

                            imageTitles.Add(imageTitle);
                        }
                        catch (Exception exc)
                        {
                            ApplicationLogs.AddLog("MhtHelper", "Error creating Image from Base64 String: " + exc.Message + exc.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                            throw exc;
                        }
                    }
                    finally
                    {
                        // Runs on success and on failure alike, so the decoded image is disposed
                        // either way and only the ImageRef goes into the result.
                        if (bm != null)
                            bm.Dispose();
                    }
                }

                //see if we should stop
                if (imageList.Count >= maxImages && maxImages > 0)
                    break;
            }

            return imageList;
        }
        /// <summary>
        /// Extension form over a list of sections, with no image limit.
        /// </summary>
        public static List<Image> GetImageList(this List<StringBuilder> sections, out List<string> imageTitles)
        {
            return GetImageList(sections, out imageTitles, 0);
        }

        /// <summary>
        /// Decodes only image/bmp sections, with no limit and no catch, so a failed decode or a
        /// result that is not a Bitmap throws to the caller.
        /// </summary>
        public static List<Bitmap> GetBitmapList(List<StringBuilder> sections)
        {
            List<Bitmap> imageList = new List<Bitmap>();

            foreach (StringBuilder section in sections)
            {
                //determine if this is a good section to be added
                bool isGood = false;
                string contentType = GetPropertyValue(section, contentTypeHeader);
                string imageNumber = GetPropertyValue(section, imageNumberHeader);

                if (contentType.Equals("image/bmp"))//only bmp images at this time
                    isGood = true;

                //add it if good
                if (isGood)
                {
                    StringBuilder content = GetContentSB(section);
                    Bitmap bm = (Bitmap)Base64Helper.ImageFromBase64String(content) ;
                    content.Remove(0, content.Length);
                    content = null;
                    bm.Tag = imageNumber;
                    imageList.Add(bm);
                }
            }

            return imageList;
        }

        #region GetFisMhtJpegStreams
        /// <summary>
        /// Decodes image/jpg and image/jpeg bodies into MemoryStreams in section order; the streams
        /// are returned open and the caller owns them.
        /// </summary>
        public static List<System.IO.MemoryStream> GetJpegStreams(List<StringBuilder> sections)
        {
            List<System.IO.MemoryStream> imageList = new List<System.IO.MemoryStream>();

            foreach (StringBuilder section in sections)
            {
                //determine if this is a good section to be added
                bool isGood = false;
                string contentType = GetPropertyValue(section, contentTypeHeader);

                if (contentType.Equals("image/jpg"))
                    isGood = true;
                else if (contentType.Equals("image/jpeg"))
                   isGood = true;

                //add it if good
                if (isGood)
                {
                    StringBuilder content = GetContentSB(section);
                    System.IO.MemoryStream stream = Base64Helper.StreamFromBase64String(content);
                    content.Remove(0, content.Length);
                    content = null;

                    imageList.Add(stream);
                }
            }

            return imageList;
        }
        #endregion

        /// <summary>
        /// Like GetJpegStreams but also takes image/bmp; each stream's position in the list is the
        /// image index that GetTemplateImages matches against.
        /// </summary>
        public static List<System.IO.MemoryStream> GetImageStreams(List<StringBuilder> sections)
        {
            List<System.IO.MemoryStream> imageList = new List<System.IO.MemoryStream>();

            foreach (StringBuilder section in sections)
            {
                //determine if this is a good section to be added
                bool isGood = false;
                string contentType = GetPropertyValue(section, contentTypeHeader);

                if (contentType.Equals("image/jpg"))
                    isGood = true;
                else if (contentType.Equals("image/jpeg"))
                    isGood = true;
                else if (contentType.Equals("image/bmp"))
                    isGood = true;

                //add it if good
                if (isGood)
                {
                    StringBuilder content = GetContentSB(section);
                    System.IO.MemoryStream stream = Base64Helper.StreamFromBase64String(content);
                    content.Remove(0, content.Length);
                    content = null;

                    imageList.Add(stream);
                }
            }

            return imageList;
        }
        
        #region GetIdRecordData
        /// <summary>
        /// Reads only the first section whose Content-Type is IDRecord and returns null when there
        /// is none. DatabaseID and PersonID fall back to -1 when missing or not numeric, but
        /// TransactionID goes through Int32.Parse, so a missing or non-numeric value throws
        /// FormatException.
        /// </summary>
        public static IdRecordData GetRecordData(List<StringBuilder> sections)
        {
            IdRecordData idRecordData = null;
            foreach (StringBuilder section in sections)
            {
                if (GetPropertyValue(section, contentTypeHeader).Equals("IDRecord"))
                {
                    int databaseId;
                    if (!Int32.TryParse(GetPropertyValue(section, "DatabaseID"), out databaseId))
                        databaseId = -1;
                    int personId;
                    if (!Int32.TryParse(GetPropertyValue(section, "PersonID"), out personId))
                        personId = -1;

                    idRecordData = new IdRecordData(databaseId, personId);
                    idRecordData.FRVersion = GetPropertyValue(section, "FRVersion");
                    idRecordData.TransactionId = Int32.Parse(GetPropertyValue(section, "TransactionID"));
                    StringBuilder str = GetContentSB(section);
                    // The trimmed body is decoded from Base64 into Data, and the text buffer is
                    // emptied afterwards.
                    idRecordData.Data = Base64Helper.FromBase64String(str);
                    str.Remove(0, str.Length);
                    str = null;
                    break;
                }
            }
            return idRecordData;
        }
        #endregion

        #region GetTemplateImages

        /// <summary>
        /// Builds the image stream list from the same sections, so each template section can be
        /// matched to its image by position.
        /// </summary>
        public static List<TemplateImage> GetTemplateImages(List<StringBuilder> sections)
        {
            List<System.IO.MemoryStream> imageStreams = GetImageStreams(sections);
            return GetTemplateImages(sections, imageStreams);
        }
        /// <summary>
        /// Turns each FRTemplate section into a TemplateImage. The eye coordinates and Quality go
        /// through float.Parse with the current culture and throw when missing or malformed.
        /// TemplateID, the mouth point and TemplateRank instead fall back to -1, (0,0) and -1.
        /// </summary>
        public static List<TemplateImage> GetTemplateImages(List<StringBuilder> sections, List<System.IO.MemoryStream> imageStreams)
        {
            List<TemplateImage> templateImages = new List<TemplateImage>();

            foreach (StringBuilder section in sections)
            {
                bool isGood = false;
                if (GetPropertyValue(section, contentTypeHeader).Equals("FRTemplate"))
                {
                    isGood = true;
                }

                if (isGood)
                {
                    TemplateImage image = new TemplateImage();
                    string location = GetPropertyValue(section, "Content-Location");
                    // The last three characters of Content-Location are read as the image index,
                    // so a location ending in 007 selects imageStreams[7]. A location shorter than
                    // three characters makes Substring throw, and non-digits make Int32.Parse
                    // throw.
                    int imageIndex = Int32.Parse(location.Substring(location.Length - 3));

                    try { image.TemplateId = int.Parse(GetPropertyValue(section, "TemplateID"));}
                    catch { image.TemplateId = -1;}

                    image.LeftEyeCenter = new PointF(float.Parse(GetPropertyValue(section, "EyeLx")), float.Parse(GetPropertyValue(section, "EyeLy")));
                    image.RightEyeCenter = new PointF(float.Parse(GetPropertyValue(section, "EyeRx")), float.Parse(GetPropertyValue(section, "EyeRy")));

                    try { image.MouthCenter = new PointF(float.Parse(GetPropertyValue(section, "MouthRx")), float.Parse(GetPropertyValue(section, "MouthRy"))); }
                    catch { image.MouthCenter = new PointF(0, 0); }

                    image.Quality = float.Parse(GetPropertyValue(section, "Quality"));

                    try { image.Rank = int.Parse(GetPropertyValue(section, "TemplateRank")); }
                    catch { image.Rank = -1; }

                    // An index outside the stream list leaves Bitmap unset instead of failing.
                    if (imageIndex >= 0 && imageIndex < imageStreams.Count)
                    {
                        System.Drawing.Image bitmap = (Bitmap)Bitmap.FromStream(imageStreams[imageIndex]);
                        image.Bitmap = VC6ImageStore.AddRef(ref bitmap);
                    }

                    templateImages.Add(image);
                }
            }

            return templateImages;
        }

        #endregion
    }
}
