/*
 * Holds proxy and TLS settings stored as one row of the ProxySettings table, and applies them.
 * AddFieldValues supplies the columns to save, and SetPropertiesWithReader loads them back with
 * fallbacks for absent or blank SSL columns. A static instance, loaded by RefreshProxySettings and
 * replaced by ClearProxySettings, serves as the application-wide setting. FixUrlServicePoint
 * applies the TLS choice and revocation check to process-wide ServicePointManager state and can
 * rewrite URLs to https. GetProxy and GetProxySetup turn the values into a WebProxy or a
 * ProxySetup.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Net;
using System.Text;
using Renronia.Data;
using GalnoBex.Web;

namespace Alravik.VisualCasino.BL;

public class ProxySetting : DbObject
{
    /// <summary>
    /// RefreshProxySettings fills this instance in place, so references already taken from
    /// AppProxySetting see the refreshed values. ClearProxySettings instead swaps in a new default
    /// object, which earlier references do not see.
    /// </summary>
    private static ProxySetting appProxySetting = new ProxySetting();

// ReSharper disable once PrivateFieldCanBeConvertedToLocalVariable

    private bool checkCertificateRevocationList;

    private bool forceSSL; // Replace http with https

    private bool overrideSystem;
    private bool bypassProxyOnLocal;
    private string address;
    private int port;
    private string username;
    /// <summary>
    /// Holds Base64 of the password's UTF-8 bytes, and this is the form written to and read from
    /// the Password column.
    /// </summary>
    private string encodedPassword;
    /// <summary>
    /// Defaults to 100000, and a 0 read from the database is replaced by that default.
    /// </summary>
    private int timeout;
    private SSLOptions sslOptions;
    private object tag;

    public static ProxySetting AppProxySetting => appProxySetting;

    public bool ForceSSL
    {
        get => forceSSL;
        set => forceSSL = value;
    }

    public bool CheckCertificateRevocationList
    {
        get => checkCertificateRevocationList;
        set => checkCertificateRevocationList = value;
    }

    public SSLOptions SSLOptions
    {
        get => sslOptions;
        set => sslOptions = value;
    }

    public object Tag
    {
        get => tag;
        set => tag = value;
    }

    public Guid ProxySettingGuid
    {
        get => RecordID;
        set => RecordID = value;
    }

    public bool OverrideSystem
    {
        get => overrideSystem;
        set => overrideSystem = value;
    }

    public bool BypassProxyOnLocal
    {
        get => bypassProxyOnLocal;
        set => bypassProxyOnLocal = value;
    }
    public string Address
    {
        get => address;
        set => address = value;
    }

    public int Port
    {
        get => port;
        set => port = value;
    }

    public string Username
    {
        get => username;
        set => username = value;
    }

    public string Password
    {
        // Decoded on every read, and a blank or whitespace-only value yields "". A stored value
        // that is not valid Base64 makes Convert.FromBase64String throw.
        get
        {
            if (encodedPassword.Trim().Length == 0)
            {
                return "";
            }

            var decBuff = Convert.FromBase64String(encodedPassword);
            return Encoding.UTF8.GetString(decBuff);
        }
        // Stores the Base64 form, so "abc" is kept as "YWJj".
        set
        {
            var encBuff = Encoding.UTF8.GetBytes(value);
            encodedPassword = Convert.ToBase64String(encBuff);
        }
    }

    public int Timeout
    {
        get => timeout;
        set => timeout = value;
    }

    public ProxySetting()
    {
        // DbObject is given the table and key column first; ClearFields then puts every field at
        // its default.
        TableName = "ProxySettings";
        RecordIDFieldName = "ProxySettingGUID";
        ClearFields();
    }

    public static string FixUrlServicePoint(ProxySetting proxySetup, string url)
    {
        var fixedUrl = url;
        var forceSSL = true;
        bool checkCertificateRevocationList = true;
        SSLOptions sslOptions = SSLOptions.Tls12;

        if (proxySetup != null)
        {
            forceSSL = proxySetup.ForceSSL;
            sslOptions = proxySetup.SSLOptions;
            checkCertificateRevocationList = proxySetup.CheckCertificateRevocationList;
        }

        if (forceSSL)
        {
            fixedUrl = fixedUrl.Replace("http://", "https://");
        }

        try
        {
            // Each case replaces the whole protocol set with a single version. None leaves the
            // current set unchanged, and unlisted values fall back to TLS 1.2.
            switch (sslOptions)
            {
                case SSLOptions.Ssl3:
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3;
                    break;
                case SSLOptions.Tls:
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                    break;
                case SSLOptions.Tls11:
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
                    break;
                case SSLOptions.Tls12:
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    break;
                case SSLOptions.None:
                    break;
                default:
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    break;
            }
        }
        catch (Exception ex)
        {
            GalnoBex.Logging.ApplicationLogs.AddLog("ProxySetting", "Failed setting SSL Protocol: " + sslOptions + ": " + ex.Message, Microsoft.Extensions.Logging.LogLevel.Debug);

            // If the chosen protocol is rejected, TLS 1.0 is set instead after logging.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
        }

        ServicePointManager.CheckCertificateRevocationList = checkCertificateRevocationList;

        return fixedUrl;
    }

    protected void ClearFields()
    {
        // Defaults are https forced, TLS 1.2, revocation check on, system proxy used, port 80 and
        // timeout 100000. Strings start empty, which the Trim calls in Password and GetProxy rely
        // on.
        ProxySettingGuid = Guid.Empty;
        forceSSL = true;
        SSLOptions = SSLOptions.Tls12;
        checkCertificateRevocationList = true;
        overrideSystem = false;
        bypassProxyOnLocal = false;
        address = "";
        port = 80;
        username = "";
        encodedPassword = "";
        timeout = 100000;
    }

    protected override void AddFieldValues(FieldValuesList values)
    {
        base.AddFieldValues(values);

        values.AddFieldValue("ForceSSL", forceSSL);
        // Stored as the enum member name, which SetPropertiesWithReader turns back into the enum
        // with Enum.Parse.
        values.AddFieldValue("SSLOptions", SSLOptions.ToString());
        values.AddFieldValue("CheckCertificateRevocationList", CheckCertificateRevocationList);

        values.AddFieldValue("OverrideSystem", overrideSystem);
        values.AddFieldValue("BypassProxyOnLocal", bypassProxyOnLocal);
        values.AddFieldValue("Address", address, 200);
        values.AddFieldValue("Port", port);
        values.AddFieldValue("Username", username, 200);
        values.AddFieldValue("Password", encodedPassword, 1000);
        values.AddFieldValue("Timeout", timeout);
    }

    public override void SetPropertiesWithReader(System.Data.Common.DbDataReader reader)
    {
        base.SetPropertiesWithReader(reader);

        // The SSL columns are read in their own try. If reading them throws, the error is logged
        // and the three SSL values fall back to defaults, while the remaining columns below are
        // still read.
        try
        {
            forceSSL = SQLUtils.ReadLogicalInt(reader, "ForceSSL");
            checkCertificateRevocationList = SQLUtils.ReadLogicalInt(reader, "CheckCertificateRevocationList");

            var strSSLOptions = SQLUtils.ReadString(reader, "SSLOptions");

            // A blank SSLOptions also resets forceSSL and revocation checking to true, overriding
            // the values just read.
            if (string.IsNullOrEmpty(strSSLOptions))
            {
                forceSSL = true;
                checkCertificateRevocationList = true;
                sslOptions = SSLOptions.Tls12;
            }
            else
            {
                try
                {
                    // An unparseable name falls back to TLS 1.2 but keeps the forceSSL and
                    // revocation values read above.
                    sslOptions = (SSLOptions)Enum.Parse(typeof(SSLOptions), strSSLOptions);
                }
                catch
                {
                    sslOptions = SSLOptions.Tls12;
                }
            }
        }
        catch (Exception ex)
        {
            GalnoBex.Logging.ApplicationLogs.AddLog("ProxySetting", "Missing SSL Update: " + ex.Message + ": " + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);

            forceSSL = true;
            checkCertificateRevocationList = true;
            sslOptions = SSLOptions.Tls12;
        }

        overrideSystem = SQLUtils.ReadLogicalInt(reader, "OverrideSystem");
        bypassProxyOnLocal = SQLUtils.ReadLogicalInt(reader, "BypassProxyOnLocal");
        address = SQLUtils.ReadString(reader, "Address");
        port = SQLUtils.ReadInt(reader, "Port");
        username = SQLUtils.ReadString(reader, "Username");
        encodedPassword = SQLUtils.ReadString(reader, "Password");
        timeout = SQLUtils.ReadInt(reader, "Timeout");

        if (timeout == 0)
        {
            timeout = 100000;
        }
    }
    /// <summary>
    /// Returns null when OverrideSystem is off, which leaves the caller on the system proxy.
    /// Otherwise the Uri is built from Address followed by ":" and Port, so Address should not
    /// already carry a port. A blank Username selects default credentials; otherwise the decoded
    /// Password is used.
    /// </summary>
    public WebProxy GetProxy()
    {
        if (!overrideSystem)
        {
            return null;
        }

        var proxy = new WebProxy();
        proxy.BypassProxyOnLocal = bypassProxyOnLocal;
        proxy.Address = new Uri(address + ":" + port);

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

    /// <summary>
    /// Opens a connection from factory for the refresh and disposes it in the finally block, even
    /// when the refresh fails.
    /// </summary>
    public static void RefreshProxySettings(IDbConnectionFactory factory)
    {
        var conn = factory.CreateConnection();
        try
        {
            RefreshProxySettings(conn, null);
        }
        finally
        {
            factory.DisposeConnection(conn);
        }
    }

    /// <summary>
    /// Loads the first ProxySettings row into the shared instance. If no row exists, the instance
    /// is marked as new and modified and its current values are saved as a new row. Any exception
    /// is logged at Debug level and swallowed, so earlier values stay in place.
    /// </summary>
    public static void RefreshProxySettings(DbConnection connection, DbTransaction trans)
    {
        try
        {
            if (!appProxySetting.Fetch(connection, trans, "SELECT Top 1 * FROM ProxySettings"))
            {
                appProxySetting.InDatabase = false;
                appProxySetting.SetModifiedFlag();
                appProxySetting.Save(connection, trans);
            }
        }
        catch (Exception ex)
        {
            GalnoBex.Logging.ApplicationLogs.AddLog("ProxySettings.RefreshProxySettings", ex.Message, Microsoft.Extensions.Logging.LogLevel.Debug);
        }
    }

    public static void ClearProxySettings()
    {
        appProxySetting = new ProxySetting();
    }

    /// <summary>
    /// Copies the settings into a ProxySetup; Password here is the decoded plain text.
    /// </summary>
    public ProxySetup GetProxySetup()
    {
        var ps = new ProxySetup
        {
            ForceSSL = ForceSSL,
            CheckCertificateRevocationList = CheckCertificateRevocationList,
            SSLOptions = SSLOptions,
            OverrideSystem = OverrideSystem,
            BypassProxyOnLocal = BypassProxyOnLocal,
            Address = Address,
            Port = Port,
            Username = Username,
            Password = Password,
            Timeout = Timeout
        };

        return ps;
    }

    /// <summary>
    /// Check computers TLS 1.2 status
    /// </summary>
    /// <returns>true/false</returns>
    /// <remarks></remarks>
    public static bool TLS12Check()
    {
        // Tests whether TLS 1.2 can be selected by setting it and catching any exception. The
        // finally block restores the previous protocol set, so the check leaves global state as it
        // found it.
        bool result;
        var tsl12 = ServicePointManager.SecurityProtocol;
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            result = true;
        }
        catch (Exception)
        {
            result = false;
        }
        finally
        {
            ServicePointManager.SecurityProtocol = tsl12;
        }

        return result;
    }
}
