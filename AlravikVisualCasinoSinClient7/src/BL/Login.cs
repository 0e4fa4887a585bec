/*
 * Internal carrier for sign-in fields: email, password, application, application user name and
 * version.
 */
namespace Alravik.VisualCasino.SinClient7.BL
{
    class Login
    {
        public string email { get; set; }
        public string password { get; set; }
        public string application { get; set; }
        public string appUserName { get; set; }
        public string appVersion { get; set; }
    }
}
