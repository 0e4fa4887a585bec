/*
 * Models a suspect record and saves it with its photos and aliases in one POST. Save compares the
 * photos to keep against the copy stored on the server, marking new ones for insert and missing
 * ones for removal. It marks aliases without an action according to whether they have an id. It
 * then sends the whole object and takes the server's id on success.
 */
using GalnoBex.Json;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class Suspect : IdObject
    {
        public List<string> tags = new List<string>();
        public string name;
        public string firstName;
        public string middleName;
        public string lastName;
        /// <summary>
        /// Stored only as dateOfBirth_date. The string form is converted through SinConnection2
        /// each way, and ignoring the DateTime field keeps the JSON to the string form.
        /// </summary>
        public string dateOfBirth {  
            get 
            {
                return SinConnection2.DateTimeToString(dateOfBirth_date);
            }  
            set
            {
                dateOfBirth_date = SinConnection2.StringToDateTime(value);
            }
                
        }
        [JsonIgnore]
        public DateTime dateOfBirth_date;

        public string nationality;

        public string race_id;
        public string race;

        public string eyes;
        public string hair;
        public string gender_id;
        public string gender;
        public string weight;
        public string height;

        public List<Alias> aliases = new List<Alias>();

        public string description;

        public List<Photo> photos = new List<Photo>();

        /// <summary>
        /// Joins with single spaces, so a missing middle name leaves two: "Ann", null, "Lee" gives
        /// "Ann  Lee".
        /// </summary>
        public string getName()
        {
            return firstName + " " + middleName + " " + lastName;	
        }

        /// <summary>
        /// Skips a tag that is already present, compared with exact string equality.
        /// </summary>
        public void AddTag(string tag)
        {
            if (!tags.Contains(tag))
            {
                tags.Add(tag);
            }
        }

        internal JsonResult Save(SinConnection2 connection,
            List<string> photoFileNames,
            out List<Photo> removedPhotos)
        {

            // Photos are uploaded first; the other overload then does the comparison and the save.
            List<Photo> photos = Photo.UploadPhotos(connection, photoFileNames);

            foreach (Photo photo in photos)
            {
                photo.action = ACTION_INSERT;
            }

            return Save(connection, photos, out removedPhotos);

        }

        internal JsonResult Save(SinConnection2 connection, 
            List<Photo> photos, 
            out List<Photo> removedPhotos)
        {
            removedPhotos = new List<Photo>();

            foreach (Photo photo in photos)
            {
                photo.action = ACTION_INSERT;
            }
            // An empty id makes GetSuspect return null without a request, so a new suspect gets no
            // removals.
            Suspect orgSuspect = GetSuspect(connection, id );
            List<string> photosToKeep = new List<string>();
            this.photos = new List<Photo>();
            foreach(Photo photo in photos)
            {
                this.photos.Add(photo);
                photosToKeep.Add(photo.id);
            }
            if (orgSuspect != null)
            {
                // Example: with stored photos A and B and given photos A and C, the body carries A
                // and C to insert and B to remove, and removedPhotos holds B.
                foreach (Photo photo in orgSuspect.photos)
                {
                    if (!photosToKeep.Contains(photo.id))
                    {
                        photo.action = ACTION_REMOVE;
                        this.photos.Add(photo);
                        removedPhotos.Add(photo);
                    }
                }
            }
            foreach(Alias alias in aliases)
            {
                // An action already set by the caller is kept.
                if (string.IsNullOrEmpty(alias.action))
                {
                    if (string.IsNullOrEmpty(alias.id))
                    {
                        alias.action = ACTION_INSERT;
                    }
                    else
                    {
                        alias.action = ACTION_UPDATE;
                    }
                }
            }

            var settings = Json.GetSettings(false);
            // Null fields are left out of the request body.
            settings.NullValueHandling = NullValueHandling.Ignore;
            string bodyStr = Json.ToString(this, settings);
            JsonResult json = connection.SendPostRequest("/api/v1/suspect/save", bodyStr);
            if ( json.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase) )
            {
                Suspect suspect = Json.ToObject<Suspect>(json.result.ToString()!)!;
                this.id = suspect.id;
                return json;
            }
            else
            {
                // A non-success status throws with the server's result text as the message.
                throw new Exception(json.result.ToString()!);
            }

        }

        /// <summary>
        /// Returns null for a null or empty id and on any request or parse error.
        /// </summary>
        public static Suspect GetSuspect(SinConnection2 connection, string suspectId)
        {
            Suspect suspect = null!;
            try
            {
                if (!string.IsNullOrEmpty(suspectId))
                {
                    string endpoint = "/api/v1/alert/vc6/downloadSuspect/:id".Replace(":id", suspectId);
                    suspect = connection.SendRequest(endpoint).ToObject(suspect)!;
                }

            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog($"SinClient7.Suspect", ex.Message + ":" + ex.StackTrace, LogLevel.Debug);
                suspect = null!;
            }
            return suspect;
        }
    }
}
