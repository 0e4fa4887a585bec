/*
 * Sends HTML email over SMTP and stores the SMTP and sender settings it needs as named string
 * values through SystemConfiguration, always on a caller-supplied connection and transaction. The
 * list overload of SendEmail reads each setting at send time, so a value changed with a setter
 * earlier in the same transaction is used by the next send in it. The single-address overload
 * wraps its arguments in lists and delegates to the list overload. The typed getters parse the
 * stored string and fall back to a fixed default when it cannot be parsed.
 */
namespace Alravik.VisualCasino.BL {
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Net.Mail;

    using Renronia.Data;

    public class EmailSetting {

        /// <summary>
        /// Keys under which each setting is stored in SystemConfiguration; renaming one leaves
        /// values already saved under the old key unreachable through these methods.
        /// </summary>
        const string SMTP_Name = "EmailSettings_SMTPServer";
        const string From_Name = "EmailSettings_DefaultFrom";
        const string SMTP_Port = "EmailSettings_Port";
        const string SMTP_Auth = "EmailSettings_Authenticate";
        const string SMTP_SSL = "EmailSettings_SSL";
        const string SMTP_Username = "EmailSettings_Username";
        const string SMTP_Password = "EmailSettings_Password";
        const string FromDisplay_Name = "EmailSettings_DefaultFromDisplay";
        const string Mobile_Url = "EmailSettings_MobileUrl";

        /// <summary>
        /// Returns true once SmtpClient.Send completes; any exception thrown while reading
        /// settings, building the message or sending is caught and reported through errorMessage
        /// instead of propagating.
        /// </summary>
        public static bool SendEmail(DbConnection connection, DbTransaction trans, string subject, string body, 
            List<MailAddress> toAddresses, List<string> attachmentFileNames, out string errorMessage) {
            errorMessage = "";
            try {
                string smtpServer = GetSMTPServer(connection, trans);
                using (MailMessage msg = new MailMessage()) {
                    string from = GetDefaultFrom(connection, trans);
                    string displayFrom = GetDefaultFromDisplay(connection, trans);
                    // The sender always comes from the stored default From address and display
                    // name, and callers cannot override it; MailAddress throws on an empty or
                    // malformed address, which ends in the catch below.
                    msg.From = new MailAddress(from, displayFrom);
                    foreach (MailAddress toAddress in toAddresses) {
                        msg.To.Add(toAddress);
                    }
                    foreach (string attachmentFileName in attachmentFileNames) {
                        // Each file is opened when its Attachment is created, so a missing path
                        // fails here before anything is sent; the attachments are disposed along
                        // with the MailMessage at the end of the using block.
                        msg.Attachments.Add(new System.Net.Mail.Attachment(attachmentFileName));
                    }
                    msg.Subject = subject;
                    msg.IsBodyHtml = true;
                    msg.Body = body;
                    System.Net.Mail.SmtpClient theClient = new System.Net.Mail.SmtpClient(smtpServer);
                    theClient.Port = GetSMTPPort(connection, trans);

                    // The stored authenticate flag is inverted here: when it is true the stored
                    // username and password are sent, otherwise the client uses the process's
                    // default network credentials.
                    theClient.UseDefaultCredentials = !GetSMTPUseAuthenticate(connection, trans);
                    if (!theClient.UseDefaultCredentials) {
                        var smtpUsername = GetSMTPUsername(connection, trans);
                        var smtpPassword = GetSMTPPassword(connection, trans);
                        theClient.Credentials = new System.Net.NetworkCredential(smtpUsername, smtpPassword);
                    }
                    else {
                        theClient.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    }
                    // SSL is on when the stored value is missing or not a boolean; see GetSMTPSSL.
                    theClient.EnableSsl = GetSMTPSSL(connection, trans);
                    theClient.Send(msg);
                }
                return true;
            }
            catch (Exception ex) {
                // Only one level of inner exception is added: an outer message "A" with inner
                // message "B" reaches the caller as "A: B".
                errorMessage = ex.Message;

                if (ex.InnerException != null)
                    errorMessage = errorMessage + ": " + ex.InnerException.Message;

                return false;
            }
        }

        /// <summary>
        /// A null or empty attachmentFileName sends the mail with no attachments, and toAddress
        /// becomes the only recipient.
        /// </summary>
        public static bool SendEmail(DbConnection connection, DbTransaction trans, string subject, string body, 
            MailAddress toAddress, string attachmentFileName, out string errorMessage) {
            List<MailAddress> toAddresses = new List<MailAddress>();
            toAddresses.Add(toAddress);

            List<string> attachmentFileNames = new List<string>();

            if (!String.IsNullOrEmpty(attachmentFileName))
                attachmentFileNames.Add(attachmentFileName);

            return SendEmail(connection, trans, subject, body, toAddresses, attachmentFileNames, out errorMessage);
        }

