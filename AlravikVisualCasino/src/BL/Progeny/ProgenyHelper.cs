/*
 * Sends face images to a Progeny enrolment service through ProgenyWrapper, either for one alert or
 * for every person flagged as CID in the database. Each path writes the images, plus a JSON copy
 * of the record for a person, to temporary files. It passes that file list to Enroll under the
 * record's ID and then deletes the files. Progress and error text go to the optional dump callback
 * instead of being thrown, so callers learn of failures only through that callback.
 */
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using Alravik.ProgenyFRestfull;
using Alravik.VisualCasino.BL.Settings;
using Renronia.Data;
using System.IO;
using GalnoBex.Json;
using GalnoBex.IO;

namespace Alravik.VisualCasino.BL.Progeny
{
    public class ProgenyHelper
    {
        /// <summary>
        /// Forwards a message only when a callback is given, so every caller may pass null.
        /// </summary>
        static void DoImageDumpCallback(TemplateImage.ImageDumpCallback callback, string str)
        {
            if (callback != null)
                callback(str);
        }

        /// <summary>
        /// SavePhotosTemp writes the alert's photos for the given children and returns every temp
        /// path. Those paths are enrolled under the alert's RecordID and deleted once Enroll
        /// returns. Any exception is reported to the callback and not rethrown.
        /// </summary>
        public static void EnrollAlertToProgeny(DbConnection connection, DbTransaction trans, SinAlert alert,
            SinChildren sinChildren, TemplateImage.ImageDumpCallback callback)
        {
            DoImageDumpCallback(callback, "Enrolling: " + alert.PrimaryNameSummary);
            try
            {
                ProgenyWrapper progenyWrapper = new ProgenyWrapper();
                List<string> filesToMove, allFiles;
                allFiles = alert.SavePhotosTemp(sinChildren, out filesToMove);

                progenyWrapper.Enroll(alert.RecordID.ToString(), allFiles);
                foreach (string file in allFiles)
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                DoImageDumpCallback(callback, ex.Message + ":" + ex.StackTrace);
            }
        }

        /// <summary>
        /// The query selects persons with IsCID = 1, ordered by creating customer and then
        /// PersonID. Each person has its own try block, so a failure is reported and the loop moves
        /// on to the next person. Only a failure in the query itself keeps the run from reaching
        /// "Completed".
        /// </summary>
        public static void EnrollCIDToProgeny(DbConnection connection, DbTransaction trans, TemplateImage.ImageDumpCallback callback)
        {
            DoImageDumpCallback(callback, "Executing Query");
            try
            {
                List<Person> people = Person.GetList(connection, trans, @"
WHERE Persons.IsCID = 1
--AND Persons.PersonGUID = '64301E26-C649-11E3-BE8C-2C44FD10F249' --Large file for testing
", "ORDER BY Persons.CreatedByCustomerId, Persons.PersonID"
                    );
                int count = 0;
                foreach (Person person in people)
                {
                    count++;
                    DoImageDumpCallback(callback, "Enrolling: " + person.FullName);
                    try
                    {
                        ProgenyWrapper progenyWrapper = new ProgenyWrapper();
                        List<string> allFiles = new List<string>();

                        // Each template image is decoded and saved as a PNG temp file, and the
                        // using block disposes the decoded Image once it is written.
                        List<TemplateImage> images = TemplateImage.FetchTemplateImageListByPersonGuid(connection, trans, person.RecordID);
                        foreach (TemplateImage img in images)
                        {
                            using (Image image = img.Bitmap.GetImage())
                            {
                                string imageFileName = PathHelper.GetTempFileName("EnrollCIDToProgeny", ".png");
                                image.Save(imageFileName, ImageFormat.Png);
                                allFiles.Add(imageFileName);
                            }
                        }

                        // The JSON path is added before writing and removed again if the write
                        // fails. In that case the person is enrolled with the images alone, and
                        // the error is logged at debug level instead of going to the callback.
                        string dataFileName = PathHelper.GetTempFileName("EnrollCIDToProgeny", ".json");
                        allFiles.Add(dataFileName);

                        try
                        {
                            File.WriteAllText(dataFileName, Json.ToString(person));
                        }
                        catch (Exception ex)
                        {
                            allFiles.Remove(dataFileName);
                            ApplicationLogs.AddLog("Exception", ex.Message + ": " + ex.StackTrace, LogLevel.Debug);
                        }

                        progenyWrapper.Enroll(person.RecordID.ToString(), allFiles);
                        // Runs only after Enroll returns, and removes the PNG and JSON files
                        // alike.
                        foreach (String jpgFile in allFiles)
                        {
                            System.IO.File.Delete(jpgFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        DoImageDumpCallback(callback, ex.Message + ":" + ex.StackTrace);
                    }
                }

                DoImageDumpCallback(callback, "Completed");
            }
            catch (Exception ex)
            {
                DoImageDumpCallback(callback, ex.Message + ":" + ex.StackTrace);
            }
        }
    }
}
