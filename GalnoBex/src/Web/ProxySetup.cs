/*
 * Holds proxy and TLS settings, loads them from and writes them to an XML node, and turns them
 * into a WebProxy. LoadFromNode starts from the constructor's defaults and overrides each value
 * found in child elements, and WriteXml stores the same values back under a named element.
 * FixUrlServicePoint applies the TLS choice and the revocation check to the process-wide
 * ServicePointManager and may rewrite the URL to HTTPS, so it affects every later request, not
 * just those using this proxy. GetProxy returns a WebProxy only when OverrideSystem is set.
 */
using GalnoBex.Xml;
using System;
using System.Net;
using System.Text;
using System.Xml;

namespace GalnoBex.Web
{
    public class ProxySetup
    {
        private bool forceSSL;
        public bool ForceSSL
        {
            get { return forceSSL; }
            set { forceSSL = value; }
        }

        private bool checkCertificateRevocationList;
        public bool CheckCertificateRevocationList
        {
            get { return checkCertificateRevocationList; }
            set { checkCertificateRevocationList = value; }
        }

        private SSLOptions sslOptions;
        public SSLOptions SSLOptions
        {
            get { return sslOptions; }
            set { sslOptions = value; }
        }

        private object tag;
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        private bool overrideSystem;
        public bool OverrideSystem
        {
            get { return overrideSystem; }
            set { overrideSystem = value; }
        }

        private bool bypassProxyOnLocal;
        public bool BypassProxyOnLocal
        {
            get { return bypassProxyOnLocal; }
            set { bypassProxyOnLocal = value; }
        }

        private string address;
        public string Address
        {
            get { return address; }
            set { address = value; }
        }

        private int port;
        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        private string username;
        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        /// <summary>
        /// Holds the password as Base64 of its UTF-8 bytes, which anyone can reverse; the Password
        /// property encodes on set and decodes on get.
        /// </summary>
        private string encodedPassword;
        public string Password
        {
            get
            {
                // An empty stored value, the ClearFields default, comes back as an empty string
                // without decoding.
                if (encodedPassword.Trim().Length == 0)
                {
                    return "";
                }
                byte[] bytes = Convert.FromBase64String(encodedPassword);
                return Encoding.UTF8.GetString(bytes);
            }
            set
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                encodedPassword = Convert.ToBase64String(bytes);
            }

        }

        private int timeout;
        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        /// <summary>
        /// ClearFields supplies every default, so a fresh instance forces HTTPS, uses TLS 1.2,
        /// checks revocation and does not override the system proxy.
        /// </summary>
        public ProxySetup()
        {
            ClearFields();
        }

        /// <summary>
        /// A null proxySetup gets the same defaults as ClearFields: force HTTPS, TLS 1.2 and
        /// revocation checking.
        /// </summary>
        public static string FixUrlServicePoint(ProxySetup proxySetup, string url)
        {
            string newUrl = url;
            bool doForceSSL = true;
            bool doCheckCertificateRevocationList = true;
            SSLOptions oSSLOptions = SSLOptions.TLS12;
            if (proxySetup != null)
            {
                doForceSSL = proxySetup.ForceSSL;
                oSSLOptions = proxySetup.SSLOptions;
                doCheckCertificateRevocationList = proxySetup.CheckCertificateRevocationList;
            }

            if (doForceSSL)
            {
                newUrl = newUrl.Replace("http://", "https://");
            }

            try
            {
                // Each case replaces the whole allowed-protocol set with a single version; for
                // example, TLS12 allows only TLS 1.2.
                switch (oSSLOptions)
                {
                    case SSLOptions.SSL3:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3;
                        break;

                    case SSLOptions.TLS1:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                        break;

                    case SSLOptions.TLS11:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
                        break;

                    case SSLOptions.TLS12:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;

                    case SSLOptions.TLS13:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13;
                        break;

                    // DEFAULT leaves ServicePointManager.SecurityProtocol at its current value,
                    // including one set by an earlier call.
                    case SSLOptions.DEFAULT:
                        break;

                    // Catches values with no name in the enum, such as a number parsed by
                    // LoadFromNode.
                    default:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        break;
                }


            }
            catch (Exception exc)
            {
                // Reached when the runtime rejects the chosen protocol, since the setter throws
                // NotSupportedException for values it does not support; the operating system then
                // picks the protocol.
                System.Diagnostics.Debug.WriteLine("ProxyServer.FixURLServicePoint Exception: " + exc.Message);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            }

            // Applied whether or not the protocol switch succeeded.
            ServicePointManager.CheckCertificateRevocationList = doCheckCertificateRevocationList;

            return newUrl;
        }

