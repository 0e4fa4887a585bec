/*
 * Loads, refreshes and checks per-property licences, keeping one instance of this License subclass
 * per active property in a shared static list. LoadLicense reads the property rows, may copy the
 * active shared licence file into those properties, and decodes each active property's stored
 * licence, trying the current format and then the older Renronia one. It then fills in any missing
 * property name and customer id from the decoded licence. The overloads that take event handlers
 * wrap that load, may contact the licence server through UpdateLicense, and raise an expired or
 * invalid callback. HasAccess, IsIssuedModule and InitPropertySeats then work from the loaded
 * list, the static CurrentPropertyGuid and the Property seat map.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using Renronia.Licensing;
using Alravik.VisualCasino.BL.LoginTracking;
using Alravik.VisualCasino.Setup;
using GalnoBex.License;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using GalnoBex.Data;
using Renronia.Data;
using License = GalnoBex.License.License;
using ILicense = GalnoBex.License.ILicense;
using LicenseModule = GalnoBex.License.LicenseModule;
using Module = Renronia.Licensing.Module;

namespace Alravik.VisualCasino.BL.Licensing
{
    /// <summary>
    /// One instance holds the licence for one property, which PropertyGuid links to. The
    /// constructor registers the module catalogue so a decoded licence can be matched against these
    /// codes.
    /// </summary>
    public class VisualCasinoLicensing : License
    {
        /// <summary>
        /// Used as the owner window and UI-thread target for the past-due message. It must be
        /// assigned before a licence carrying the past-due module is copied, because both the
        /// immediate and the timed messages go through MainForm.Invoke.
        /// </summary>
        public static System.Windows.Forms.Form MainForm;


        public static readonly string applicationKey = "{00000000-0000-0000-0000-000000000000}";

        /// <summary>
        /// The codes given here are what IsIssuedModule, HasAccess and IsApartOfIncidentModule
        /// compare against. The seats module is integer-valued and is read by GetSeats and
        /// InitPropertySeats.
        /// </summary>
        public static LicenseModule RunModule = new LicenseModule("RUNVC", "Run Visual Casino", LicenseModuleType.SingleLicense);
        public static LicenseModule IncidentReportingModule = new LicenseModule("INCIDENTREPORTING", "Incident Reporting", LicenseModuleType.SingleLicense);
        public static LicenseModule ExportCidModule = new LicenseModule("EXPORTCID", "Create / Update / Export CID Records", LicenseModuleType.SingleLicense);
        public static LicenseModule CidWebUpdateModule = new LicenseModule("CIDWEB", "CID Web Updates", LicenseModuleType.SingleLicense);
        public static LicenseModule SINModule = new LicenseModule("SIN", "SIN", LicenseModuleType.SingleLicense);
        public static LicenseModule EnrollmentModule = new LicenseModule("ENROLLMENT", "Enrollment", LicenseModuleType.SingleLicense);
        public static LicenseModule FRModule = new LicenseModule("FR", "Facial Recognition", LicenseModuleType.SingleLicense);
        public static LicenseModule LiveFRModule = new LicenseModule("LIVEFR", "Live Facial Recognition", LicenseModuleType.SingleLicense);
        public static LicenseModule MobileModule = new LicenseModule("MOBILE", "Mobile Web", LicenseModuleType.SingleLicense);
        public static LicenseModule PropertyNameModule = new LicenseModule("PROPNM", "Property Name", LicenseModuleType.BooleanValue);
        public static LicenseModule PropertySeatsModule = new LicenseModule("PROPSEATS", "Property Seats", LicenseModuleType.IntegerValue);

        /// <summary>
        /// Used for the FirstAccess and LastAccess values in the update request. It gives a
        /// 24-hour, zero-padded timestamp with no time zone.
        /// </summary>
        private static readonly string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        public VisualCasinoLicensing()
        {
            this.AvailableModules.Add(RunModule);
            this.AvailableModules.Add(IncidentReportingModule);
            this.AvailableModules.Add(ExportCidModule);
            this.AvailableModules.Add(CidWebUpdateModule);
            this.AvailableModules.Add(SINModule);
            this.AvailableModules.Add(EnrollmentModule);
            this.AvailableModules.Add(FRModule);
            this.AvailableModules.Add(LiveFRModule);
            this.AvailableModules.Add(MobileModule);
            this.AvailableModules.Add(PropertyNameModule);
            this.AvailableModules.Add(PropertySeatsModule);
            // Stays empty until LoadLicense assigns the guid of the property whose stored licence
            // was decoded.
            PropertyGuid = Guid.Empty;
        }

        /// <summary>
        /// LoadLicense sets this to the requested property. It replaces it with the guid of a
        /// property that it creates itself.
        /// </summary>
        public static Guid CurrentPropertyGuid { get; set; }

        /// <summary>
        /// The choice falls back in three steps. First comes the licence whose PropertyGuid equals
        /// CurrentPropertyGuid, then the first licence whose own IsActive flag is set, then simply
        /// the first in the list. An empty list gives null. For example, with licences for
        /// properties X (inactive) and Y (active) and a current guid Z, Y is returned.
        /// </summary>
        public static VisualCasinoLicensing VisualCasinoLicense
        {
            get
            {
                foreach (VisualCasinoLicensing license in VisualCasinoLicenses)
                {
                    if (license.PropertyGuid == CurrentPropertyGuid)
                    {
                        return license;
                    }
                }

                foreach (VisualCasinoLicensing license in VisualCasinoLicenses)
                {
                    if (license.IsActive)
                    {
                        return license;
                    }
                }


                foreach (VisualCasinoLicensing license in VisualCasinoLicenses)
                {
                    return license;
                }
                return null;
            }
        }

        /// <summary>
        /// LoadLicense clears this and refills it with one entry per active property, in the order
        /// of its property query.
        /// </summary>
        public static List<VisualCasinoLicensing> VisualCasinoLicenses = new List<VisualCasinoLicensing>();

        public Guid PropertyGuid { get; set; }
        /// <summary>
        /// InitPropertySeats sets this to the number of licences passed in, and its matching loops
        /// use it as their upper bound.
        /// </summary>
        public static int PropertyCount { get; set; }

        /// <summary>
        /// Returns true when IssueLicense reported a change for at least one property. The caller's
        /// transaction is used for writes, but the property list query runs with no transaction.
        /// </summary>
        public static bool LoadLicense(DbConnection connection, DbTransaction trans, Guid propertyGuid)
        {
            // The customer key is read, or created and stored, before anything else, because every
            // decode below needs it.
            string key = GetCustomerKey(connection, trans);
            CurrentPropertyGuid = propertyGuid;

            // Cleared so that repeated loads don't add a second licence for the same property.
            VisualCasinoLicenses.Clear();

            // Groups rows by customer with active ones first, and puts blank names last by sorting
            // them as 'zzzz'. For example, the names "" and "North" come out as "North" then "".
            string orderby =
                @"
ORDER BY Properties.CustomerID, Properties.IsActive DESC, ISNULL(NULLIF(PropertyName, ''), 'zzzz')
";

            bool needsPropCd = false;
            List<object> properties;
            try
            {
                properties = Property.GetList<Property>(connection, (DbTransaction)null,
                    Property.GetPropertiesSelectFrom() + orderby);
                foreach (Property prop in properties)
                {
                    // A customer id on any property means the properties already carry their own
                    // licences. In that case the shared licence file is not copied into them
                    // below.
                    if (prop.CustomerID > 0)
                    {
                        needsPropCd = true;
                        break;
                    }
                }
            }
            catch
            {
                // A failing property query is treated as the older schema. The empty list and the
                // IsOldProperty flag then skip the transfer block and the decode loop.
                Property.IsOldProperty = true;
                properties = new List<object>();
            }

            bool ableToRefresh = false;
            LicenseFile licFile = new LicenseFile();
            // Only the active shared licence file row is read. If this refresh fails, or a
            // property already has a customer id, nothing is transferred.
            if (LicenseFileDb.Refresh(connection, trans, licFile, "WHERE IsActive = 1"))
            {
                ableToRefresh = !needsPropCd;
            }

            if (ableToRefresh && !Property.IsOldProperty)
            {
                bool saved = false;

                // Every active property receives the same encoded licence file.
                foreach (Property prop in properties)
                {
                    if (prop.IsActive)
                    {
                        string encodedFile = licFile.EncodedFile;
                        prop.TransferEncodedFile(connection, trans, licFile.EncodedFile);
                        saved = true;
                    }
                }

                // With no property rows, or none active, a blank active property is created to
                // hold the file.
                if (properties.Count <= 0 || !saved)
                {
                    Property prop = new Property();
                    prop.PropertyName = "";
                    prop.IsActive = true;
                    prop.Save(connection, trans, true);

                    // transfer encoded string from the one used to issue new licenses
                    prop.TransferEncodedFile(connection, trans, licFile.EncodedFile);
                    saved = true;
                    CurrentPropertyGuid = prop.PropertyGuid;
                    // so that when we do refresh it'll load correct licenses in to the license list
                    properties.Add(prop);
                }

                // Once the content has been copied into properties, the shared licence file rows
                // are deactivated. The Refresh above only reads rows with IsActive = 1.
                if (saved)
                {
                    // Deactivate all
                    LicenseFileDb.DeactivateAll(connection, trans);
                }
            }

            bool changed = false;
            // Only active properties get a licence instance. IsIssuedModule therefore finds
            // nothing for an inactive property and returns false.
            foreach (Property prop in properties)
            {
                if (!prop.IsActive)
                {
                    continue;
                }
                string xmlLic = prop.GetEncodedFile(connection, trans);
                XmlDocument doc;
                try
                {
                    // The current format is tried first. If it throws, an empty stored file
                    // becomes a placeholder EmptyLicense document, and anything else is decoded in
                    // the older Renronia format. An exception from that second decoder leaves
                    // LoadLicense.
                    doc = License.FromEncodedString(connection, trans, key, applicationKey, xmlLic);
                }
                catch
                {
                    if (string.IsNullOrEmpty(xmlLic))
                    {
                        doc = new XmlDocument();
                        doc.LoadXml(@"<?xml version='1.0' encoding='utf-8'?>
<EmptyLicense>	
</EmptyLicense>
");
                    }
                    else
                    {
                        doc = Renronia.Licensing.License.FromEncodedString(key, applicationKey, xmlLic);
                    }
                }

                VisualCasinoLicensing license = new VisualCasinoLicensing();
                // IssueLicense sits on the left of || so it still runs for every property after
                // changed is already true.
                changed = IssueLicense(license, doc) || changed;
                license.PropertyGuid = prop.PropertyGuid;

                // A blank property name is filled from the customer name on the decoded licence
                // and saved straight away.
                if (string.IsNullOrEmpty(prop.PropertyName))
                {
                    prop.PropertyName = license.CustomerName;
                    prop.SetModifiedFlag();
                    prop.Save(connection, trans, true);
                }

                // Storing the licence's customer id here is what makes needsPropCd true on the
                // next load, which stops later loads from copying the shared file into properties
                // again.
                if (prop.CustomerID <= 0)
                {
                    prop.CustomerID = license.CustomerId;
                    prop.SetModifiedFlag();
                    prop.Save(connection, trans, true);
                }

                VisualCasinoLicenses.Add(license);
            }

            return changed;
        }

        /// <summary>
        /// Returns the stored CustomerKey system setting. When it is blank or whitespace, it builds
        /// a new five-character key and writes it back so later loads reuse the same key.
        /// </summary>
        public static string GetCustomerKey(DbConnection connection, DbTransaction trans)
        {
            string key = "";
            string vowels = "AEIOUYaeiouy";
            SQLServerUtils.ReadSystemConfigurationValue(connection, "CustomerKey", ref key);
            if (key.Trim().Equals(""))
            {
                while (key.Length < 5)
                {
                    // Codes 66 to 89 are drawn. Vowels, including Y, are rejected, and the loop
                    // repeats until five consonants are collected.
                    byte[] draw = new byte[4];
                    RandomNumberGenerator.Create().GetBytes(draw);
                    // The remainder modulo 24 falls in 0 to 23, which gives codes 66 to 89. For
                    // example, a drawn value of 100 gives 100 % 24 = 4 and so code 70.
                    string temp = Char.ConvertFromUtf32(66 + (int)(BitConverter.ToUInt32(draw, 0) % 24));
                    if (!vowels.Contains(temp))
                    {
                        key += temp;
                    }
                }

                // The write uses the connection only, outside any caller transaction.
                SQLServerUtils.WriteSystemConfigurationValue(connection, "CustomerKey", key);
            }

            return key;
        }

        /// <summary>
        /// Any expiration date within the first three days after DateTime.MinValue counts as
        /// unlimited. For example, MinValue and MinValue plus one day both return true.
        /// </summary>
        public bool IsUnlimited()
        {
            if (ExpirationDate < DateTime.MinValue.AddDays(3))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares against the database server's clock, not the local one. The whole expiration
        /// day stays valid: a date of midnight counts as expired only from midnight a day later.
        /// </summary>
        public bool IsExpired(DbConnection connection, DbTransaction trans)
        {
            if (IsUnlimited())
            {
                return false;
            }

            DateTime now = SQLUtils.GetServerDateTime(connection, trans);

            if (ExpirationDate.AddDays(1) <= now)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only an exact DateTime.MinValue skips the check, unlike IsUnlimited's three-day window.
        /// The result is true when ExpirationDate + 1 day &lt;= now + 35 days, so from 34 days
        /// before expiry onward. For example, expiry in 30 days gives now+31 &lt;= now+35, which is
        /// true, while expiry in 40 days gives now+41, which is false.
        /// </summary>
        public bool NeedsUpdateCheck(DbConnection connection, DbTransaction trans)
        {
            if (ExpirationDate.Equals(DateTime.MinValue))
            {
                return false;
            }

            DateTime now = SQLUtils.GetServerDateTime(connection, trans);

            if (ExpirationDate.AddDays(1) <= now.AddDays(35))
            {
                return true;
            }

            return false;
        }

        public static void TestLicense(DbConnection connection, DbTransaction trans, string customerId, string customerKey, out string result)
        {
            // Builds the same request that UpdateLicense sends and returns the raw response text
            // without installing anything. Exceptions from Send reach the caller.
            XmlDocument doc = GetLicenseUpdateRequestDoc(connection, trans, customerId, customerKey);

            // uri
            string origUrl = VC6Download.DefaultLicenseUpdateUrl;
            result = Send(origUrl, doc);
        }

        public static string GetUrl()
        {
            return VC6Download.DefaultLicenseUpdateUrl;
        }

        /// <summary>
        /// The response has three shapes. With neither encoded node it is an error document. With
        /// only encodedRenroniaLicense it is a single older licence. With encodedBioLicense nodes it
        /// holds one licence per customer, and the renronia node is installed as well. Any exception
        /// is caught, its message returned and the result is false.
        /// </summary>
        public static bool UpdateLicense(DbConnection connection, ILicense currentLicense, XmlDocument responseDoc, string customerId, string customerKey, out string errorMessage)
        {
            // The response has no root check. If it holds neither encoded node nor an error node,
            // the null access below is caught and reported as a failed update.
            errorMessage = "";
            try
            {
                //  check to see if it's the new license type
                XmlNode renroniaNode = responseDoc.SelectSingleNode("//encodedRenroniaLicense");
                XmlNode bioNode = responseDoc.SelectSingleNode("//encodedBioLicense");

                if (renroniaNode == null && bioNode == null)    // do old way
                {
                    renroniaNode = responseDoc.SelectSingleNode("//error");
                    // These XPath expressions begin with //, so they search the whole response,
                    // not only inside the error element.
                    errorMessage = renroniaNode.SelectSingleNode("//details").InnerText;
                    bool deleteLicense = Boolean.Parse(renroniaNode.SelectSingleNode("//invalidateLicense").InnerText);

                    // A server request to invalidate deactivates the stored licence rows in both
                    // formats for this customer. A non-numeric customerId makes int.Parse throw,
                    // which ends in the catch below.
                    if (deleteLicense)
                    {
                        errorMessage += "\r\n    License Uninstalled";
                        LicenseFileDb.DeactivateAll(connection, (DbTransaction)null);
                        License.DeactivateAll(connection, (DbTransaction)null, int.Parse(customerId));
                    }

                    return false;
                }
                string err;
                bool success = false;
                if (renroniaNode != null && bioNode == null)
                {
                    Renronia.Licensing.License license = new Renronia.Licensing.License();
                    success = LicenseFileDb.InstallLicense(connection, (DbTransaction)null,
                        license, applicationKey, customerKey, renroniaNode.InnerText, out err);
                    // This overload appends the copied modules to the modules that currentLicense
                    // already holds; it does not clear them first.
                    CopyLicense(license, currentLicense);
                }
                else
                {
                    XmlNodeList bioNodes = responseDoc.SelectNodes("//encodedBioLicense");
                    List<License> bioLicenses;
                    // Only the result of this install decides success. The renronia install below
                    // does not change it.
                    success = License.InstallLicense(connection, (DbTransaction)null, out bioLicenses, applicationKey, customerKey, bioNodes, out err);

                    string on = "";
                    Renronia.Licensing.License license = new Renronia.Licensing.License();
                    Renronia.Licensing.LicenseFileDb.InstallLicense(connection, (DbTransaction)null,
                        license, applicationKey, customerKey, renroniaNode.InnerText, out on);

                    // Only the licence whose customer id, as text, equals customerId is copied. If
                    // none matches, currentLicense stays unchanged while success can still be
                    // true.
                    foreach (License bioLicense in bioLicenses)
                    {
                        if (bioLicense.CustomerId.ToString().Equals(customerId))
                        {
                            CopyLicense(bioLicense, currentLicense);
                            break;
                        }
                    }

                }

                // err comes from whichever install ran: the Renronia install on the single-licence
                // path, or the bio install on the multi-licence path.
                if (!success)
                {
                    errorMessage = err;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Online form of the update: it builds the request, posts it and hands the parsed reply to
        /// the overload above. A transport failure returns false with its message. An exception
        /// from LoadXml on a malformed reply is not caught here.
        /// </summary>
        public static bool UpdateLicense(DbConnection connection, ILicense currentLicense, string customerId, string customerKey, out string errorMessage)
        {
            errorMessage = "";
            XmlDocument doc = GetLicenseUpdateRequestDoc(connection, null, customerId, customerKey);

            string responseString;
            string origUrl = VC6Download.DefaultLicenseUpdateUrl;

            // Logged at debug level, so the target URL is only visible when debug logging is on.
            ApplicationLogs.AddLog("Visual Casino Licensing", "Updating License from: " + origUrl, LogLevel.Debug);

            try
            {
                responseString = Send(origUrl, doc);
            }
            catch (Exception exc)
            {
                errorMessage = exc.Message;
                return false;
            }

            XmlDocument responseDoc = new XmlDocument();
            responseDoc.LoadXml(responseString);

            return UpdateLicense(connection, currentLicense, responseDoc, customerId, customerKey, out errorMessage);
        }

        /// <summary>
        /// Replaces the destination's modules with fresh ApplicationModule copies. Every copied
        /// module named PastDueBalance, matched by Name rather than Code, starts its own reminder,
        /// so each call with such a module adds another timer.
        /// </summary>
        public static void CopyLicense(ILicense sourceLicense, ILicense destLicense)
        {
            destLicense.ApplicationCode = sourceLicense.ApplicationCode;
            destLicense.ApplicationName = sourceLicense.ApplicationName;
            destLicense.CustomerCode = sourceLicense.CustomerCode;
            destLicense.CustomerId = sourceLicense.CustomerId;
            destLicense.CustomerName = sourceLicense.CustomerName;
            destLicense.ExpirationDate = sourceLicense.ExpirationDate;
            destLicense.IsActive = sourceLicense.IsActive;
            destLicense.IssuedModules.Clear();
            foreach (IApplicationModule oldModule in sourceLicense.IssuedModules)
            {
                ApplicationModule module = new ApplicationModule();
                module.Code = oldModule.Code;
                module.Description = oldModule.Description;
                module.Name = oldModule.Name;
                module.IsActive = oldModule.IsActive;
                module.ModuleType = oldModule.ModuleType;
                module.Value = oldModule.Value;
                destLicense.IssuedModules.Add(module);
                if (oldModule.Name == PastDueBalance)
                {
                    CreatePastDueReminderTimer();
                }
            }
        }

        public const string PastDueBalance = "Past Due Balance";
        /// <summary>
        /// 1000 * 60 * 60 * 24 = 86,400,000 milliseconds, which is one day between past-due
        /// reminders.
        /// </summary>
        public const int PastDueReminderInterval = 1000 * 60 * 60 * 24;
        public const string AlravikEmail = "support@vendor.example";
        public const string AlravikWebSite = "https://vendor.example";

        public const string BalancePastDueReminderMessage = "Your balance is past due. Please contact licencing/billing department\nEmail: "
            + AlravikEmail + "\nHomeage: " + AlravikWebSite;

        public const string BalancePastDueReminderCaption = "Past due balance";

        /// <summary>
        /// Shows the warning at once on MainForm's thread, then repeats it on a Windows Forms
        /// timer. Invoke waits for the modal box to close, so the caller is held until the user
        /// dismisses it.
        /// </summary>
        private static void CreatePastDueReminderTimer()
        {
            MainForm.Invoke(new System.Action(() =>
            {
                System.Windows.Forms.MessageBox.Show(MainForm, BalancePastDueReminderMessage, BalancePastDueReminderCaption, System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            }));

            System.Windows.Forms.Timer aTimer = new System.Windows.Forms.Timer();
            aTimer.Interval = PastDueReminderInterval;
            // The timer is switched off while the modal box is open, so ticks can't pile up behind
            // an unanswered message. It is switched back on once the box is closed.
            aTimer.Tick += (s, a) =>
            {
                aTimer.Enabled = false;
                MainForm.Invoke(new System.Action(() =>
                {
                    System.Windows.Forms.MessageBox.Show(MainForm, BalancePastDueReminderMessage, BalancePastDueReminderCaption, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                }));
                aTimer.Enabled = true;
            };
            aTimer.Start();
            Console.ReadLine();
        }

        /// <summary>
        /// Licences in the older format carry no module types or values, so every copied module
        /// becomes a SingleLicense module with the value "True". Modules already on currentLicense
        /// are kept.
        /// </summary>
        public static void CopyLicense(Renronia.Licensing.License oldLicense, ILicense currentLicense)
        {
            currentLicense.ApplicationCode = oldLicense.ApplicationCode;
            currentLicense.ApplicationName = oldLicense.ApplicationName;
            currentLicense.CustomerCode = oldLicense.CustomerCode;
            currentLicense.CustomerId = oldLicense.CustomerId;
            currentLicense.CustomerName = oldLicense.CustomerName;
            currentLicense.ExpirationDate = oldLicense.ExpirationDate;
            currentLicense.IsActive = oldLicense.IsActive;
            foreach (Module module in oldLicense.IssuedModules)
            {
                ApplicationModule newModule = new ApplicationModule();
                newModule.Code = module.Code;
                newModule.Description = module.Description;
                newModule.Name = module.Name;
                newModule.IsActive = module.IsActive;
                newModule.ModuleType = LicenseModuleType.SingleLicense;
                newModule.Value = Boolean.TrueString;
                currentLicense.IssuedModules.Add(newModule);
            }
        }

        /// <summary>
        /// Loads the licences, lets the selected licence update itself from the server when it is
        /// near expiry, and then raises at most one event. Expired takes precedence over invalid.
        /// The return value is true only when the licence is not expired and RunModule is issued
        /// for propertyGuid.
        /// </summary>
        public static bool LoadLicense(DbConnection connection, Guid propertyGuid, EventHandler expiredEvent,
            EventHandler invalidLicenseEvent)
        {
            string key = GetCustomerKey(connection, null);
            bool expired = false;
            if (LoadLicense(connection, (DbTransaction)null, propertyGuid))
            {
                if (VisualCasinoLicense.NeedsUpdateCheck(connection, null))
                {
                    string err;
                    // The update's outcome is not checked; err is discarded and loading carries on
                    // with whatever the licence now holds.
                    UpdateLicense(connection, VisualCasinoLicense,
                        VisualCasinoLicense.CustomerId.ToString(), key, out err);
                }
                expired = VisualCasinoLicense.IsExpired(connection, null);
                // Uses the non-short-circuit |, so both the module check and the expiry flag are
                // evaluated before deciding whether an event fires.
                if (!IsIssuedModule(VisualCasinoLicenses, propertyGuid, RunModule) | expired)
                {
                    if (expired)
                    {
                        if (expiredEvent != null)
                        {
                            expiredEvent(null, EventArgs.Empty);
                        }
                    }
                    else
                    {
                        if (invalidLicenseEvent != null)
                        {
                            invalidLicenseEvent(null, EventArgs.Empty);
                        }
                    }
                }
            }
            else if (invalidLicenseEvent != null)
            {
                invalidLicenseEvent(null, EventArgs.Empty);
            }
            // Expiry is read again after the events, so the return value reflects any change made
            // by the update above.
            expired = VisualCasinoLicense.IsExpired(connection, null);
            if (expired)
            {
                return false;
            }
            return IsIssuedModule(VisualCasinoLicenses, propertyGuid, RunModule);
        }

        public static bool IsIssuedModule(List<VisualCasinoLicensing> licenses, Guid propertyGuid, IApplicationModule module)
        {
            return IsIssuedModule(licenses, propertyGuid, module.Code);
        }

        /// <summary>
        /// Only the first licence with a matching PropertyGuid decides the result. With no match,
        /// including an empty list, the result is false.
        /// </summary>
        public static bool IsIssuedModule(List<VisualCasinoLicensing> licenses, Guid propertyGuid, string moduleCode)
        {
            foreach (VisualCasinoLicensing license in licenses)
            {
                if (license.PropertyGuid.Equals(propertyGuid))
                {
                    return License.IsIssuedModuleSingle(license, moduleCode);
                }
            }
            return false;
        }

        /// <summary>
        /// Same flow as the loading overload with events, but it never contacts the licence server.
        /// It also tolerates having no selected licence, in which case it returns false.
        /// </summary>
        public static bool LoadLicenseNoUpdate(DbConnection connection, Guid propertyGuid, EventHandler expiredEvent, EventHandler invalidLicenseEvent)
        {
            GetCustomerKey(connection, null);
            bool expired = false;
            if (LoadLicense(connection, null, propertyGuid))
            {
                // When the caller passes Guid.Empty, CurrentPropertyGuid is non-empty only if
                // LoadLicense created a property. In that case the checks below use the new
                // property's guid.
                if (propertyGuid.Equals(Guid.Empty))
                {
                    if (!CurrentPropertyGuid.Equals(Guid.Empty))
                    {
                        propertyGuid = CurrentPropertyGuid;
                    }
                }

                if (VisualCasinoLicense != null)
                {
                    expired = VisualCasinoLicense.IsExpired(connection, null);
                }

                if (!IsIssuedModule(VisualCasinoLicenses, propertyGuid, RunModule) | expired)
                {
                    if (expired)
                    {
                        if (expiredEvent != null)
                        {
                            expiredEvent(null, EventArgs.Empty);
                        }
                    }
                    else
                    {
                        if (invalidLicenseEvent != null)
                        {
                            invalidLicenseEvent(null, EventArgs.Empty);
                        }
                    }
                }
            }
            else if (invalidLicenseEvent != null)
            {
                invalidLicenseEvent(null, EventArgs.Empty);
            }
            if (VisualCasinoLicense == null)
            {
                return false;
            }
            expired = VisualCasinoLicense.IsExpired(connection, null);
            if (expired)
            {
                return false;
            }
            return IsIssuedModule(VisualCasinoLicenses, propertyGuid, RunModule);
        }

        /// <summary>
        /// Iterates the keys of the seat map filled by InitPropertySeats. With an empty map, for
        /// example before that method runs, the result is always false.
        /// </summary>
        public static bool HasAccessAnyProperty(IApplicationModule module)
        {
            foreach (Guid guid in Property.PropertySeats.Keys)
            {
                if (HasAccess(module, guid))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool HasAccess(IApplicationModule module, Guid propertyGuid)
        {
            return HasAccess(module.Code, propertyGuid);
        }

        /// <summary>
        /// In incident-reporting builds, modules outside the incident set are refused before the
        /// licence is consulted at all.
        /// </summary>
        public static bool HasAccess(string moduleCode, Guid propertyGuid)
        {

            if (BuildOptions.BuildType == BuildType.IncidentReporting)
            {
                if (!IsApartOfIncidentModule(moduleCode))
                {
                    return false;
                }
            }

            return IsIssuedModule(VisualCasinoLicenses, propertyGuid, moduleCode);
        }

        /// <summary>
        /// A missing seat value gives 100. A value that is present but not numeric makes int.Parse
        /// throw, whereas InitPropertySeats falls back instead.
        /// </summary>
        public static int GetSeats(ILicense license)
        {
            var seatValue = GetIssuedModuleValue(license, PropertySeatsModule.Code);
            // If there isn't a seatValue (that's typical for unlimited licenses), just return 100
            // to prevent an error.
            if (string.IsNullOrEmpty(seatValue))
            {
                return 100;
            }
            return int.Parse(seatValue);
        }

        /// <summary>
        /// Reconciles property rows with the loaded licences in four passes. First it matches on
        /// customer id, then it lets still-unmatched licences claim a property with a blank server
        /// name, then it creates properties for licences still unmatched. Last, it deactivates any
        /// active property that no licence claimed. A failing property query returns early with an
        /// empty seat map.
        /// </summary>
        public static void InitPropertySeats(DbConnection connection, DbTransaction trans, List<VisualCasinoLicensing> licenses)
        {
            Property.PropertySeats.Clear();
            PropertyCount = licenses.Count;
            string orderby = @"
ORDER BY Properties.CustomerID, Properties.IsActive DESC, ISNULL(NULLIF(PropertyName, ''), 'zzzz')
";
            List<object> properties;
            try
            {
                properties = Property.GetList<Property>(connection, (DbTransaction)null, Property.GetPropertiesSelectFrom() + orderby);
            }
            catch
            {
                return;
            }

            List<Property> activeProperties = new List<Property>();
            List<Property> inactiveProperties = new List<Property>();
            List<Property> allProperties = new List<Property>();
            List<Property> usedProperties = new List<Property>();
            foreach (Property property in properties)
            {
                if (property.IsActive)
                {
                    activeProperties.Add(property);
                }
                else
                {
                    inactiveProperties.Add(property);
                }
                allProperties.Add(property);
            }

            List<int> unusedCustomerIds = new List<int>();

            // First attempt to match by CustomerID

            for (int i = 0; i < PropertyCount; i++)
            {
                // The ones we deal with right now are the ones since they are _active_
                // since they are present in the license file
                string pure = licenses[i].CustomerName;
                string value = GetIssuedModuleValue(licenses[i], PropertySeatsModule.Code);
                int id = licenses[i].CustomerId;
                int seats = 0;
                // In this pass a missing or non-numeric seat value counts as 100. The later passes
                // leave 0 on failure, which makes the property inactive.
                if (!int.TryParse(value, out seats))
                {
                    seats = 100;
                }
                Property sProperty = null;

                foreach (Property property in allProperties)
                {
                    bool update = false;
                    // usedProperties keeps one property from being claimed by two licences. It
                    // also keeps each guid from being added to the seat map twice, where
                    // Dictionary.Add would throw.
                    if (!usedProperties.Contains(property) && property.CustomerID == id)
                    {
                        sProperty = property;

                        if (!sProperty.PropertyNameOnLicenseServer.Trim().Equals(pure))
                        {
                            update = true;
                            sProperty.PropertyNameOnLicenseServer = pure;
                        }

                        // A licence with zero seats marks its property inactive. For example, a
                        // value of "0" gives active = false, and the property is saved if it was
                        // active.
                        bool active = seats > 0;
                        if (sProperty.IsActive != active)
                        {
                            update = true;
                            sProperty.IsActive = active;
                        }

                        if (update)
                        {
                            sProperty.SetModifiedFlag();
                            sProperty.Save(connection, trans, true);
                        }

                        break;
                    }
                }
                
                if (sProperty != null)
                {
                    usedProperties.Add(sProperty);
                    Property.PropertySeats.Add(sProperty.PropertyGuid, seats);
                }
                else
                {
                    unusedCustomerIds.Add(id);
                }
            }

            // Attempt to match any properties not found by cust id by property name 
            // (in case customer id missing in (first time) license)

            for (int i = 0; i < PropertyCount; i++)
            {
                int id = licenses[i].CustomerId;
                // Only licences left unmatched by the customer-id pass take part here.
                if (unusedCustomerIds.Contains(id))
                {
                    string module = "PROPSEATS";
                    string pure = licenses[i].CustomerName;
                    string value = GetIssuedModuleValue(licenses[i], module);
                    int seats = 0;
                    int.TryParse(value, out seats);
                    bool active = seats > 0;
                    Property sProperty = null;

                    foreach (Property property in allProperties)
                    {
                        if (!usedProperties.Contains(property))
                        {
                            // The first unused property whose server name is blank or whitespace
                            // is claimed. The licence's customer id and name are written onto it,
                            // and it becomes active only when seats > 0.
                            if (string.IsNullOrEmpty(property.PropertyNameOnLicenseServer.Trim()))
                            {
                                sProperty = property;
                                sProperty.CustomerID = id;
                                sProperty.PropertyNameOnLicenseServer = pure;
                                if (string.IsNullOrEmpty(sProperty.PropertyName))
                                {
                                    sProperty.PropertyName = pure;
                                }
                                sProperty.IsActive = active;
                                sProperty.SetModifiedFlag();
                                sProperty.Save(connection, trans, true);
                            }
                            if (sProperty != null)
                            {
                                usedProperties.Add(sProperty);
                                Property.PropertySeats.Add(sProperty.PropertyGuid, seats);
                                break;
                            }
                        }
                    }

                    if (sProperty != null)
                    {
                        // Remove drops only one occurrence, so a customer id listed twice still
                        // reaches the creation pass once.
                        unusedCustomerIds.Remove(id);
                    }
                }
            }

            // If company got new licenses and was not able to find previous property
            // create new one
            foreach (int customerId in unusedCustomerIds)
            {
                // let's find index again, to get corresponding license
                int i = 0;
                // Finds the index of the first licence with this customer id, so its name and seat
                // value can be read.
                bool found = false;
                foreach (VisualCasinoLicensing cLicense in licenses)
                {
                    if (cLicense.CustomerId == customerId)
                    {
                        found = true;
                        break;
                    }
                    i++;
                }

                if (found)
                {

                    string module = PropertySeatsModule.Code;
                    string pure = licenses[i].CustomerName;
                    string value = GetIssuedModuleValue(licenses[i], module);
                    int seats = 0;
                    int.TryParse(value, out seats);
                    bool active = seats > 0;
                    Property sProperty = new Property();
                    
                    sProperty.CustomerID = customerId;
                    sProperty.PropertyName = licenses[i].CustomerName;
                    sProperty.PropertyNameOnLicenseServer = licenses[i].CustomerName;
                    sProperty.IsActive = active;
                    // The new property is marked as not yet in the database before Save. It is
                    // added to usedProperties but not to the seat map, so HasAccessAnyProperty
                    // does not see it until the next run.
                    sProperty.InDatabase = false;
                    sProperty.SetModifiedFlag();
                    sProperty.Save(connection, trans, true);

                    usedProperties.Add(sProperty);
                }
            }

            // Any active property that no licence claimed in the passes above is deactivated and
            // saved.
            foreach (Property property in allProperties)
            {
                if (!usedProperties.Contains(property) && property.IsActive)
                {
                    property.IsActive = false;
                    property.SetModifiedFlag();
                    property.Save(connection, trans, true);
                }
            }
        }

        /// <summary>
        /// Lists the five module codes allowed in incident-reporting builds. The comparison is
        /// ordinal and case-sensitive.
        /// </summary>
        public static bool IsApartOfIncidentModule(string moduleCode)
        {
            if (moduleCode.Equals(RunModule.Code))
            {
                return true;
            }
            if (moduleCode.Equals(IncidentReportingModule.Code))
            {
                return true;
            }
            if (moduleCode.Equals(EnrollmentModule.Code))
            {
                return true;
            }
            if (moduleCode.Equals(FRModule.Code))
            {
                return true;
            }
            if (moduleCode.Equals(LiveFRModule.Code))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Posts the XML document and returns the full response body as text. The proxy and timeout
        /// come from the application proxy setting and the request uses default credentials.
        /// Network errors and non-success statuses surface as exceptions from GetResponse.
        /// </summary>
        private static string Send(string urlToSend, XmlDocument requestDoc)
        {
            ProxySetting setting = ProxySetting.AppProxySetting;

            HttpWebRequest wRequest = (HttpWebRequest)(WebRequest.Create(ProxySetting.FixUrlServicePoint(setting, urlToSend)));
            wRequest.Proxy = setting.GetProxy();
            wRequest.AuthenticationLevel = AuthenticationLevel.None;
            wRequest.UseDefaultCredentials = true;

            wRequest.AllowWriteStreamBuffering = true;
            wRequest.Method = "POST";
            wRequest.ContentType = "application/xml";
            wRequest.Timeout = ProxySetting.AppProxySetting.Timeout;

            using (Stream streamParameter = new MemoryStream())
            {

                // write to requestDoc to stream
                requestDoc.Save(streamParameter);

                // HttpWebRequest needs ContentLength set before the request stream is opened, so
                // the document is first serialized to memory to learn its length.
                wRequest.ContentLength = streamParameter.Length;
                byte[] requestContent = new byte[streamParameter.Length];
                streamParameter.Position = 0;
                streamParameter.Read(requestContent, 0, (int)streamParameter.Length);
                wRequest.GetRequestStream().Write(requestContent, 0, (int)streamParameter.Length);
                streamParameter.Close();
            }

            System.IO.StreamReader responseStream = new StreamReader(wRequest.GetResponse().GetResponseStream());

            try
            {
                return responseStream.ReadToEnd();
            }
            finally
            {
                responseStream.Close();
                responseStream.Dispose();
            }
        }

        /// <summary>
        /// Builds the request sent to the licence server. Under a License root it holds the
        /// customer id, the customer key, a public RSA key string and one Stat element per selected
        /// login statistics row.
        /// </summary>
        private static XmlDocument GetLicenseUpdateRequestDoc(DbConnection connection, DbTransaction trans, string customerId, string customerKey)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.CreateNode(XmlNodeType.XmlDeclaration, null, null);
            doc.AppendChild(node);

            XmlElement licenseNode = doc.CreateElement("License");
            doc.AppendChild(licenseNode);

            XmlElement outerElement = doc.CreateElement("CustomerId");
            outerElement.InnerText = customerId;
            licenseNode.AppendChild(outerElement);

            outerElement = doc.CreateElement("CustomerKey");
            outerElement.InnerText = customerKey;
            licenseNode.AppendChild(outerElement);

            outerElement = doc.CreateElement("PublicRSAKey");
            outerElement.InnerText = GalnoBex.License.LicenseEncryption.ServerToClientRSAXmlString(connection, trans, false);
            licenseNode.AppendChild(outerElement);

            // Selects rows with Month and Year both 0, rows for the current month and year by the
            // database server's clock, and active properties with no login statistics row.
            string where = @"
WHERE (Month = 0 and Year = 0)
OR (Month = DATEPART(month, GetDate()) AND Year = DATEPART(year, GetDate()))
OR (LoginStats.LoginStatGuid IS NULL AND Properties.IsActive <> 0)
";
            var stats = LoadableExtensions.GetList<LoginStats>(connection, trans,
                LoginStats.GetPropertiesSelectFrom() + @where);

            outerElement = doc.CreateElement("LoginStats");
            licenseNode.AppendChild(outerElement);
            foreach (LoginStats stat in stats)
            {
                XmlElement innerElement = doc.CreateElement("Stat");
                outerElement.AppendChild(innerElement);

                XmlElement element = doc.CreateElement("FirstAccess");
                // Timestamps use DateTimeFormat. Counts are written with the default ToString of
                // each value.
                element.InnerText = stat.FirstAccess.ToString(DateTimeFormat);
                innerElement.AppendChild(element);

                element = doc.CreateElement("LastAccess");
                element.InnerText = stat.LastAccess.ToString(DateTimeFormat);
                innerElement.AppendChild(element);

                element = doc.CreateElement("PropertyName");
                element.InnerText = stat.PropertyName;
                innerElement.AppendChild(element);

                element = doc.CreateElement("Month");
                element.InnerText = stat.Month.ToString();
                innerElement.AppendChild(element);

                element = doc.CreateElement("Year");
                element.InnerText = stat.Year.ToString();
                innerElement.AppendChild(element);

                element = doc.CreateElement("LoginAttempts");
                element.InnerText = stat.LoginAttempts.ToString();
                innerElement.AppendChild(element);

                element = doc.CreateElement("LoginSuccesses");
                element.InnerText = stat.LoginSuccesses.ToString();
                innerElement.AppendChild(element);

                element = doc.CreateElement("LoginFails");
                element.InnerText = stat.LoginFails.ToString();
                innerElement.AppendChild(element);

                element = doc.CreateElement("KickCounter");
                element.InnerText = stat.KickCounter.ToString();
                innerElement.AppendChild(element);

                element = doc.CreateElement("ActiveDirectoryLogins");
                element.InnerText = stat.ActiveDirectoryLogins.ToString();
                innerElement.AppendChild(element);

                element = doc.CreateElement("MaxConcurrentUsers");
                element.InnerText = stat.MaxConcurrentUsers.ToString();
                innerElement.AppendChild(element);

                element = doc.CreateElement("TotalConcurrentUsers");
                element.InnerText = stat.TotalConcurrentUsers.ToString();
                innerElement.AppendChild(element);
            }

            return doc;
        }
    }
}
