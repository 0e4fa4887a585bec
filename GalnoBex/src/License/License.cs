/*
 * Models a software license tied to an application and a customer, and moves it between three
 * forms: database rows, a plain XML document, and an encrypted XML envelope keyed by the customer
 * key. The data-access methods load a license from the joined select and bind insert and update
 * parameters. CreateXmlDocument and FromXmlDocument are inverses over the same element names and
 * date format, and ToEncodedString and FromEncodedString wrap that XML in encryption.
 * ToAllEncodedString builds a bundle of encoded licenses for one customer or corporate group.
 * InstallLicense takes such a bundle and assigns each license to Property rows in priority order,
 * then deactivates the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using GalnoBex.Data;
using GalnoBex.Xml;
using GalnoBex.Cryptography;
using System.Xml;


namespace GalnoBex.License
{
    /// <summary>
    /// Besides holding license fields, the class supplies the queries, column mapping and parameter
    /// binding that the loader, saver and deleter interfaces ask for, so generic data helpers such
    /// as LoadableExtensions.GetList&lt;License&gt; can load and save it.
    /// </summary>
    public class License : ILicense, ILoaderGuid, ILoader, ISelectQuery, ISaver, IDeleterGuid, IDeleter
    {
        // This is our code name for propertyname module
        // it holds the name of the server so the client
        // can connect to it
        public const string propertyNameCode = "PROPNM";



        // this is our code name for the seats module
        // it holds how many network connections the client
        // can make
        public const string propertySeatsCode = "PROPSEATS";


        public Guid LicenseGuid { get; set; }        
        public Guid ApplicationGuid { get; set; }
        public string ApplicationCode { get; set; }
        public string ApplicationName { get; set; }
        /// <summary>
        /// Read-only view of the backing list: callers can add to or clear it, but cannot replace
        /// it. IssueLicense picks issued modules from this list, and FromXmlDocument fills it.
        /// </summary>
        public List<IApplicationModule> AvailableModules { get { return availableModules; } }        
        public Guid CustomerGuid { get; set; }        
        public string CustomerCode { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string LicenseType { get; set; }
        public string Description { get; set; }
        public string CustomerKey { get; set; }
        /// <summary>
        /// DateTime.MinValue stands for no expiry. ToAllEncodedString does not extend such
        /// licenses, and ExpirationDisplay shows any date within three days of MinValue as
        /// "Unlimited".
        /// </summary>
        public DateTime ExpirationDate { get; set; }
        public bool IsActive { get; set; }

        

        /// <summary>
        /// Holds the modules the license grants. The lookup helpers IsIssuedModuleSingle and
        /// GetIssuedModuleValue search only this list, not AvailableModules.
        /// </summary>
        public List<IApplicationModule> IssuedModules { get { return issuedModules; } }
        

        #region ILoaderGuid Members

        /// <summary>
        /// Exposes LicenseGuid under the generic key name the loader interface expects, so getting
        /// or setting either one changes the same value.
        /// </summary>
        public Guid RecordGuid
        {
            get
            {
                return LicenseGuid;
            }
            set
            {
                LicenseGuid = value;
            }
        }

        #endregion

        #region ILoaderGuid Members


        /// <summary>
        /// Names the key column that generic loads and deletes filter on. It must match the column
        /// name used in SelectQuery and GetDeleteQuery.
        /// </summary>
        public string RecordFieldName
        {
            get { return "LicenseGuid"; }
        }

        #endregion

        #region ILoader Members

        /// <summary>
        /// Column names come from SelectQuery, including its aliases such as ApplicationCode and
        /// CustomerName. A column renamed there must also be renamed here.
        /// </summary>
        public void SetProperties(System.Data.Common.DbDataReader reader)
        {
            LicenseGuid = ReaderUtils.ReadGuid(reader, "LicenseGuid");
            // A row whose key reads as Guid.Empty is treated as not yet saved. Any other row is
            // marked existing, so a later save takes the update path.
            isNew = LicenseGuid.Equals(Guid.Empty);
            ApplicationGuid = ReaderUtils.ReadGuid(reader, "ApplicationGuid");
            ApplicationCode = ReaderUtils.ReadString(reader, "ApplicationCode");
            ApplicationName = ReaderUtils.ReadString(reader, "ApplicationName");
            CustomerGuid = ReaderUtils.ReadGuid(reader, "CustomerGuid");
            CustomerCode = ReaderUtils.ReadString(reader, "CustomerCode");
            CustomerId = ReaderUtils.ReadInt(reader, "CustomerId");
            CustomerName = ReaderUtils.ReadString(reader, "CustomerName");
            LicenseType = ReaderUtils.ReadString(reader, "LicenseType");
            Description = ReaderUtils.ReadString(reader, "Description");
            CustomerKey = ReaderUtils.ReadString(reader, "CustomerKey");
            ExpirationDate = ReaderUtils.ReadDateTime(reader, "ExpirationDate");
            // IsActive is stored as an integer, and ReadLogicalInt turns it into a bool.
            IsActive = ReaderUtils.ReadLogicalInt(reader, "IsActive");
        }

        /// <summary>
        /// Resets the license to an unsaved, empty state and empties both module lists.
        /// ExpirationDate is set to the current time rather than MinValue, so a cleared license
        /// counts as expiring now, not as unlimited.
        /// </summary>
        public void ClearFields()
        {
            LicenseGuid = Guid.Empty;
            isNew = true;
            ApplicationGuid = Guid.Empty;
            ApplicationCode = "";
            ApplicationName = "";
            CustomerGuid = Guid.Empty;
            CustomerCode = "";
            CustomerId = 0;
            CustomerName = "";
            LicenseType = "";
            Description = "";
            CustomerKey = "";
            ExpirationDate = DateTime.Now;
            IsActive = false;
            
            availableModules.Clear();
            issuedModules.Clear();


        }


        #endregion

        #region ISelectQuery Members

        /// <summary>
        /// Inner joins drop any license whose application or customer row is missing. The filters
        /// in ToAllEncodedString refer to Customers and Licenses columns, which this join makes
        /// available.
        /// </summary>
        public string SelectQuery
        {
            get { return @"
SELECT Licenses.*, 
    Applications.Code as ApplicationCode, Applications.Name as ApplicationName ,
    Customers.Code as CustomerCode, Customers.Name as CustomerName, Customers.CustomerID
FROM Licenses
    INNER JOIN Applications
    ON Applications.ApplicationGuid = Licenses.ApplicationGuid
    INNER JOIN Customers
    ON Customers.CustomerGuid = Licenses.CustomerGuid
"; }
        }

        #endregion

        #region ISaver Members

        public bool IsNew
        {
            get
            {
                return isNew;
            }
            set
            {
                isNew = value;
            }
        }

        /// <summary>
        /// Gives an unsaved license a new key before binding, so the insert always has a non-empty
        /// LicenseGuid. The parameter names here must match the @ names in InsertQuery and
        /// UpdateQuery. Only columns that belong to the Licenses table are bound; the application
        /// and customer names come from the joins.
        /// </summary>
        public void SetParameters(System.Data.Common.DbCommand command)
        {
            if (LicenseGuid.Equals(Guid.Empty))
            {
                LicenseGuid = Guid.NewGuid();
            }
            ConnectionUtils.AddParameter(command, "LicenseGuid", LicenseGuid);
            ConnectionUtils.AddParameter(command, "ApplicationGuid", ApplicationGuid);
            ConnectionUtils.AddParameter(command, "CustomerGuid", CustomerGuid);
            ConnectionUtils.AddParameter(command, "LicenseType", LicenseType);
            ConnectionUtils.AddParameter(command, "Description", Description);
            ConnectionUtils.AddParameter(command, "CustomerKey", CustomerKey);
            ConnectionUtils.AddParameter(command, "ExpirationDate", ExpirationDate);
            ConnectionUtils.AddParameter(command, "IsActive", IsActive);


        }

        public string InsertQuery
        {
            get { return @"
INSERT INTO [dbo].[Licenses]
           ([LicenseGuid]
           ,[CustomerGuid]
           ,[ApplicationGuid]
           ,[LicenseType]
           ,[Description]
           ,[CustomerKey]
           ,[ExpirationDate]
           ,[IsActive])
     VALUES
           (@LicenseGuid
           ,@CustomerGuid
           ,@ApplicationGuid
           ,@LicenseType
           ,@Description
           ,@CustomerKey
           ,@ExpirationDate
           ,@IsActive)
"; }
        }

        public string UpdateQuery
        {
            get { return @"
UPDATE [dbo].[Licenses]
   SET [CustomerGuid] = @CustomerGuid
      ,[ApplicationGuid] = @ApplicationGuid
      ,[LicenseType] = @LicenseType
      ,[Description] = @Description
      ,[CustomerKey] = @CustomerKey
      ,[ExpirationDate] = @ExpirationDate
      ,[IsActive] = @IsActive
 WHERE [LicenseGuid] = @LicenseGuid

";
            }
        }

        #endregion

        #region IDeleterGuid Members

        /// <summary>
        /// The module rows are deleted before the license row so that no LicenseModules rows are
        /// left pointing at a removed license. Both statements use the same caller-supplied
        /// parameter name.
        /// </summary>
        public string GetDeleteQuery(string guidParamName)
        {
            return @"

DELETE [dbo].[LicenseModules] WHERE LicenseGuid =  @" + guidParamName + @"

DELETE [dbo].[Licenses] WHERE LicenseGuid =  @" + guidParamName;
        }

        #endregion

        #region IDeleter Members

        /// <summary>
        /// Every license may be deleted. The reason is always empty and the method always returns
        /// true.
        /// </summary>
        public bool CanDelete(out string reason, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
            reason = "";
            return true;
        }

        #endregion

        /// <summary>
        /// Seat count used when the license has no PROPSEATS module, or its value is not an
        /// integer. GetIssuedModuleValue returns "" for a missing module, TryParse fails on that,
        /// and the count becomes 100, so the property is marked active.
        /// </summary>
        public const int defaultSeats = 100;



        /// <summary>
        /// Decrypts an encoded license payload and parses it as XML. The passphrase is the customer
        /// key repeated on both sides of a fixed separator, the same construction ToEncodedString
        /// and FromEncodedString use. Malformed XML makes LoadXml throw.
        /// </summary>
        public static XmlDocument FromEncodedString(System.Data.Common.DbConnection connection, DbTransaction trans, string customerKey, string applicationKey, string encodedFile)
        {
            string xml = EncryptHelper.Decrypt(encodedFile, customerKey + "~!@" + customerKey, customerKey);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;


        }

        /// <summary>
        /// Copies header fields from the root element's direct children into the license. It then
        /// rebuilds IssuedModules from AvailableModules, keeping each module whose code has a
        /// module element anywhere in the document. The kept module objects themselves get their
        /// Value overwritten, not copies of them. The method always returns true.
        /// </summary>
        public static bool IssueLicense(ILicense license, XmlDocument doc)
        {
            license.IssuedModules.Clear();
            license.ApplicationCode = XmlHelper.NodeValue(doc.DocumentElement.SelectSingleNode("applicationID"));
            license.ApplicationName = XmlHelper.NodeValue(doc.DocumentElement.SelectSingleNode("applicationName"));
            license.CustomerId = XmlHelper.NodeInt(doc.DocumentElement.SelectSingleNode("customerIDNumeric"), 0);
            license.CustomerCode = XmlHelper.NodeValue(doc.DocumentElement.SelectSingleNode("customerID"));
            license.CustomerName = XmlHelper.NodeValue(doc.DocumentElement.SelectSingleNode("customerName"));
            license.ExpirationDate = XmlHelper.NodeDate(doc.DocumentElement.SelectSingleNode("expirationDate"));
            license.IsActive = XmlHelper.NodeBool(doc.DocumentElement.SelectSingleNode("isActive"));
            foreach (IApplicationModule mod in license.AvailableModules)
            {
                // Matches a module element whose moduleID child text equals the code. The module
                // code is inserted between single quotes in the XPath.
                if (doc.SelectSingleNode("//module[moduleID='" + mod.Code + "']/moduleID") != null)
                {
                    XmlNode valueNode = doc.SelectSingleNode("//module[moduleID='" + mod.Code + "']/value");
                    if (valueNode != null)
                    {
                        mod.Value = valueNode.InnerText;
                    }
                    else
                    {
                        // A listed module with no value element is treated as an enabled switch.
                        // Its Value becomes "True", which IsIssuedModuleSingle parses as true.
                        mod.Value = true.ToString();
                    }
                    license.IssuedModules.Add(mod);
                }
            }
            return true;

        }



        /// <summary>
        /// Looks a switch-style module up by its code.
        /// </summary>
        public static bool IsIssuedModuleSingle(ILicense license, IApplicationModule module)
        {
            return IsIssuedModuleSingle(license, module.Code);
        }
        /// <summary>
        /// Only Single-type modules with a matching code count; a matching module of another type
        /// is skipped and the search goes on. The Value is parsed as a bool: "True" gives true, and
        /// null or "" gives true. Any other text, such as "yes", gives false. A null moduleCode
        /// throws when Equals is called on it.
        /// </summary>
        public static bool IsIssuedModuleSingle(ILicense license, string moduleCode)
        {
            foreach (IApplicationModule mod in license.IssuedModules)
            {
                if (moduleCode.Equals(mod.Code))
                {
                    if (mod.ModuleType == LicenseModuleType.Single)
                    {
                        bool result = false;
                        if (!Boolean.TryParse(mod.Value, out result))
                        {
                            if (String.IsNullOrEmpty(mod.Value))
                            {
                                return true;
                            }
                            return false;
                        }
                        return result;

                    }
                }
            }
            return false;

        }

        public static string GetIssuedModuleValue(ILicense license, IApplicationModule module)
        {
            return GetIssuedModuleValue(license, module.Code);

        }
        /// <summary>
        /// Returns the Value of the first issued module with this code, or "" when none matches.
        /// Callers such as InstallLicense rely on that "" to fall back to defaultSeats.
        /// </summary>
        public static string GetIssuedModuleValue(ILicense license, string moduleCode)
        {

            foreach (IApplicationModule mod in license.IssuedModules)
            {
                if (moduleCode.Equals(mod.Code))
                {
                    return mod.Value;

                }
            }
            return "";

        }

        /// <summary>
        /// "D" is the long date pattern of the current culture. Dates within three days of
        /// DateTime.MinValue are treated as the no-expiry marker.
        /// </summary>
        public string ExpirationDisplay()
        {
            if (this.ExpirationDate < DateTime.MinValue.AddDays(3))
            {
                return "Unlimited";
            }
            return this.ExpirationDate.ToString("D");
        }

        /// <summary>
        /// Builds a plain-text summary with CRLF line breaks. For modules that are not Single, the
        /// value is appended directly after the name with no separator. Single modules show only
        /// their name.
        /// </summary>
        public string ToDisplay()
        {
            string output = "License Information:\r\n-------------------------------------------------------\r\n";
            output += "\r\nApplication: " + this.ApplicationCode;
            output += "\r\nCustomer:  " + this.CustomerCode;
            output += " - " + this.CustomerName;
            output += "\r\nCustomer ID: " + this.CustomerId.ToString();
            output += "\r\nExpires: " + this.ExpirationDisplay();
            output += "\r\n\r\nIssued Modules:\r\n-------------------------------------------------------\r\n";
            foreach (IApplicationModule mod in this.IssuedModules)
            {
                output += mod.Name;
                if (mod.ModuleType != LicenseModuleType.Single)
                {
                    output += mod.Value;
                }
                output += "\r\n";
            }
            return output;
        }

        public override string ToString()
        {
            return ToDisplay();
        }



        /// <summary>
        /// Decodes every license in the node list, then writes each one's encoded payload onto
        /// Property rows in order. The first choice is a matching name, then a matching CustomerID,
        /// then unassigned active properties. After that, every property not written is
        /// deactivated, and new properties are created for licenses still unplaced. Returns true
        /// with an empty message if any decoded license is active. Otherwise it returns false with
        /// "No active licenses".
        /// </summary>
        public static bool InstallLicense(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, out List<License> licenses, string applicationKey, string customerKey, System.Xml.XmlNodeList bioNodeList, out string message)
        {
            licenses = new List<License>();
            foreach (XmlNode licenseNode in bioNodeList)
            {
                License license = new License();
                // A license whose embedded CustomerKey differs from customerKey is still added to
                // the list. FromEncodedString returns early, so its other fields stay at their
                // initial values and EncodedString stays unset.
                license.FromEncodedString(licenseNode.InnerText, customerKey);

                licenses.Add(license);
            }
            //  So we have the following priorities for setting a license.
            //  1. A property with the customer name is updated.
            //  2. A property with the same customer ID as the license is used.
            //  3. An active property with a blank or zero customer ID is used.

            // Step 1, try to update based on customer name
            List<License> customerNamecandidates = new List<License>();
            // Collects every property written so far. The collection serves both as the stop
            // condition, compared against the license count, and as the exclusion list for the
            // later steps.
            List<Guid> usedPropertyGuids = new List<Guid>();
            foreach (License license in licenses)
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("CustomerName", license.CustomerName);
                List<Property> properties = LoadableExtensions.GetList<Property>(connection, trans, @"
WHERE Properties.PropertyName = @CustomerName 
OR Properties.PropertyNameOnLicenseServer = @CustomerName",
                                                                        parameters);
                // A license whose name matches no property moves on to the CustomerID match in
                // step 2.
                if (properties.Count <= 0)
                {
                    customerNamecandidates.Add(license);
                    continue;
                }
                foreach (Property property in properties)
                {
                    property.PropertyNameOnLicenseServer = license.CustomerName;
                    property.CustomerID = license.CustomerId;
                    string seatString = License.GetIssuedModuleValue(license, License.propertySeatsCode);
                    int seats = 0;
                    if (!Int32.TryParse(seatString, out seats))
                    {
                        seats = License.defaultSeats;
                    }
                    // A seat count of zero or below writes the license but marks the property
                    // inactive.
                    property.IsActive = seats > 0;
                    property.WriteEncodedFile(connection, trans, license.EncodedString);
                    usedPropertyGuids.Add(property.PropertyGuid);
                }
            }


            // Step 2.  Try to update a property ID in the same group as the customer ID
            List<License> corporateGroupCandidates = new List<License>();
            foreach (License license in customerNamecandidates)
            {
                // Stops once the number of properties written is at least the number of licenses.
                // For example, with two licenses where step 1 wrote two properties for the first
                // license, the loop breaks, and the second license is never tried here.
                if (licenses.Count <= usedPropertyGuids.Count)
                {
                    break; // All licenses used no need to continue
                }
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("CustomerID", license.CustomerId);
                List<Property> properties = LoadableExtensions.GetList<Property>(connection, trans, @"
WHERE Properties.CustomerID = @CustomerID
",
                                                                        parameters);
                if (properties.Count <= 0)
                {
                    corporateGroupCandidates.Add(license);
                    continue;
                }
                foreach (Property property in properties)
                {
                    property.PropertyNameOnLicenseServer = license.CustomerName;
                    property.CustomerID = license.CustomerId;
                    string seatString = License.GetIssuedModuleValue(license, License.propertySeatsCode);
                    int seats = 0;
                    if (!Int32.TryParse(seatString, out seats))
                    {
                        seats = License.defaultSeats;
                    }
                    property.IsActive = seats > 0;
                    property.WriteEncodedFile(connection, trans, license.EncodedString);
                    usedPropertyGuids.Add(property.PropertyGuid);
                }

            }

            // The list is reused from here on. It now collects licenses that found no property
            // even in step 3, and those get new properties at the end.
            customerNamecandidates.Clear();
            // Step 3.  Try to update a property ID in the NO group as the customer ID
            foreach (License license in corporateGroupCandidates)
            {
                if (licenses.Count <= usedPropertyGuids.Count)
                {
                    break; // All licenses used no need to continue
                }
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                int count = 0;
                // Binds one parameter per used property as PropertyGuid0, PropertyGuid1 and so on.
                // The same counter order produces the matching placeholders in the NOT IN list
                // below. The query is rebuilt for each license because usedPropertyGuids grows
                // inside the loop.
                foreach (Guid propertyGuid in usedPropertyGuids)
                {
                    parameters.Add("PropertyGuid" + count.ToString(), propertyGuid);
                    count++;
                }

                // Selects properties with no customer assigned that are still active. Every
                // matching property is written with this license, not just one of them.
                string query = "WHERE (Properties.CustomerID IS NULL OR Properties.CustomerID = 0) AND Properties.IsActive <> 0 ";
                if (usedPropertyGuids.Count > 0)
                {
                    query += " AND Properties.PropertyGuid NOT IN (";
                    count = 0;
                    string comma = "";
                    foreach (Guid propertyGuid in usedPropertyGuids)
                    {
                        query += comma + "@PropertyGuid" + count.ToString();
                        comma = ", ";
                        count++;
                    }
                    query += ")";
                }
                List<Property> properties = LoadableExtensions.GetList<Property>(connection, trans, query, parameters);
                if (properties.Count <= 0)
                {
                    customerNamecandidates.Add(license);
                    continue;
                }
                foreach (Property property in properties)
                {
                    property.PropertyNameOnLicenseServer = license.CustomerName;
                    property.CustomerID = license.CustomerId;
                    string seatString = License.GetIssuedModuleValue(license, propertySeatsCode);
                    int seats = 0;
                    if(!int.TryParse(seatString, out seats))
                    {
                        seats = defaultSeats;
                    }
                    property.IsActive = seats > 0;
                    property.WriteEncodedFile(connection, trans, license.EncodedString);
                    usedPropertyGuids.Add(property.PropertyGuid);
                }

            }

            // Deactivate all other properties so they can't log in.
            Dictionary<string, object> parametersDeac = new Dictionary<string, object>();
            // The parameter names and the NOT IN placeholders are generated by the same index
            // order, so @PropertyGuid{i} binds to usedPropertyGuids[i].
            for (int i = 0; i < usedPropertyGuids.Count; i++)
            {
                parametersDeac.Add("PropertyGuid" + i.ToString(), usedPropertyGuids[i]);
            }
            string queryDeac = "";
            int countDeac = 0;
            // With no used properties, the WHERE clause stays empty and the update deactivates
            // every row in Properties.
            if (usedPropertyGuids.Count > 0)
            {
                queryDeac += " WHERE Properties.PropertyGuid NOT IN (";
                string comma = "";
                foreach (Guid propertyGuid in usedPropertyGuids)
                {
                    queryDeac += comma + "@PropertyGuid" + countDeac.ToString();
                    comma = ", ";
                    countDeac++;
                }
                queryDeac += ")";
            }
            // This runs before the new properties below are created, so the update does not touch
            // them.
            ConnectionUtils.ExecuteNonQuery(connection, trans, "UPDATE Properties SET IsActive = 0 " + queryDeac, parametersDeac);

            // Licenses that matched nothing get a property named after the customer. This loop
            // also stops once there are at least as many properties written as there are licenses.
            foreach (License license in customerNamecandidates)
            {
                if (licenses.Count <= usedPropertyGuids.Count)
                {
                    break; // All licenses used no need to continue
                }
                Property property = new Property();
                property.PropertyName = license.CustomerName;
                property.PropertyNameOnLicenseServer = license.CustomerName;
                property.CustomerID = license.CustomerId;
                string seatString = License.GetIssuedModuleValue(license, propertySeatsCode);
                int seats = 0;
                if (!Int32.TryParse(seatString, out seats))
                {
                    seats = defaultSeats;
                }
                property.IsActive = seats > 0;
                property.WriteEncodedFile(connection, trans, license.EncodedString);
                usedPropertyGuids.Add(property.PropertyGuid);
            }

            // Success depends only on whether some decoded license is active, not on how many
            // properties were written.
            foreach (License license in licenses)
            {
                if (license.IsActive)
                {
                    message = "";
                    return true;
                }

            }

            message = "No active licenses";
            return false;




        }

        /// <summary>
        /// These lists are never replaced, only cleared and refilled, so the AvailableModules and
        /// IssuedModules properties always return these same instances.
        /// </summary>
        private List<IApplicationModule> availableModules = new List<IApplicationModule>();
        private List<IApplicationModule> issuedModules = new List<IApplicationModule>();
        /// <summary>
        /// Starts true so that a newly constructed license is inserted on its first save.
        /// SetProperties and ClearFields reset it.
        /// </summary>
        private bool isNew = true;

        /// <summary>
        /// Element names and formats here are the ones FromXmlDocument reads back. Dates use
        /// DateFormat, booleans come out as "True" or "False", and module types are written as enum
        /// names, so a round trip restores the same values. Only issued modules are written, not
        /// available ones.
        /// </summary>
        public XmlDocument CreateXmlDocument()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<?xml version='1.0' ?><BioLicense></BioLicense>");

            XmlElement element = doc.CreateElement("applicationID");
            element.InnerText = this.ApplicationCode;
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("applicationName");
            element.InnerText = this.ApplicationName;
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("customerID");
            element.InnerText = this.CustomerCode;
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("customerIDNumeric");
            element.InnerText = this.CustomerId.ToString();
            doc.DocumentElement.AppendChild(element);



            element = doc.CreateElement("customerName");
            element.InnerText = this.CustomerName;
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("customerKey");
            element.InnerText = this.CustomerKey;
            doc.DocumentElement.AppendChild(element);


            element = doc.CreateElement("expirationDate");
            element.InnerText = this.ExpirationDate.ToString(License.DateFormat);
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("isActive");
            element.InnerText = this.IsActive.ToString();
            doc.DocumentElement.AppendChild(element);

            XmlElement module = doc.CreateElement("issuedModules");
            doc.DocumentElement.AppendChild(module);

            foreach (IApplicationModule appModule in this.issuedModules)
            {
                XmlElement subModule = doc.CreateElement("module");
                module.AppendChild(subModule);

                element = doc.CreateElement("moduleID");
                element.InnerText = appModule.Code;
                subModule.AppendChild(element);

                element = doc.CreateElement("description");
                element.InnerText = appModule.Description;
                subModule.AppendChild(element);

                element = doc.CreateElement("isActive");
                element.InnerText = appModule.IsActive.ToString();
                subModule.AppendChild(element);

                element = doc.CreateElement("name");
                element.InnerText = appModule.Name;
                subModule.AppendChild(element);

                element = doc.CreateElement("value");
                element.InnerText = appModule.Value;
                subModule.AppendChild(element);

                element = doc.CreateElement("moduleType");
                element.InnerText = appModule.ModuleType.ToString();
                subModule.AppendChild(element);
            }
            return doc;
        }

        /// <summary>
        /// Clears the license first, so both module lists hold only the modules from this document.
        /// Each module is added to both lists as the same object. The XPath prefix finds a
        /// BioLicense element anywhere in the document. A missing or unknown moduleType makes
        /// Enum.Parse throw.
        /// </summary>
        public void FromXmlDocument(XmlDocument doc)
        {
            ClearFields();
            string prefix = "//BioLicense";


            ApplicationCode = XmlHelper.NodeValue(doc.SelectSingleNode(prefix + "/applicationID"));
            ApplicationName = XmlHelper.NodeValue(doc.SelectSingleNode(prefix + "/applicationName"));

            CustomerCode = XmlHelper.NodeValue(doc.SelectSingleNode(prefix + "/customerID"));
            CustomerId = XmlHelper.NodeInt(doc.SelectSingleNode(prefix + "/customerIDNumeric"));
            CustomerName = XmlHelper.NodeValue(doc.SelectSingleNode(prefix + "/customerName"));
            CustomerKey = XmlHelper.NodeValue(doc.SelectSingleNode(prefix + "/customerKey"));

            ExpirationDate = XmlHelper.NodeDate(doc.SelectSingleNode(prefix + "/expirationDate"), DateFormat);
            IsActive = XmlHelper.NodeBool(doc.SelectSingleNode(prefix + "/isActive"));
            prefix += "/issuedModules/module";
            foreach (XmlNode node in doc.SelectNodes(prefix))
            {
                ApplicationModule appModule = new ApplicationModule();
                appModule.Code = XmlHelper.NodeValue(node.SelectSingleNode("moduleID"));
                appModule.Description = XmlHelper.NodeValue(node.SelectSingleNode("description"));
                appModule.IsActive = XmlHelper.NodeBool(node.SelectSingleNode("isActive"));
                appModule.Name = XmlHelper.NodeValue(node.SelectSingleNode("name"));
                appModule.Value = XmlHelper.NodeValue(node.SelectSingleNode("value"));
                appModule.ModuleType = (LicenseModuleType)Enum.Parse(typeof(LicenseModuleType), XmlHelper.NodeValue(node.SelectSingleNode("moduleType")));

                this.availableModules.Add(appModule);
                this.issuedModules.Add(appModule);
            }


        }

        /// <summary>
        /// Finds every license with this license's CustomerKey, either for all customers in the
        /// same corporate group or, when the group is blank, for this customer alone. Any that
        /// expire within three months are pushed out and saved. Each license is loaded with its
        /// modules, encrypted, and the results are collected under a bioLicenses root. A non-empty
        /// renroniaEncodedLicense is appended as one more element.
        /// </summary>
        public XmlDocument ToAllEncodedString(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, string renroniaEncodedLicense)
        {



            Dictionary<string, object> parameters = new Dictionary<string, object>();


            // If a customer has no corporate group, it is a corporation unto themselves
            Customer customer = new Customer();
            customer.Load(connection, trans, this.CustomerGuid);
            List<License> licenses;
            if (!string.IsNullOrEmpty(customer.CorporateGroup.Trim()))
            {
                parameters.Add("CorporateGroup", customer.CorporateGroup);
                parameters.Add("CustomerKey", this.CustomerKey);
                licenses = LoadableExtensions.GetList<License>(connection, null, @"WHERE Customers.CorporateGroup = @CorporateGroup
                                                                AND Licenses.CustomerKey = @CustomerKey", parameters);
            }
            else
            {
                parameters.Add("CustomerGuid", customer.CustomerGuid);
                parameters.Add("CustomerKey", this.CustomerKey);
                licenses = LoadableExtensions.GetList<License>(connection, null, @"WHERE Licenses.CustomerGuid = @CustomerGuid
                                                                AND Licenses.CustomerKey = @CustomerKey", parameters);

            }


            XmlDocument doc = new XmlDocument();
            doc.LoadXml(@"<?xml version='1.0' ?>
<bioLicenses>
</bioLicenses>");
            foreach (License license in licenses)
            {
                // If a license is set to expire in less than 3 months, it is extended for 3 months
                // This should stop people not renewing their licenses.
                DateTime expirationLimit = DateTime.Now.AddMonths(3);
                // Example: a license that expires one month from now gets an expiry three months
                // from now and is saved. A license that expires a year out, or one with MinValue,
                // is left as it is.
                if (license.ExpirationDate != DateTime.MinValue && license.ExpirationDate < expirationLimit)
                {
                    license.ExpirationDate = expirationLimit;
                    license.Save(connection, null);
                }
                // Modules are appended without clearing first. IssuedModules on a freshly loaded
                // license is empty, so it ends up with only these modules.
                foreach (LicenseModule module in LicenseModule.GetList(connection, null, license.ApplicationGuid, license.LicenseGuid, false))
                {
                    license.IssuedModules.Add(module);
                }

                string encodedString = license.ToEncodedString();
                XmlElement element = doc.CreateElement("encodedBioLicense");
                element.InnerText = encodedString;
                doc.DocumentElement.AppendChild(element);

            }
            if (!string.IsNullOrEmpty(renroniaEncodedLicense))
            {
                XmlElement element = doc.CreateElement("encodedRenroniaLicense");
                element.InnerText = renroniaEncodedLicense;
                doc.DocumentElement.AppendChild(element);
            }
            return doc;

        }


        /// <summary>
        /// Encrypts the serialized license with the passphrase and the customer key, then replaces
        /// the document with an envelope. The envelope carries the customer key in plain text
        /// beside the ciphertext, so FromEncodedString can check the key before decrypting. Only
        /// the root element's XML is returned, without the declaration.
        /// </summary>
        public string ToEncodedString()
        {
            XmlDocument licenseFile = this.CreateXmlDocument();

            string stringText = licenseFile.DocumentElement.OuterXml;
            stringText = EncryptHelper.Encrypt(CustomerKey + "~!@" + CustomerKey, CustomerKey, stringText);
            licenseFile.LoadXml(@"<?xml version='1.0' ?>
<EncodedBioLicense>    
</EncodedBioLicense>");

            XmlElement element = licenseFile.CreateElement("CustomerKey");
            element.InnerText = CustomerKey;
            licenseFile.DocumentElement.AppendChild(element);


            element = licenseFile.CreateElement("EncodedLicense");
            element.InnerText = stringText;
            licenseFile.DocumentElement.AppendChild(element);
            return licenseFile.DocumentElement.OuterXml;
        }

        /// <summary>
        /// Shared by CreateXmlDocument and FromXmlDocument so that expiration dates round-trip in
        /// the same format.
        /// </summary>
        static string DateFormat = "yyyy-MM-dd";

        /// <summary>
        /// Set by FromEncodedString to the still-encrypted payload. InstallLicense writes this
        /// value onto properties instead of re-encrypting.
        /// </summary>
        public string EncodedString { get; set; }
        /// <summary>
        /// Reverses ToEncodedString. The envelope's CustomerKey must equal the expected key;
        /// otherwise the method returns after setting only CustomerKey. When it matches, the
        /// payload is decrypted and loaded through FromXmlDocument, which overwrites every field
        /// except EncodedString.
        /// </summary>
        public void FromEncodedString(string xmlWithEncodedInformation, string customerKey)
        {


            XmlDocument licenseFile = new XmlDocument();
            licenseFile.LoadXml(xmlWithEncodedInformation);
            CustomerKey = XmlHelper.NodeValue(licenseFile.SelectSingleNode("//CustomerKey"));


            if (CustomerKey != customerKey)
            {
                return;
            }


            this.EncodedString = XmlHelper.NodeValue(licenseFile.SelectSingleNode("//EncodedLicense"));
            string stringText = EncryptHelper.Decrypt(EncodedString, CustomerKey + "~!@" + CustomerKey, CustomerKey);

            licenseFile = this.CreateXmlDocument();
            // LoadXml replaces the whole content of the document built on the line before, so only
            // the decrypted XML is read.
            licenseFile.LoadXml(stringText);

            this.FromXmlDocument(licenseFile);

        }

        /// <summary>
        /// Removes the license file and stamps DeactiveDate with the database server's current time
        /// for every property of the customer. IsActive is not changed here.
        /// </summary>
        public static void DeactivateAll(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, int customerId)
        {
            string query = @"UPDATE Properties 
SET LicenseFile = NULL,
DeactiveDate = GetDate()
WHERE Properties.CustomerID = @CustomerID
";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("CustomerID", customerId);
            ConnectionUtils.ExecuteNonQuery(connection, trans, query, parameters);
        }
    }
}
