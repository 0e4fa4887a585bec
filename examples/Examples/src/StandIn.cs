/*
 * Runs a server executable from the program's base folder under mono, on a loopback port chosen by
 * briefly binding a TcpListener to port 0. The constructor blocks until the child process prints
 * its first line. Dispose kills the process if it is still running and then releases it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Alravik.Examples
{
    /// <summary>A stand-in server started from beside Examples.exe on a free 127.0.0.1 port; disposing stops it.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;

        public int Port { get; }

        public StandIn(string exe, params string[] args)
        {
            // Binding to port 0 lets the OS choose a free port; the listener is stopped right away
            // so the child can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            process = Process.Start(new ProcessStartInfo("mono", "\"" + path + "\" " + Port + " " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // Each stand-in prints one line once it listens.
            Console.WriteLine("started: " + process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // A process that has already exited is not killed; in both cases its handle is
            // released.
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }
}
