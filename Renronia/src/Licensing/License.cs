/*
 * Holds one license's customer, application, type, expiry, active flag and module lists, and
 * converts it to and from an XML document and an encrypted Base64 string. CreateXmlDocument writes
 * the fields and a module list under a renroniaLicense root. ToEncodedString encrypts that XML
 * text with Cast128 under a key built by GetRealKey from the customer and application keys, and
 * FromEncodedString reverses those steps. IssueLicense reads such a document back through
 * GetLicense and GetModules; when the license type matches, it issues the available modules and
 * copies the customer, application, expiry and active values onto the target. ToString renders the
 * result as a readable text block.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Renronia.Cryptography;
using System.Globalization;
using System.IO;

namespace Renronia.Licensing
{

    /// <summary>
    /// The static helpers take ILicense rather than License, so they work on any implementation;
    /// the XML and encrypted-string conversion lives only on this class.
    /// </summary>
    public class License : ILicense
    {
        /// <summary>
        /// CreateXmlDocument writes with this format and GetLicense reads with it, so an expiry
        /// written by one is read back by the other; GetLicense uses ParseExact, so text in any
        /// other shape throws.
        /// </summary>
        public const String LicenseDateTimeFormat = "yyyy-MM-ddThh:mm:ss.fff";

        private Guid licenseGuid;
        /// <summary>
        /// Modules the license may carry; IssueModules only moves modules whose code appears here
        /// into issuedModules.
        /// </summary>
        private List<Module> availableModules = new List<Module>();
        /// <summary>
        /// Rebuilt from empty by IssueModules, which skips codes already present, so filling it
        /// that way leaves at most one entry per code.
        /// </summary>
        private List<Module> issuedModules = new List<Module>();
        
        /// <summary>
        /// Customer and Application are created once and never reassigned: ClearFields clears them
        /// in place, and the CustomerName, ApplicationCode and similar properties read and write
        /// straight through to them.
        /// </summary>
        private Customer customer = new Customer();
        private Application application = new Application();
        
        private LicenseType licenseType;
        private string description;
        private string customerKey;
        /// <summary>
        /// DateTime.MinValue means no expiry: ToString prints Never for it, and GetLicense sets it
        /// for a blank or pre-1900 date.
        /// </summary>
        private DateTime expirationDate;
        private bool isActive;

        public Guid LicenseGuid
        {
            get{ return this.licenseGuid;}
            set{ this.licenseGuid = value;}
        }

        public Customer Customer
        {
            get{ return this.customer;}
        }

        public Application Application
        {
            get{ return this.application;}
        }

        public LicenseType LicenseType
        {
            get{ return this.licenseType;}
            set{ this.licenseType = value;}
        }

        public string Description
        {
            get{ return this.description;}
            set{ this.description = value;}
        }

        public string CustomerKey
        {
            get{ return this.customerKey;}
            set{ this.customerKey = value;}
        }

        public DateTime ExpirationDate
        {
            get{ return this.expirationDate;}
            set{ this.expirationDate = value;}
        }

        public bool IsActive
        {
            get{ return this.isActive;}
            set{ this.isActive = value;}
        }

        /// <summary>
        /// Returns the live list with no setter, so callers fill or clear it directly.
        /// </summary>
        public List<Module> AvailableModules
        {
            get{ return availableModules; }
        }

        public List<Module> IssuedModules
        {
            get{ return issuedModules; }
        }

        /// Name from the Customer
        public String CustomerName
        {
            get{ return this.Customer.Name;}
            set{ this.Customer.Name = value;}
        }

        /// Code from the Customer
        public String CustomerCode
        {
            get{ return this.Customer.Code;}
            set{ this.Customer.Code = value;}
        }

        public int CustomerId
        {
            get{ return this.Customer.CustomerId;}
            set{ this.Customer.CustomerId = value;}
        }

        /// Name from the Application
        public String ApplicationName
        {
            get{ return this.Application.Name;}
            set{ this.Application.Name = value;}
        }

        /// Code from the Application
        public String ApplicationCode
        {
            get{ return this.Application.Code;}
            set{ this.Application.Code = value;}
        }
    
        /// <summary>
        /// Determines whether the specified module is listed as an available license.
        /// </summary>
        /// <param name="license">The license.</param>
        /// <param name="moduleCode">The module code. </param>
        /// <returns>
        /// 	<c>true</c> if the specified license has available modules; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsAvailableModule(ILicense license, String moduleCode)
        {
            
            foreach (Module module in license.AvailableModules)
            {
                // Only the stored code is trimmed; moduleCode is compared as given, with ordinal,
                // case-sensitive equality, so 'A1 ' in the list matches 'A1' but a passed ' A1'
                // does not; a null Code in the list throws on Trim.
                if (module.Code.Trim().Equals(moduleCode))
                    return true;
            }

            return false;
        }

        public static bool IsAvailableModule(ILicense license, Module module)
        {
            // Matches by code only, so a different Module object with the same code counts as
            // available.
            return IsAvailableModule(license, module.Code);
        }

        public static bool IsIssuedModule(ILicense license, String moduleCode)
        {
            // Same trimmed, case-sensitive code comparison as IsAvailableModule, run against the
            // issued list instead.
            foreach (Module module in license.IssuedModules)
            {
                if (module.Code.Trim().Equals(moduleCode))
                    return true;
            }

            return false;
        }

        public static bool IsIssuedModule(ILicense license, Module module)
        {
            return IsIssuedModule(license, module.Code);
        }

        /// <summary>
        /// Issues a set of modules.  Only the specified modules will be issued.
        /// </summary>
        /// <param name="license">The license to set the issued on.</param>
        /// <param name="modules">The collection of modules to issue</param>
        /// <returns>A value that indicates if the license was issued with the specified modules.  True if issued else false</returns>
        public static bool IssueModules(ILicense license, List<Module> modules)
        {
            bool anyIsIssued = true;

            //clear list
            license.IssuedModules.Clear();

            //issue modules
            foreach (Module module in modules)
            {
                // The issued list was cleared above, so a module issued earlier but missing from
                // modules loses its issued state; modules not in AvailableModules are skipped, and
                // the IsIssuedModule check keeps a code passed twice from being added twice.
                if (IsAvailableModule(license, module))
                {
                    anyIsIssued = true;
                    
                    if (!IsIssuedModule(license, module))
                        license.IssuedModules.Add(module);
                    
                }

            }

            return anyIsIssued;
        }
    
        /// <summary>
        /// Parses the whole document before checking anything, so a document missing a required
        /// element throws instead of returning false. When the document's type differs from
        /// licenseType, license is left untouched and false is returned. Otherwise modules are
        /// issued and the customer, application, expiry and active values are copied; the target's
        /// LicenseType, Description, CustomerKey and GUID stay as they were.
        /// </summary>
        public static bool IssueLicense(ILicense license, XmlDocument doc, LicenseType licenseType)
        {
            License tempLicense = GetLicense(doc);
            List<Module> tempModules = License.GetModules(doc);

            if( licenseType == tempLicense.LicenseType )
            {
                bool success = License.IssueModules(license, tempModules);
                
                if( success )
                {
                    license.ApplicationCode = tempLicense.Application.Code;
                    license.ApplicationName = tempLicense.Application.Name;
                    license.CustomerCode = tempLicense.Customer.Code;
                    license.CustomerName = tempLicense.Customer.Name;
                    license.CustomerId = tempLicense.Customer.CustomerId;
                    license.ExpirationDate = tempLicense.ExpirationDate;
                    license.IsActive = tempLicense.IsActive;
                }

                return success;
            }
            else
                return false;

        }

        public static string ToString(ILicense license)
        {
            string expTemp;

            // Expires reads Not Active for an inactive license whatever its date; for an active
            // one it reads Never when the date is DateTime.MinValue, otherwise the date in the
            // current culture's long date pattern.
            if( !license.IsActive )
            {
                expTemp = "Not Active";
            }
            else
            {
                if( license.ExpirationDate.Equals(DateTime.MinValue) )
                {
                    expTemp = "Never";
                }
                else
                {
                    expTemp = license.ExpirationDate.ToString("D");
                    
                    // Compared with local time including the time of day, so an expiry earlier
                    // today already shows (Expired).
                    if( license.ExpirationDate < DateTime.Now )
                        expTemp += " (Expired)";
                }
            }


            String modules = "\r\nLicense Information:\r\n" +
                "-------------------------------------------------------\r\n" +
                "\r\nApplication: " + license.ApplicationName +
                "\r\nCustomer: " + license.CustomerCode +" - "+ license.CustomerName +
                "\r\nCustomer ID: " + license.CustomerId +
                "\r\nExpires: " + expTemp +
                "\r\n\r\nIssued Modules:\r\n";

            // Only issued modules are listed, one per line as a tab, a dash and the name; an empty
            // list leaves the heading with nothing under it.
            foreach( Module issuedModule in license.IssuedModules )
            {
                modules += "\t-" + issuedModule.Name + "\r\n"; 
            }

            return modules;
        }

        public License()
        {
            ClearFields();
        }
        
        /// <summary>
        /// Defaults to an active site license that expires one month from now, with an empty GUID,
        /// empty strings and empty module lists; the same Customer and Application objects are kept
        /// and their own ClearFields is called.
        /// </summary>
        public void ClearFields()
        {
            licenseGuid = Guid.Empty;
            customer.ClearFields();
            application.ClearFields();
            licenseType = LicenseType.SiteLicense;
            description = "";
            customerKey = "";
            expirationDate = DateTime.Now.AddMonths( 1 );
            isActive = true;
            availableModules.Clear();
            issuedModules.Clear();
        }

        /// <summary>
        /// Writes this instance's fields but takes the modules as a parameter, so AvailableModules
        /// and IssuedModules are not written unless passed in. Element names must match the XPath
        /// paths GetLicense and GetModules read: applicationID holds Application.Code, customerID
        /// holds Customer.Code, and the numeric id goes in customerIDNumeric.
        /// </summary>
        public XmlDocument CreateXmlDocument(List<Module> modules)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // Every XPath in GetLicense and GetModules starts from this root element name.
            xmlDoc.LoadXml(@"<?xml version='1.0' ?><renroniaLicense></renroniaLicense>");

            //application
            XmlElement applicationKeyElem = xmlDoc.CreateElement("applicationID");
            XmlElement applicationNameElem = xmlDoc.CreateElement("applicationName");

            //customer
            XmlElement customerIDNumericElem = xmlDoc.CreateElement("customerIDNumeric");
            XmlElement customerIDElem = xmlDoc.CreateElement("customerID");
            XmlElement customerNameElem = xmlDoc.CreateElement("customerName");

            //license
            XmlElement expireDateElem = xmlDoc.CreateElement("expirationDate");

            //license type element
            XmlElement licenseTypeElem = xmlDoc.CreateElement("licenseType");

            //active element
            XmlElement isActiveElem = xmlDoc.CreateElement("isActive");


            applicationKeyElem.InnerText = Application.Code;
            applicationNameElem.InnerText = Application.Name;
            customerIDNumericElem.InnerText = Customer.CustomerId.ToString();
            customerIDElem.InnerText = Customer.Code;
            customerNameElem.InnerText = Customer.Name;
            // A DateTime.MinValue expiry is written as a year-0001 date, which GetLicense's
            // pre-1900 check turns back into MinValue.
            expireDateElem.InnerText = ExpirationDate.ToString(LicenseDateTimeFormat);
            licenseTypeElem.InnerText = LicenseType.ToString();
            // bool.ToString gives True or False, both of which Boolean.TryParse in GetLicense
            // accepts.
            isActiveElem.InnerText = IsActive.ToString();

            //append all the newly created elements to the renroniaLicense element
            xmlDoc.DocumentElement.AppendChild(applicationKeyElem);
            xmlDoc.DocumentElement.AppendChild(applicationNameElem);
            xmlDoc.DocumentElement.AppendChild(customerIDNumericElem);
            xmlDoc.DocumentElement.AppendChild(customerIDElem);
            xmlDoc.DocumentElement.AppendChild(customerNameElem);
            xmlDoc.DocumentElement.AppendChild(expireDateElem);
            xmlDoc.DocumentElement.AppendChild(licenseTypeElem);
            xmlDoc.DocumentElement.AppendChild(isActiveElem);

            
            //modules
            foreach (Module module in modules)
            {
                XmlElement moduleElem = xmlDoc.CreateElement("module");
                XmlElement moduleIDElem = xmlDoc.CreateElement("moduleID");
                XmlElement moduleNameElem = xmlDoc.CreateElement("moduleName");
                XmlElement isEnabledElem = xmlDoc.CreateElement("isEnabled");

                moduleIDElem.InnerText = module.Code;
                moduleNameElem.InnerText = module.Name;
                // Every written module is marked enabled, which GetModules requires in order to
                // return it.
                isEnabledElem.InnerText = "True";

                moduleElem.AppendChild(moduleIDElem);
                moduleElem.AppendChild(moduleNameElem);
                moduleElem.AppendChild(isEnabledElem);

                xmlDoc.DocumentElement.AppendChild(moduleElem);
            }

            return xmlDoc;
        }

        /// <summary>
        /// Undoes ToEncodedString: Base64 decode, Cast128 decrypt under the same derived key, read
        /// as text, then load as XML. Bad Base64 throws FormatException before any decryption. The
        /// StreamReader takes the text encoding from a byte order mark when one is present.
        /// </summary>
        public static XmlDocument FromEncodedString(String customerKey, String applicationKey, String encodedXml)
        {
            //convert to legitmate byte array
            byte[] b = Convert.FromBase64String(encodedXml);
            String realKey = GetRealKey(customerKey, applicationKey);
            byte[] bRes = Cast128.Decrypt(b, realKey);

            String serializedLicense="";
            using( StreamReader sr = new StreamReader(new MemoryStream(bRes), true))
            {
                serializedLicense = sr.ReadToEnd();
            }

            XmlDocument xmlTest = new XmlDocument();
            xmlTest.LoadXml(serializedLicense);
            return xmlTest;
        }

        /// <summary>
        /// Serializes the whole document with OuterXml, encodes it to bytes with Encoding.Default,
        /// encrypts the bytes and returns Base64 text. Neither key may be null, because GetRealKey
        /// reads both lengths.
        /// </summary>
        public static String ToEncodedString(String customerKey, String applicationKey, XmlDocument xmlDoc)
        {

            String serializedLicense;
            serializedLicense = xmlDoc.OuterXml;

            String realKey = GetRealKey( customerKey, applicationKey);
            byte[] b = Cast128.Encrypt(System.Text.Encoding.Default.GetBytes(serializedLicense), realKey);
            
            return Convert.ToBase64String(b);
        }

        /// <summary>
        /// Reads a document in the CreateXmlDocument layout into a new License. applicationID,
        /// applicationName, customerID, customerName and expirationDate are required: when one is
        /// missing, SelectSingleNode returns null and the InnerText access throws.
        /// customerIDNumeric, licenseType and isActive are optional and get the defaults below.
        /// Modules are not read here; GetModules reads them.
        /// </summary>
        public static License GetLicense(XmlDocument xmlDoc)
        {
            License license = new License();

            license.Application.Code = xmlDoc.SelectSingleNode(@"/renroniaLicense/applicationID").InnerText;
            license.Application.Name = xmlDoc.SelectSingleNode(@"/renroniaLicense/applicationName").InnerText;


            XmlNode customerNumerNode = xmlDoc.SelectSingleNode(@"/renroniaLicense/customerIDNumeric");

            int custom;
            // A missing or non-integer customerIDNumeric gives CustomerId 0; for example, 'abc'
            // and an empty string both fail TryParse and end as 0.
            if( customerNumerNode != null)
            {
                string temp;

                temp = customerNumerNode.InnerText;
                if( temp != null && int.TryParse(temp, out custom ) )
                {
                    license.Customer.CustomerId = custom;
                }
                else
                {
                    license.Customer.CustomerId = 0;
                }
            }
            else
                license.Customer.CustomerId = 0;



            license.Customer.Code = xmlDoc.SelectSingleNode(@"/renroniaLicense/customerID").InnerText;
            license.Customer.Name = xmlDoc.SelectSingleNode(@"/renroniaLicense/customerName").InnerText;

            //license type
            XmlNode licenseTypeNode = xmlDoc.SelectSingleNode(@"/renroniaLicense/licenseType");
            // A missing licenseType element falls back to MachineLicense, not the SiteLicense
            // default that ClearFields sets; text that names no LicenseType value makes Enum.Parse
            // throw.
            license.LicenseType = (LicenseType)Enum.Parse(typeof(LicenseType), licenseTypeNode != null ? licenseTypeNode.InnerText : LicenseType.MachineLicense.ToString());

            

            //expiration date
            string tempExpirationDate = xmlDoc.SelectSingleNode(@"/renroniaLicense/expirationDate").InnerText;

            // Blank or whitespace-only text means no expiry and maps to DateTime.MinValue, which
            // ToString shows as Never.
            if(tempExpirationDate.Trim().Equals(""))
            {
                license.ExpirationDate = DateTime.MinValue;
            }
            else
            {
                // A fixed culture is used instead of the current one, so the same text parses the
                // same way on any machine; parsed dates on or before 1900-01-01 are also treated
                // as no expiry.
                IFormatProvider provider = new CultureInfo(1033);
                license.expirationDate = DateTime.ParseExact(tempExpirationDate, LicenseDateTimeFormat, provider);
                if( license.expirationDate  <= licenseMinDate )
                {
                    license.expirationDate = DateTime.MinValue;
                }
            }


            XmlNode isActiveNode = xmlDoc.SelectSingleNode(@"/renroniaLicense/isActive");

            // A missing isActive element means active; text that Boolean.TryParse rejects, such as
            // 'yes', means inactive. TryParse ignores case and surrounding whitespace.
            if( isActiveNode != null )
            {
                string isActiveStr = isActiveNode.InnerText;
                bool isActiveVal = false;

                if (!Boolean.TryParse(isActiveStr, out isActiveVal))
                {
                    license.IsActive = false;
                }
                else
                {
                    license.IsActive = isActiveVal;
                }
            }
            else
                license.IsActive = true;

            return license;
        }

        /// <summary>
        /// Returns only modules whose isEnabled text, trimmed and in any case, is TRUE; others are
        /// left out rather than returned as disabled. Each module element needs moduleID,
        /// moduleName and isEnabled children, or the InnerText access throws. The list is sized to
        /// the element count, an upper bound on the result.
        /// </summary>
        public static List<Module> GetModules(XmlDocument xmlDoc)
        {
            XmlNodeList nodes = xmlDoc.SelectNodes(@"/renroniaLicense/module");

            List<Module> modules = new List<Module>(nodes.Count);

            foreach (XmlNode node in nodes)
            {
                Module module = new Module();

                module.Code = node.SelectSingleNode("moduleID").InnerText;
                module.Name = node.SelectSingleNode("moduleName").InnerText;
                string isEnabled = node.SelectSingleNode("isEnabled").InnerText;

                if (isEnabled.Trim().ToUpper().Equals("TRUE"))
                    modules.Add(module);
            }

            return modules;
        }

        /// <summary>
        /// Builds the Cast128 key string from both keys. It uses the customer key alone when it is
        /// at least as long as the application key, the application key alone when the customer key
        /// is empty, and otherwise a concatenation of the two. The result is right-padded with
        /// spaces to 16 characters; longer keys are left as they are. For example, customer key ABC
        /// and application key XY give ABC followed by 13 spaces.
        /// </summary>
        private static string GetRealKey(string customerKey, string applicationKey)
        {
            
            string realKey;

            realKey = customerKey.Length >= applicationKey.Length  ? customerKey : ( customerKey.Length != 0 ? customerKey + applicationKey.Substring(customerKey.Length-1)  : applicationKey);

            if( realKey.Length < 16 )
            {
                while( realKey.Length < 16)
                {
                    realKey = realKey + " "; 
                }
            }

            return realKey;
        }

        /// <summary>
        /// GetLicense treats parsed expiry dates on or before this as no expiry.
        /// </summary>
        private static DateTime licenseMinDate = new DateTime(1900, 1, 1);

    }
}
