/*
 * Gates access on a challenge answered by whoever subscribes to ProveAccess. DoProveAccess raises
 * the event with a challenge string, and the subscriber must set HashedString to the value Hash
 * computes. HasAccess caches the outcome, so the event runs at most once every 30 minutes.
 */
using System;

namespace Alravik.VisualCasino
{
    public class DllAccess
    {
        static bool hasAccess = false;
        static DateTime lastCheck = DateTime.MinValue;

        public static event DllAccessHandler ProveAccess;

        public static bool HasAccess
        {
            get
            {
                // lastCheck starts at DateTime.MinValue, so the first read always runs the check.
                // A failed result is cached just like a passed one until 30 minutes have gone by.
                if (DateTime.Now.Subtract(lastCheck).TotalMinutes > 30)
                {
                    hasAccess = DoProveAccess();
                    lastCheck = DateTime.Now;
                }
                return hasAccess;
            }
        }

        static bool DoProveAccess()
        {
            try
            {
                string preHash = "VC6-" + DateTime.Now.ToString();
                // Run the Event
                DllAccessEventArgs e = new DllAccessEventArgs(preHash);
                // With no subscriber the event is null and this call throws, and a subscriber that
                // leaves HashedString null makes the comparison throw; the catch turns both into
                // false.
                ProveAccess(null, e);
                string hashedString = Hash(preHash);
                if (e.HashedString.Equals(hashedString))
                {
                    return true;
                }
                return false;

            }
            catch { return false; }
        }

        static string Hash(string preHash)
        {
            string hashString = Renronia.Cryptography.Crypt.HashStr256(DllAccessInternal.HashGuid1);
            hashString = Renronia.Cryptography.Crypt.HashStr256(DllAccessInternal.HashGuid2 + hashString);
            return hashString;
        }
    }
    internal class DllAccessInternal
    {
        internal static string HashGuid1
        {
            get { return "HASH-KEY-1-PLACEHOLDER"; }
        }
        internal static string HashGuid2
        {
            get { return "HASH-KEY-2-PLACEHOLDER"; }
        }
    }
    public class DllAccessEventArgs : EventArgs
    {
        string hashThis = "";

        public string HashThis
        {
            get { return hashThis; }
        }
        public string HashedString
        {
            get;
            set;
        }
        public DllAccessEventArgs(string hashThis)
        {
            this.hashThis = hashThis;
        }
    }
}
