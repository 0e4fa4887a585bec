/*
 * Holds an application's GUID, name, version and user name, plus a login user as an untyped
 * object.
 */
using System;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class ProgramInfo
    {
        public Guid ApplicationGuid { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }
        public string ApplicationUserName { get; set; }
        public object LoginUser { get; set; }
    }
}
