/*
 * Returns a local IPv4 or IPv6 address as text by resolving the machine's own host name through
 * DNS.
 */
using System.Net.Sockets;
using System.Net;

namespace GalnoBex.Net
{
    public class IPHelper
    {
        public static string GetLocalIPAddressV4()
        {
            string address = "?";
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());
            // Each match overwrites the previous one, so with two IPv4 entries the second is
            // returned; with no match the result stays "?".
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    address = ip.ToString();
                }
            }
            return address;
        }

        public static string GetLocalIPAddressV6()
        {
            string address = "?";
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    address = ip.ToString();
                }
            }
            return address;
        }
    }
}
