/*
 * Runs UpdateChecker.Check against the UpdateServer program, started with mono on a free port.
 * WebClientSetuper makes that server the process's proxy, so requests for both the update and the
 * websync hosts reach one local folder. The constructor lays out a served folder and an
 * application folder holding old files. Each test then checks the files, the restarts counted
 * through the updater's callback, and the server's log lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using KKMWatcher.IXVATOUpdater;
using KKMWatcher.IXVATOUpdater.FileActions;
using Xunit;

namespace KKMWatcher.Tests
{
    /// <summary>
    /// The self-update as Program joins it, against the update server stand-in run as this
    /// machine's proxy.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        private readonly string _served = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string _app = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly List<string> _requests = new List<string>();
        private readonly Process _server;
        private readonly UpdateChecker _checker;
        private int _restarts;

        public UpdateTests()
        {
            // Binding port 0 lets the system pick a free port, which is then released for the
            // server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();

            Directory.CreateDirectory(Path.Combine(_served, "suite"));
            Directory.CreateDirectory(Path.Combine(_app, "update"));
            Directory.CreateDirectory(Path.Combine(_app, "data"));
            var nlog = typeof(NLog.LogManager).Assembly.Location;
            File.Copy(nlog, Path.Combine(_app, "NLog.dll"));
            // NLog.dll is in the application folder but not in update, so it is fetched whole by
            // GET. suite.txt, which update already holds, is patched through websync instead.
            File.Copy(nlog, Path.Combine(_served, "suite", "NLog.dll"));
            File.WriteAllText(Path.Combine(_app, "suite.txt"), Text("old"));
            File.WriteAllText(Path.Combine(_app, "update", "suite.txt"), Text("old"));
            // excess.txt is listed in no dbxml.xml, and the first test expects it removed from
            // update.
            File.WriteAllText(Path.Combine(_app, "update", "excess.txt"), "excess");
            File.WriteAllText(Path.Combine(_app, "data", "config_service.ini"), "[PROFILE]\nPOSID=42\n");
            File.WriteAllText(Path.Combine(_served, "suite", "suite.txt"), Text("new"));

            _server = Process.Start(new ProcessStartInfo("mono", "UpdateServer.exe " + port + " " + _served)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Output lines arrive on another thread, so _requests is locked both here and in
            // Requests.
            _server.OutputDataReceived += (o, e) => { lock (_requests) _requests.Add(e.Data); };
            _server.BeginOutputReadLine();
            // The server prints one line when it listens.
            for (var i = 0; i < 100 && Requests().Length == 0; i++)
                Thread.Sleep(100);

            // USE_PROTOCOL=http gives http URLs, which the server, listening on plain http, can
            // answer.
            var config = new Config(IniFile.FromString("[PROFILE]\nPOSID=42\n[PROXY]\nURL=http://127.0.0.1:" + port + "\nUSE_PROTOCOL=http\n"));
            new WebClientSetuper(config).Setup();
            var updater = new IXVATOUpdater.IXVATOUpdater(_app, new UrlBuilder(config.PosId, true, config.ProxyUseHttp), () => _restarts++);
            _checker = new UpdateChecker(updater);
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
        }

        private static string Text(string version)
        {
            return string.Join("\n", Enumerable.Range(0, 2000).Select(i => "line " + i + (i == 1000 ? " " + version : "")));
        }

        private void WriteDbXml(params string[] names)
        {
            var entries = names.Select(name =>
            {
                using (var md5 = MD5.Create())
                using (var file = File.OpenRead(Path.Combine(_served, "suite", name)))
                    return "<FILE_ENTRY><name>.\\update\\" + name + "</name><MD5>" + Convert.ToBase64String(md5.ComputeHash(file)) + "</MD5></FILE_ENTRY>";
            });
            File.WriteAllText(Path.Combine(_served, "suite", "dbxml.xml"), "<FCIV>\n" + string.Join("\n", entries) + "\n</FCIV>\n");
        }

        private string[] Requests()
        {
            lock (_requests)
                return _requests.ToArray();
        }

        [Fact]
        public void BringsTheUpdateFolderAndTheApplicationUpToDateFromTheCommonFolder()
        {
            WriteDbXml("NLog.dll", "suite.txt");

            _checker.Check();

            Assert.Equal(Text("new"), File.ReadAllText(Path.Combine(_app, "update", "suite.txt")));
            Assert.True(File.Exists(Path.Combine(_app, "update", "NLog.dll")));
            Assert.False(File.Exists(Path.Combine(_app, "update", "excess.txt")));
            Assert.Equal(Text("new"), File.ReadAllText(Path.Combine(_app, "suite.txt")));
            Assert.True(File.Exists(Path.Combine(_app, "data", "config_service.ini")));
            Assert.Equal(1, _restarts);

            // The server prints its line just after it answers.
            Thread.Sleep(200);
            var requests = Requests();
            // The personal folder has no dbxml.xml and answers 404, so the updater takes the
            // common folder's list.
            Assert.Contains(requests, r => r.EndsWith("/personal/42/dbxml.xml 404"));
            Assert.Contains(requests, r => r.EndsWith("/suite/dbxml.xml 200"));
            Assert.Contains(requests, r => r.StartsWith("POST ") && r.EndsWith("/websync/suite/suite.txt 200"));
            // suite.txt must arrive only as a delta, never as a whole file.
            Assert.DoesNotContain(requests, r => r.StartsWith("GET ") && r.EndsWith("/suite/suite.txt 200"));
            Assert.Contains(requests, r => r.StartsWith("GET ") && r.EndsWith("/suite/NLog.dll 200"));

            // A second Check with nothing changed must not restart again.
            _checker.Check();

            Assert.Equal(1, _restarts);
        }

        [Fact]
        public void DbXmlThatDoesNotParseStopsTheUpdate()
        {
            // Cut-off XML must leave every file as it was and cause no restart.
            File.WriteAllText(Path.Combine(_served, "suite", "dbxml.xml"), "<FCIV><FILE_ENTRY>");

            _checker.Check();

            Assert.Equal(Text("old"), File.ReadAllText(Path.Combine(_app, "suite.txt")));
            Assert.True(File.Exists(Path.Combine(_app, "update", "excess.txt")));
            Assert.Equal(0, _restarts);
        }

        [Fact]
        public void AChangeFromAMissingSourceFolderKeepsTheOldFile()
        {
            // Change returns false when the source folder is missing and leaves the target
            // untouched.
            Assert.False(new FileChanger(_app, Path.Combine(_app, "missing")).Change("suite.txt"));

            Assert.Equal(Text("old"), File.ReadAllText(Path.Combine(_app, "suite.txt")));
        }
    }
}