        /// <summary>
        /// Also the source of LoadFromNode's fallbacks: the Port of 80 and Timeout of 100000 set
        /// here are passed there as defaults.
        /// </summary>
        protected void ClearFields()
        {
            forceSSL = true;
            this.SSLOptions = SSLOptions.TLS12;
            checkCertificateRevocationList = true;
            overrideSystem = false;
            bypassProxyOnLocal = false;
            address = "";
            port = 80;
            username = "";
            encodedPassword = "";
            timeout = 100000;
        }
        public WebProxy GetProxy()
        {
            // A null result tells the caller that this setup supplies no proxy.
            if (overrideSystem == false)
            {
                return null;
            }

            WebProxy proxy = new WebProxy();
            proxy.BypassProxyOnLocal = bypassProxyOnLocal;
            // Address must include a scheme so that Address, ":" and Port together form an
            // absolute URI; otherwise the Uri constructor throws UriFormatException, as it does
            // for an empty Address, which gives ":80".
            proxy.Address = new Uri(address + ":" + port.ToString());
            // A blank username switches to the current user's default credentials instead of a
            // NetworkCredential.
            if (username.Trim().Length == 0)
            {
                proxy.Credentials = null;
                proxy.UseDefaultCredentials = true;
            }
            else
            {
                proxy.UseDefaultCredentials = false;
                proxy.Credentials = new NetworkCredential(username, Password);
            }

            return proxy;
        }
        public static ProxySetup LoadFromNode(XmlNode xmlNode)
        {
            // A missing node yields the constructor defaults.
            if (xmlNode == null)
            {
                return new ProxySetup();
            }

            ProxySetup proxySetup = new ProxySetup();
            // Each ".//" path matches the first descendant with that name at any depth below
            // xmlNode, not only direct children.
            proxySetup.ForceSSL = GalnoBex.Xml.XmlHelper.NodeBool(xmlNode.SelectSingleNode(".//ForceSSL"), true);
            proxySetup.CheckCertificateRevocationList = GalnoBex.Xml.XmlHelper.NodeBool(xmlNode.SelectSingleNode(".//CheckCertificateRevocationList"), true);

            string sslOptionsString = XmlHelper.NodeValue(xmlNode.SelectSingleNode(".//SSLOptions"));
            if (string.IsNullOrEmpty(sslOptionsString))
            {
                proxySetup.SSLOptions = SSLOptions.TLS12;
            }
            else
            {
                try
                {
                    // Enum.Parse is case-sensitive here, so "tls12" fails and falls back to TLS12.
                    // A numeric string such as "99" parses without error, and FixUrlServicePoint's
                    // default case later maps it to TLS 1.2.
                    proxySetup.SSLOptions = (SSLOptions)Enum.Parse(typeof(SSLOptions), sslOptionsString);
                }
                catch
                {
                    proxySetup.SSLOptions = SSLOptions.TLS12;
                }
            }
            proxySetup.OverrideSystem = GalnoBex.Xml.XmlHelper.NodeBool(xmlNode.SelectSingleNode(".//OverrideSystem"));
            proxySetup.BypassProxyOnLocal = GalnoBex.Xml.XmlHelper.NodeBool(xmlNode.SelectSingleNode(".//BypassProxyOnLocal"));
            proxySetup.Address = GalnoBex.Xml.XmlHelper.NodeValue(xmlNode.SelectSingleNode(".//Address"));
            // The instance's current values, 80 here and 100000 for Timeout, are passed to NodeInt
            // as the fallback.
            proxySetup.Port = GalnoBex.Xml.XmlHelper.NodeInt(xmlNode.SelectSingleNode(".//Port"), proxySetup.Port);
            proxySetup.Username = GalnoBex.Xml.XmlHelper.NodeValue(xmlNode.SelectSingleNode(".//Username"));
            // Read as plain text and Base64-encoded by the Password setter.
            proxySetup.Password = GalnoBex.Xml.XmlHelper.NodeValue(xmlNode.SelectSingleNode(".//Password"));
            proxySetup.Timeout = GalnoBex.Xml.XmlHelper.NodeInt(xmlNode.SelectSingleNode(".//Timeout"), proxySetup.Timeout);

            return proxySetup;
        }
        public void WriteXml(XmlDocument doc, string p)
        {
            // The "//" search finds the first element named p anywhere in the document; if there
            // is none, a new one is appended to the root element, which must exist.
            XmlNode xmlNode = doc.SelectSingleNode("//" + p);
            if (xmlNode == null)
            {
                xmlNode = doc.CreateElement(p);
                doc.DocumentElement.AppendChild(xmlNode);
            }

            //Write vars
            GalnoBex.Xml.XmlHelper.AddSetValue(xmlNode, "ForceSSL", forceSSL.ToString());
            GalnoBex.Xml.XmlHelper.AddSetValue(xmlNode, "CheckCertificateRevocationList", checkCertificateRevocationList.ToString());
            GalnoBex.Xml.XmlHelper.AddSetValue(xmlNode, "SSLOptions", this.SSLOptions.ToString());
            GalnoBex.Xml.XmlHelper.AddSetValue(xmlNode, "OverrideSystem", overrideSystem.ToString());
            GalnoBex.Xml.XmlHelper.AddSetValue(xmlNode, "BypassProxyOnLocal", bypassProxyOnLocal.ToString());
            GalnoBex.Xml.XmlHelper.AddSetValue(xmlNode, "Address", Address);
            GalnoBex.Xml.XmlHelper.AddSetValue(xmlNode, "Port", Port.ToString());
            GalnoBex.Xml.XmlHelper.AddSetValue(xmlNode, "Username", Username.ToString());
            // Password is written decoded, so the XML holds plain text, which is the form
            // LoadFromNode reads back.
            GalnoBex.Xml.XmlHelper.AddSetValue(xmlNode, "Password", Password.ToString());
            GalnoBex.Xml.XmlHelper.AddSetValue(xmlNode, "Timeout", Timeout.ToString());
        }
    }//class
}
