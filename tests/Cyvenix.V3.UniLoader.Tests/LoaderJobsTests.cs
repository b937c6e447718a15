/*
 * Integration tests that run the loader against a local MarketServer serving a temporary folder.
 * Each test writes market files and Applications.xml under its Deploy folder, loads the list
 * through MainViewModel.Default, and checks on disk what install, update, clear and open leave
 * behind, and how download errors surface. Downloads end asynchronously, so RunDownload waits for
 * IsDownloading to turn false. Dispose clears the installed applications, then stops the server
 * and deletes the market folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Cyvenix.V3.UniLoader.Helper;
using Cyvenix.V3.UniLoader.Properties;
using Cyvenix.V3.UniLoader.ViewModel;
using Xunit;

namespace Cyvenix.V3.UniLoader.Tests
{
    // The jobs share MainViewModel.Default and the settings, so they run one after another in this class.
    public class LoaderJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own random market folder.
        /// </summary>
        private readonly string _market = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly MarketServer.MarketServer _server;

        public LoaderJobsTests()
        {
            // Binding port 0 lets the system pick a free port, which is read and then released for
            // the HTTP listener to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = new MarketServer.MarketServer(_market, string.Format("http://localhost:{0}/", port));
            Settings.Default["MainServerUrl"] = string.Format("http://localhost:{0}", port);
        }

        public void Dispose()
        {
            // Applications is still null if the test loaded no list.
            foreach (var app in MainViewModel.Default.Applications ?? new List<InstalledApplicationVm>())
            {
                app.Clear();
            }
            _server.Dispose();
            Directory.Delete(_market, true);
        }

        private static XElement Application(string folder, string version)
        {
            // Folder equals Name, Config/app.ini is listed under Localize, and both shortcuts
            // target bin/run.sh. The Program shortcut goes under UniLoaderTests, the folder that
            // Shortcuts looks in.
            return new XElement("Application", new XAttribute("Name", folder), new XAttribute("Folder", folder), new XAttribute("Version", version),
                new XElement("Localize", new XElement("File", new XAttribute("Path", "Config/app.ini"))),
                new XElement("Shortcut",
                    new XElement("Desktop", new XAttribute("Name", folder), new XAttribute("Target", "bin/run.sh")),
                    new XElement("Program", new XAttribute("Name", folder), new XAttribute("Target", "bin/run.sh"), new XAttribute("Folder", "UniLoaderTests"))));
        }

        private void MarketFile(string folder, string path, string text)
        {
            // Market files sit under Deploy/folder, the address built from DownloadUrl and the
            // folder name.
            var file = Path.Combine(_market, "Deploy", folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        private static string WorkFile(string folder, string path)
        {
            // Installed files are expected beside the test assembly; the directory is made so
            // tests can seed files there before loading or installing.
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }

        // Writes Applications.xml and loads the list as the main window does.
        private List<InstalledApplicationVm> Load(params XElement[] applications)
        {
            Directory.CreateDirectory(Path.Combine(_market, "Deploy"));
            new XElement("Applications", applications).Save(Path.Combine(_market, "Deploy", "Applications.xml"));
            MainViewModel.Default.Load();
            return MainViewModel.Default.Applications;
        }

        private static void RunDownload(InstalledApplicationVm app, Action job)
        {
            var done = new ManualResetEventSlim();
            // A download counts as done when IsDownloading turns false; the handler is attached
            // before job runs, so an early end is still caught.
            PropertyChangedEventHandler handler = (sender, args) =>
            {
                if (args.PropertyName == "IsDownloading" && !app.IsDownloading)
                    done.Set();
            };
            app.PropertyChanged += handler;
            job();
            // On timeout this assertion fails the test.
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "the download did not end");
            app.PropertyChanged -= handler;
        }

        private InstalledApplicationVm Install(string folder)
        {
            // When run, the script creates a file named like itself plus .opened, which the Open
            // test waits for.
            MarketFile(folder, "bin/run.sh", "#!/bin/sh\ntouch \"$0.opened\"\n");
            MarketFile(folder, "Config/app.ini", "market=1");
            var app = Load(Application(folder, "1.0.0.0")).Single();
            RunDownload(app, app.Install);
            return app;
        }

        private static string[] Shortcuts(string name)
        {
            return new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".url"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "UniLoaderTests", name + ".url")
            };
        }

        [Fact]
        public void ListsApplicationsWithServerVersionAndLocalState()
        {
            File.WriteAllText(WorkFile("ListOne", "updater.xml"), "<Application Version=\"0.9.0.0\" />");

            var apps = Load(Application("ListOne", "1.0.0.0"), Application("ListTwo", "2.0.0.0"));

            Assert.Equal(new[] { "ListOne", "ListTwo" }, apps.Select(a => a.Name));
            Assert.Equal(new[] { new Version(1, 0, 0, 0), new Version(2, 0, 0, 0) }, apps.Select(a => a.ServerVersion));
            Assert.True(apps[0].IsInstalled);
            Assert.Equal(new Version(0, 9, 0, 0), apps[0].LocalVersion);
            Assert.False(apps[1].IsInstalled);
        }

        [Fact]
        public void InstallDownloadsEveryFileSavesUpdaterAndMakesShortcuts()
        {
            var app = Install("Inst");

            Assert.Null(app.DownloadError);
            foreach (var path in new[] { "bin/run.sh", "Config/app.ini" })
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(_market, "Deploy", "Inst", path)), File.ReadAllBytes(Path.Combine(app.WorkPath, path)));
            }
            Assert.True(File.Exists(app.LocalUpdaterFilePath));
            Assert.True(app.IsInstalled);
            Assert.Equal(app.ServerVersion, app.LocalVersion);
            // The count is 3 although the market folder holds two files, and FilesCount must equal
            // it.
            Assert.Equal(3, app.FilesDownloadCount);
            Assert.Equal(app.FilesCount, app.FilesDownloadCount);
            foreach (var shortcut in Shortcuts("Inst"))
            {
                // Each shortcut's URL is the file URI of the installed run.sh.
                Assert.Contains("URL=" + new Uri(Path.Combine(app.WorkPath, "bin/run.sh")).AbsoluteUri, File.ReadAllText(shortcut));
            }
        }

        [Fact]
        public void UpdateTakesTheNewFilesAndKeepsLocalizeFiles()
        {
            Install("Upd");
            // The local ini now differs from the market's new one; as a Localize file it must
            // survive the update.
            File.WriteAllText(WorkFile("Upd", "Config/app.ini"), "mine=1");
            MarketFile("Upd", "bin/run.sh", "#!/bin/sh\necho 2\n");
            MarketFile("Upd", "Config/app.ini", "market=2");

            var app = Load(Application("Upd", "2.0.0.0")).Single();
            // The command reads 更新 while the server version is newer and, as checked below, 修复
            // once both versions match.
            Assert.Equal("更新", app.UpdateCommandText);
            RunDownload(app, app.Update);

            Assert.Equal("#!/bin/sh\necho 2\n", File.ReadAllText(Path.Combine(app.WorkPath, "bin/run.sh")));
            Assert.Equal("mine=1", File.ReadAllText(Path.Combine(app.WorkPath, "Config/app.ini")));
            Assert.Equal(new Version(2, 0, 0, 0), app.LocalVersion);
            Assert.Equal("修复", app.UpdateCommandText);
        }

        [Fact]
        public void ClearDeletesTheFolderAndShortcuts()
        {
            var app = Install("Clr");
            // A copy of the shell under the folder, which takes a second to exit once asked to close.
            var shell = WorkFile("Clr", "bin/sh");
            File.Copy("/bin/sh", shell);
            // The trap makes the shell wait a second after TERM before exiting, so Clear must wait
            // for the process to end, not only signal it, for HasExited to hold right after.
            var running = Process.Start(shell, "-c \"trap 'sleep 1; exit' TERM; while :; do sleep 0.1; done\"");

            app.Clear();

            Assert.True(running.HasExited);

            Assert.False(Directory.Exists(app.WorkPath));
            Assert.All(Shortcuts("Clr"), shortcut => Assert.False(File.Exists(shortcut)));
            Assert.False(app.IsInstalled);
        }

        [Fact]
        public void OpenStartsTheFirstShortcutsTarget()
        {
            var app = Install("Open");
            var target = Path.Combine(app.WorkPath, "bin/run.sh");
            // A downloaded file has no execute bit, so the script is made executable before
            // opening.
            Process.Start("chmod", "+x " + target).WaitForExit();

            app.OpenCommand.Execute(null);

            // Opening returns before the script runs; the test polls up to 30 s for the marker
            // file.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(target + ".opened"), TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void BrokenUpdaterReadsAsNotInstalledAndAMissingMarketFolderOrFileIsADownloadError()
        {
            // Truncated XML: an unreadable updater.xml must read as not installed.
            File.WriteAllText(WorkFile("Ghost", "updater.xml"), "<Application Version=");
            MarketFile("Gone", "a.txt", "a");

            var apps = Load(Application("Ghost", "1.0.0.0"), Application("Gone", "1.0.0.0"));
            Assert.False(apps[0].IsInstalled);
            // Gone's files leave the market once they are listed.
            apps[1].PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "FilesCount" && apps[1].FilesCount > 1)
                    Directory.Delete(Path.Combine(_market, "Deploy", "Gone"), true);
            };
            // Both applications must end their install with a DownloadError set and stay not
            // installed.
            foreach (var app in apps)
            {
                RunDownload(app, app.Install);
                Assert.NotNull(app.DownloadError);
                Assert.False(app.IsInstalled);
            }
        }

        [Fact]
        public void DownloadFileDeletesAndThrowsOnAChecksumMismatch()
        {
            MarketFile("Sum", "a.txt", "abc");
            var local = Path.Combine(_market, "local", "a.txt");

            // Size 3 equals the length of abc, leaving the MD5 comparison to decide.
            Assert.Throws<InvalidDataException>(() => MarketApi.DownloadFile(MainViewModel.Default.DownloadUrl, "Sum", "a.txt", "00000000000000000000000000000000", local, 3));
            // A failed check must also remove the downloaded file.
            Assert.False(File.Exists(local));
        }
    }
}
