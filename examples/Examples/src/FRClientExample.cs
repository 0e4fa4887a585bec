using Alravik.VisualCasino.FRClient7;
using GalnoBex.Web;

namespace Alravik.Examples
{
    /// <summary>FRClient7's FRConnection logging in to the FRServer stand-in.</summary>
    public static class FRClientExample
    {
        public static void Run(string[] args)
        {
            using (var server = new StandIn("FRServer.exe", "ann@example.org:secret"))
            {
                var connection = new FRConnection(new ProxySetup { ForceSSL = false }, "http://127.0.0.1:" + server.Port + "/");
                Console.WriteLine("Connect(ann, wrong): " + connection.Connect("ann@example.org", "wrong"));
                Console.WriteLine("Connect(ann, secret): " + connection.Connect("ann@example.org", "secret"));
                Console.WriteLine("CheckCookie(ann): " + connection.CheckCookie("ann@example.org"));
                connection.Disconnect();
                // The server is disposed only when the using block ends, so these last checks
                // still run while it exists.
                Console.WriteLine("after Disconnect, Connected: " + connection.Connected + ", CheckCookie(ann): " + connection.CheckCookie("ann@example.org"));
            }
        }
    }
}
