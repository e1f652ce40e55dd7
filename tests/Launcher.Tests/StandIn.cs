/*
 * Starts the Python servers script for one test in its own temporary root, with an HTTP port and a
 * second port taken from FreePort, plus any extra arguments. The constructor blocks until the
 * script prints its "serving" line, picking up the printed public key on the way. Log polls a file
 * the script writes under Root, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Launcher.Tests
{
    /// <summary>The stand-in servers (stubs/servers/servers.py) started for one test, on free local ports.</summary>
    sealed class StandIn : IDisposable
    {
        public readonly string Root = Support.TempDir();
        public readonly int HttpPort = FreePort(), CsPort = FreePort();
        private readonly Process _p;

        /// <summary>
        /// Binding port 0 makes the OS pick a free port; the listener is stopped at once so the
        /// script can bind the port itself.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Script()
        {
            // Walks up from the test output folder through each parent until a folder holding
            // stubs/servers/servers.py is found.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                string s = Path.Combine(d.FullName, "stubs", "servers", "servers.py");
                if (File.Exists(s)) return s;
            }
            throw new FileNotFoundException("stubs/servers/servers.py");
        }

        public StandIn(string args)
        {
            _p = Process.Start(new ProcessStartInfo("python3", "\"" + Script() + "\" --root \"" + Root + "\" --http-port " + HttpPort +
                                                    " --cs-port " + CsPort + " " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Reads stdout line by line. A key line only sets PublicKey; the "serving" line ends
            // the wait and returns.
            string line;
            while ((line = _p.StandardOutput.ReadLine()) != null)
            {
                if (line.StartsWith("manifest public key: ")) PublicKey = line.Substring("manifest public key: ".Length);
                if (line.StartsWith("serving")) return;
            }
            // Reached only when stdout closes before "serving", meaning the script exited; its
            // stderr goes into the message.
            throw new InvalidOperationException("the stand-in servers did not start: " + _p.StandardError.ReadToEnd());
        }

        public string PublicKey { get; private set; }
        public string Base { get { return "http://127.0.0.1:" + HttpPort + "/"; } }

        /// <summary>A log the stand-in keeps, once it holds the text wanted (or as it is after the wait).</summary>
        public string Log(string name, string wanted, int seconds = 15)
        {
            // text keeps the last read, so after a timeout the caller gets the log as it stood, or
            // an empty string if the file never appeared.
            string f = Path.Combine(Root, name), text = "";
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; System.Threading.Thread.Sleep(100))
                if (File.Exists(f) && (text = File.ReadAllText(f)).Contains(wanted)) break;
            return text;
        }

        /// <summary>
        /// Errors are ignored, since the process may already have exited.
        /// </summary>
        public void Dispose() { try { _p.Kill(); _p.WaitForExit(5000); } catch { } }
    }
}
