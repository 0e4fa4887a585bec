/*
 * Drives FRConnection over plain HTTP against an FRServer.Server on a free loopback port with two
 * known accounts. It checks password login and which connection owns the session cookie. xUnit
 * makes a new class instance per test, so each test gets its own server, which Dispose shuts down.
 */
using System;
using System.Collections.Generic;
using Alravik.VisualCasino.FRClient7;
using GalnoBex.Web;
using Xunit;

namespace Alravik.Tests.FRClient7
{
    /// <summary>004's FRConnection against the FRServer stand-in on a free 127.0.0.1 port.</summary>
    public class FRConnectionTests : IDisposable
    {
        const string Ann = "ann@example.org", AnnPassword = "s3cret&=x";
        /// <summary>
        /// Port 0 lets the server take any free port, which is read back from Port when the URL is
        /// built.
        /// </summary>
        readonly FRServer.Server server = new FRServer.Server(0, new Dictionary<string, string> { [Ann] = AnnPassword, ["bob@example.org"] = "pw" });

        /// <summary>
        /// ForceSSL is off so the plain http address can be used.
        /// </summary>
        FRConnection NewConnection() => new FRConnection(new ProxySetup { ForceSSL = false }, "http://127.0.0.1:" + server.Port + "/");

        public void Dispose() => server.Dispose();

        [Fact]
        public void Connect_AcceptsOnlyTheRightPassword()
        {
            var connection = NewConnection();
            Assert.False(connection.Connect(Ann, "wrong"));
            Assert.False(connection.Connected);
            Assert.True(connection.Connect(Ann, AnnPassword));
            Assert.True(connection.Connected);
        }

        [Fact]
        public void CheckCookie_HoldsForTheOwner_UntilDisconnectOrANewerLogin()
        {
            var connection = NewConnection();
            connection.Connect(Ann, AnnPassword);
            // The cookie belongs to the account that logged in, so checking it for the other
            // account fails.
            Assert.False(connection.CheckCookie("bob@example.org"));
            Assert.True(connection.CheckCookie(Ann));
            connection.Disconnect();
            Assert.False(connection.Connected);
            Assert.False(connection.CheckCookie(Ann));

            var first = NewConnection();
            var second = NewConnection();
            first.Connect(Ann, AnnPassword);
            second.Connect(Ann, AnnPassword);
            // A newer login for the same account takes over, and the earlier connection's cookie
            // stops checking out.
            Assert.False(first.CheckCookie(Ann));
            Assert.True(second.CheckCookie(Ann));
        }
    }
}