        public static string GetSMTPServer(DbConnection connection, DbTransaction trans) {
            string smtpServer = "";

            // ReadValue fills the out argument, and this getter returns that text without parsing
            // or checking it.
            SystemConfiguration.ReadValue(connection, trans, SMTP_Name, out smtpServer);

            return smtpServer;
        }

        public static void SetSMTPServer(DbConnection connection, DbTransaction trans, string value) {
            SystemConfiguration.WriteValue(connection, trans, SMTP_Name, value);
        }

        public static int GetSMTPPort(DbConnection connection, DbTransaction trans) {
            string smtpPort = "";

            SystemConfiguration.ReadValue(connection, trans, SMTP_Port, out smtpPort);

            // Int32.Parse throws on empty, non-numeric or out-of-range text, and each such case
            // falls back to port 25; a stored "587" returns 587.
            try {
                return Int32.Parse(smtpPort);
            }
            catch {
                return 25;
            }
        }

        public static void SetSMTPPort(DbConnection connection, DbTransaction trans, int value) {
            // Stored as the decimal string that GetSMTPPort parses back.
            SystemConfiguration.WriteValue(connection, trans, SMTP_Port, value.ToString());
        }

        public static bool GetSMTPUseAuthenticate(DbConnection connection, DbTransaction trans) {
            string smtpAuth = "";

            SystemConfiguration.ReadValue(connection, trans, SMTP_Auth, out smtpAuth);

            try {
                // Boolean.Parse accepts "True" or "False" in any case, which is what
                // Boolean.ToString in the setter writes; any other text means no authentication.
                return Boolean.Parse(smtpAuth);
            }
            catch {
                return false;
            }
        }

        public static void SetSMTPUseAuthenticate(DbConnection connection, DbTransaction trans, Boolean value) {
            SystemConfiguration.WriteValue(connection, trans, SMTP_Auth, value.ToString());
        }

        public static bool GetSMTPSSL(DbConnection connection, DbTransaction trans) {
            string smtpAuth = "";

            SystemConfiguration.ReadValue(connection, trans, SMTP_SSL, out smtpAuth);

            try {
                return Boolean.Parse(smtpAuth);
            }
            catch {
                // Unlike the authenticate flag, an unreadable SSL value defaults to true, so SSL
                // stays enabled until a false value is stored.
                return true;
            }
        }

        public static void SetSMTPSSL(DbConnection connection, DbTransaction trans, Boolean value) {
            SystemConfiguration.WriteValue(connection, trans, SMTP_SSL, value.ToString());
        }

        public static string GetSMTPUsername(DbConnection connection, DbTransaction trans) {
            string smtpUsername = "";

            // Returned as stored; SendEmail passes the username and password straight into a
            // NetworkCredential.
            SystemConfiguration.ReadValue(connection, trans, SMTP_Username, out smtpUsername);

            return smtpUsername;
        }

        public static void SetSMTPUsername(DbConnection connection, DbTransaction trans, string value) {
            SystemConfiguration.WriteValue(connection, trans, SMTP_Username, value);
        }

        public static string GetSMTPPassword(DbConnection connection, DbTransaction trans) {
            string smtpPassword = "";

            SystemConfiguration.ReadValue(connection, trans, SMTP_Password, out smtpPassword);

            return smtpPassword;
        }

        public static void SetSMTPPassword(DbConnection connection, DbTransaction trans, string value) {
            SystemConfiguration.WriteValue(connection, trans, SMTP_Password, value);
        }

        public static string GetDefaultFrom(DbConnection connection, DbTransaction trans) {
            string defaultFrom = "";

            SystemConfiguration.ReadValue(connection, trans, From_Name, out defaultFrom);

            return defaultFrom;
        }

        public static void SetDefaultFrom(DbConnection connection, DbTransaction trans, string value) {
            SystemConfiguration.WriteValue(connection, trans, From_Name, value);
        }

        public static string GetDefaultFromDisplay(DbConnection connection, DbTransaction trans) {
            string defaultFromDisplay = "";

            SystemConfiguration.ReadValue(connection, trans, FromDisplay_Name, out defaultFromDisplay);

            return defaultFromDisplay;
        }

        public static void SetDefaultFromDisplay(DbConnection connection, DbTransaction trans, string value) {
            SystemConfiguration.WriteValue(connection, trans, FromDisplay_Name, value);
        }

        /// <summary>
        /// Stored with the same prefix as the email settings, but SendEmail never reads it.
        /// </summary>
        public static string GetMobileUrl(DbConnection connection, DbTransaction trans) {
            string mobileUrl = "";

            SystemConfiguration.ReadValue(connection, trans, Mobile_Url, out mobileUrl);

            return mobileUrl;
        }

        public static void SetMobileUrl(DbConnection connection, DbTransaction trans, string value) {
            SystemConfiguration.WriteValue(connection, trans, Mobile_Url, value);
        }
    }
}
