/*
 * Supplies the RSA key material for license exchange. One fixed public key is used for the
 * client-to-server direction. The server-to-client key pair is kept in system configuration,
 * created and stored the first time it is asked for. Callers then choose whether they get the full
 * pair or only its public part.
 */
using GalnoBex.Cryptography;
using GalnoBex.Data;

namespace GalnoBex.License
{
    public class LicenseEncryption
    {
        /// <summary>
        /// Contains only a modulus and an exponent, so it can encrypt or verify but holds no
        /// private part.
        /// </summary>
        public static string ClientToServerRSAXmlString
        {
            get
            {
                return @"<RSAKeyValue>
    <Modulus>rSd71hKWDJN8tbTPSwh22JlKs08ZF7J2RPoiVIad6yeyUCbFLSiE7HRIEfGxapqPlm0PnPODXQ2FlRDPavUGCdIGF2SUL72ySYcl9VuXuAtOLTAltRfNbRLmCCyPcZ0iXvGD2auQbRal/G9Gz7UdI0bJnKTBgsHbCq2N38hHXqM=</Modulus>
    <Exponent>AQAB</Exponent>
</RSAKeyValue>";
            }
        }
        /// <summary>
        /// Returns the stored key pair, or generates one and writes it to configuration when none
        /// exists. Later calls in the same database then get that same pair.
        /// </summary>
        public static string ServerToClientRSAXmlString(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
            string licenseRsaKeys;
            if (SystemConfiguration.ReadValueBlob(connection, trans, "LicenseRSAKeys", out licenseRsaKeys))
            {
                return licenseRsaKeys;
            }
            string newPair = EncryptHelper.GetNewKeys(true, false);
            SystemConfiguration.WriteValueBlob(connection, trans, "LicenseRSAKeys", newPair);
            return newPair;
        }
        public static string ServerToClientRSAXmlString(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, bool includePrivate)
        {
            string priv = ServerToClientRSAXmlString(connection, trans);
            if (includePrivate)
            {
                return priv;
            }
            // Loads the full pair and exports it with ToXmlString(false), which leaves out the
            // private parameters, so only the public key is returned.
            System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
            rsa.FromXmlString(priv);
            return rsa.ToXmlString(false);
        }
    }
}
