using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Xunit;

// The library keeps process-wide state (debug mode, the callback), so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelbeFen.Tests
{
    /// <summary>
    /// Starts the stand-in site from stubs/GatewaySite on a free loopback port for the tests and
    /// stops it at the end.
    /// </summary>
    public class GatewaySiteFixture : IDisposable
    {
        private readonly Process site;

        public GatewaySiteFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseURL = "http://127.0.0.1:" + port;

            // The script is found by walking up from the test assembly to the project's root.
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "GatewaySite", "site.py")))
            {
                directory = directory.Parent;
            }
            string script = Path.Combine(directory.FullName, "stubs", "GatewaySite", "site.py");
            site = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port) { UseShellExecute = false });

            // The site is ready once it accepts a connection.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string BaseURL { get; }

        public void Dispose()
        {
            site.Kill();
            site.WaitForExit();
        }
    }

    [CollectionDefinition("Gateway site")]
    public class GatewaySiteCollection : ICollectionFixture<GatewaySiteFixture>
    {
    }
}
