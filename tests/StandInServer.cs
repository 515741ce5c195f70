// Starts the stand-in remote-access server (stubs/server.js under Node) on a free loopback port for a test.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace MeshCentralRouter.Tests
{
    /// <summary>
    /// Holds the server process together with the values tests need to reach it.
    /// </summary>
    internal sealed class StandInServer : IDisposable
    {
        private Process process;
        public int Port;
        public string Token;
        public Uri ControlUri;
        public string NodeId;

        public static StandInServer Start(string filesFolder = null)
        {
            string stubs = FindStubs();
            string dataFile = Path.Combine(stubs, "data.json");
            string data = File.ReadAllText(dataFile);
            // Port 0 lets the server pick its own port, which it reports on stdout. Stdin is
            // redirected, so this process holds the child's input pipe, passed along with
            // --exit-with-stdin.
            var info = new ProcessStartInfo("node")
            {
                Arguments = "\"" + Path.Combine(stubs, "server.js") + "\" --port 0 --data \"" + dataFile + "\"" + (filesFolder != null ? " --files \"" + filesFolder + "\"" : "") + " --exit-with-stdin",
                WorkingDirectory = stubs,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = false,
                CreateNoWindow = true
            };
            var server = new StandInServer { process = Process.Start(info) };
            var read = server.process.StandardOutput.ReadLineAsync();
            // The first stdout line must read "listening <port>" within 15 s; otherwise the
            // process is killed and the test fails with a clear error.
            if (!read.Wait(15000) || read.Result == null || !read.Result.StartsWith("listening "))
            {
                server.Dispose();
                throw new InvalidOperationException("The stand-in server did not start.");
            }
            server.Port = int.Parse(read.Result.Substring("listening ".Length).Trim());
            // The token and node id are the first auth and nodeid string values in the data file,
            // found by regex rather than a JSON parser. If a key is missing, the value is an empty
            // string.
            server.Token = Regex.Match(data, "\"auth\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
            server.NodeId = Regex.Match(data, "\"nodeid\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
            // The token is escaped because it goes into the query string.
            server.ControlUri = new Uri("ws://127.0.0.1:" + server.Port + "/control.ashx?auth=" + Uri.EscapeDataString(server.Token));
            return server;
        }

        private static string FindStubs()
        {
            // Walks up from the test binaries' folder to the root and takes the first ancestor
            // that holds stubs/server.js.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string stubs = Path.Combine(dir.FullName, "stubs");
                if (File.Exists(Path.Combine(stubs, "server.js"))) return stubs;
            }
            throw new DirectoryNotFoundException("stubs/server.js not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        public void Dispose()
        {
            // A second call returns at once, because process is cleared at the end of the first.
            if (process == null) return;
            // The process may exit between the HasExited check and Kill, which then throws
            // InvalidOperationException; that exception is ignored.
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (InvalidOperationException) { }
            process.Dispose();
            process = null;
        }
    }
}
