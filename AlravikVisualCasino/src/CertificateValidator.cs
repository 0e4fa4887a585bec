/*
 * Installs a process-wide HTTPS server certificate check that accepts only handshakes with no SSL
 * policy errors, and leaves the choice of protocol to the operating system.
 */
using GalnoBex;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Alravik.VisualCasino
{
    public class CertificateValidator
    {
        private static bool isInit = false;

        private static bool customCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            return error == SslPolicyErrors.None;
        }

        public static void InitValidation()
        {
            // The flag keeps repeat calls from adding the same callback to the shared
            // ServicePointManager delegate again.
            if (!isInit)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(customCertificateValidation);
            }
            isInit = true;
        }
    }
}
