/*
 * Maps a user profile from a JSON result, and fetches either the caller's profile or another user
 * by identifier. On an exception, the failure is logged and a blank User is returned instead of
 * null.
 */
using GalnoBex.Json;
using GalnoBex.Logging;
using GalnoBex.Web;
using Microsoft.Extensions.Logging;
using System;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class User
    {

        public string identifier;
        public string email;
        public string firstName;
        public string name;
        public string lastName;
        /// <summary>
        /// Raw string form; LastLogin converts it to and from DateTime through Json.
        /// </summary>
        public string lastLogin;
        public bool active;
        public bool emailValidated;

        public Corporation corporation;

        public string description;
        public DateTime LastLogin
        {
            get
            {
                return Json.ToDateTime(lastLogin);
            }
            set
            {
                lastLogin = Json.DateTimeToString(value);
            }
        }

        public static User GetProfile(JsonResult json)
        {
            User user = new User();

            try
            {
                // If deserializing throws, the blank User created above is returned.
                user = json.ToObject<User>(user)!;
            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.User", e.Message + ":" + e.StackTrace, LogLevel.Debug);
            }
            return user;
        }
        public static User GetProfile(SinConnection2 connection)
        {
            // Fetches the connection's own profile from /profile.
            return GetProfile(connection.SendRequest( "/profile"));
        }
        public static User GetUser(SinConnection2 connection, string identifier)
        {
            User user = new User();

            try
            {
                // The identifier is appended to the path unescaped; on an exception, the blank
                // User above is returned.
                user = connection.SendRequest("/user/" + identifier).ToObject<User>(null!)!;
            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.User", e.Message + ":" + e.StackTrace, LogLevel.Debug);
            }
            return user;
        }
    }
}
