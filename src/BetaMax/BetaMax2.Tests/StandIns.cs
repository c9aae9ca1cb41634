using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace betamax.Tests
{
    // Startet den Stand-in der Tarifseiten (stubs/rates_server.py) auf einem freien Port
    // und leitet alle WebClient-Abfragen über ihn; ALSA bekommt die Null-Soundkarte aus stubs/alsa.
    public sealed class StandIns : IDisposable
    {
        private readonly Process server;

        public StandIns()
        {
            // Port 0 lets the OS pick a free port, which is released again for the Python server.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "rates_server.py"))) dir = Path.GetDirectoryName(dir);
            server = Process.Start(new ProcessStartInfo("python3", Path.Combine(dir, "stubs", "rates_server.py") + " " + port) { UseShellExecute = false });

            // Retries for about ten seconds. After the hundredth failure the filter no longer
            // matches and the SocketException escapes.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            // This makes ALSA read its configuration from stubs.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "stubs"));
            // Monos WebClient wartet synchron auf Arbeit im Thread-Pool: Threads für alle 66 Abfragen von sites()
            ThreadPool.SetMinThreads(70, 70);
        }

        public void Dispose()
        {
            server.Kill();
        }
    }
}
