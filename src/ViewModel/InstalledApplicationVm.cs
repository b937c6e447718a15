/*
 * View model for one application described by an Application XML element. It tracks the installed
 * version, running state and download progress for binding, and performs install, update,
 * uninstall and launch. A local install lives under WorkPath, and its updater.xml marks completion
 * and holds the local version. Install and Update first close the application's services and
 * processes. DownloadAsync then runs DownloadThreadStart on a task, which fetches the file list,
 * saves localized files to a temp copy, downloads each file, restores the localized files, writes
 * updater.xml, creates shortcuts and starts services. Download errors end up in DownloadError
 * rather than propagating. IsDownloading blocks FreshInstalled and the commands while that work
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using Cyvenix.V3.UniLoader.Helper;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace Cyvenix.V3.UniLoader.ViewModel
{
    public class InstalledApplicationVm : ViewModelBase
    {
        private string _name;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name == value)
                    return;

                _name = value;
                OnPropertyChanged("Name");
            }

        }

        private string _folderName;

        public string FolderName
        {
            get
            {
                return _folderName;
            }
            set
            {
                if (_folderName == value)
                    return;

                _folderName = value;
                OnPropertyChanged("FolderName");
            }

        }

        private bool _isInstalled;


        public bool IsInstalled
        {
            get
            {
                return _isInstalled;
            }
            set
            {
                if (_isInstalled == value)
                    return;

                _isInstalled = value;
                OnPropertyChanged("IsInstalled");
            }
        }

        /// <summary>
        /// Version.CompareTo(null) returns a positive value, so an uninstalled application
        /// (LocalVersion null) shows the update label, as does any version mismatch; only equal
        /// versions show the repair label.
        /// </summary>
        public string UpdateCommandText
        {
            get
            {
                return _serverVersion.CompareTo(_localVersion) != 0 ? "更新" : "修复";
            }
        }

        private bool _isRuning;
        public bool IsRuning
        {
            get
            {
                return _isRuning;
            }
            set
            {
                if (_isRuning == value)
                    return;

                _isRuning = value;
                OnPropertyChanged("IsRuning");
                // RunStateDescription is derived from IsRuning, so its change is announced here
                // too.
                OnPropertyChanged("RunStateDescription");
            }
        }

        public string RunStateDescription
        {
            get
            {
                return IsRuning ? "正在运行" : "未运行";
            }
        }

        /// <summary>
        /// Read from the shared main view model on each access, so every application uses the same
        /// server address.
        /// </summary>
        public string DownloadUrl
        {
            get
            {
                return MainViewModel.Default.DownloadUrl;
            }
        }

        private string _workPath;

        public string WorkPath
        {
            get
            {
                // Cached on first access, so FolderName must be set before then, and later changes
                // to FolderName do not move it. Example: base directory C:\app\ and folder Foo
                // give C:\app\Foo.
                return _workPath ?? (_workPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FolderName)));
            }
        }

        private string _tempPath;
        public string TempPath
        {
            get
            {
                // Holds the temporary copy of localized files during a download. Its parent
                // folder, BaseDirectory\temp, is what CopyLocal and RestoreLocal receive, since
                // both append FolderName themselves.
                return _tempPath ??
                       (_tempPath =
                        string.Format("{0}\\temp\\{1}", AppDomain.CurrentDomain.BaseDirectory, FolderName));
            }
        }
        private string _localUpdaterFilePath;

        public string LocalUpdaterFilePath
        {
            get
            {
                // Written only at the end of a successful download, so FreshInstalled treats its
                // existence as the installed state.
                return _localUpdaterFilePath ?? (_localUpdaterFilePath = Path.Combine(WorkPath, "updater.xml"));
            }
        }

        private XElement _xmlElement;

        public XElement XmlElement
        {
            get { return _xmlElement; }
            set
            {
                if (_xmlElement == value)
                    return;
                _xmlElement = value;
                OnPropertyChanged("XmlElement");
            }
        }

        private Version _serverVersion;

        public Version ServerVersion
        {
            get
            {
                return _serverVersion;
            }
            set
            {
                // Also announces the two values derived from the server version.
                if (_serverVersion == value)
                    return;

                _serverVersion = value;
                OnPropertyChanged("ServerVersion");
                OnPropertyChanged("ServerVersionDescription");
                OnPropertyChanged("UpdateCommandText");
            }

        }

        public string ServerVersionDescription
        {
            get
            {
                return string.Format("V{0}", _serverVersion);
            }
        }

        private Version _localVersion;

        public Version LocalVersion
        {
            get
            {
                return _localVersion;
            }
            set
            {
                if (_localVersion == value)
                    return;

                _localVersion = value;
                OnPropertyChanged("LocalVersion");
                OnPropertyChanged("LocalVersionDescription");
                OnPropertyChanged("UpdateCommandText");
            }

        }

        public string LocalVersionDescription
        {
            get
            {
                return string.Format("V{0}", _localVersion);
            }
        }

        /// <summary>
        /// Total progress steps: one for the file list request plus one per file to download.
        /// </summary>
        private int _filesCount;

        public int FilesCount
        {
            get
            {
                return _filesCount;
            }
            set
            {
                if (_filesCount == value)
                    return;

                _filesCount = value;
                OnPropertyChanged("FilesCount");
            }

        }

        private bool _isDownloading;

        public bool IsDownloading
        {
            get
            {
                return _isDownloading;
            }
            // Set only by DownloadThreadStart, which clears it in a finally block even on failure.
            protected set
            {
                if (_isDownloading == value)
                    return;

                _isDownloading = value;
                OnPropertyChanged("IsDownloading");
            }
        }

        private int _filesDownloadCount;
        public int FilesDownloadCount
        {
            get
            {
                return _filesDownloadCount;
            }
            set
            {
                if (_filesDownloadCount == value)
                    return;

                _filesDownloadCount = value;
                OnPropertyChanged("FilesDownloadCount");
            }
        }

        private string _downloadError;

        public string DownloadError
        {
            get
            {
                return _downloadError;
            }
            set
            {
                if (_downloadError == value)
                    return;

                _downloadError = value;
                OnPropertyChanged("DownloadError");
            }

        }

        private FastCommand _openCommand;
        #region

        /// <summary>
        /// Accepts only an element named Application and reads its Name, Folder and Version
        /// attributes; a missing or malformed Version makes the Version constructor throw.
        /// </summary>
        public InstalledApplicationVm(XElement xml)
        {
            if (xml.Name.LocalName != "Application")
            {
                throw new ArgumentException();
            }

            XmlElement = xml;
            Name = (string)xml.Attribute("Name");
            FolderName = (string)xml.Attribute("Folder");
            ServerVersion = new Version((string)xml.Attribute("Version"));
        }

        /// <summary>
        /// Refreshes installed state from disk and running state from the process list.
        /// </summary>
        public void FreshLocal()
        {
            FreshInstalled();
            FreshRuning();
        }

        public void FreshInstalled()
        {
            try
            {
                // A download in progress may be rewriting updater.xml, so the current state is
                // kept until it finishes.
                if (IsDownloading)
                {
                    return;
                }
                if (File.Exists(LocalUpdaterFilePath))
                {
                    var element = XDocument.Load(LocalUpdaterFilePath);
                    LocalVersion = new Version((string)element.Root.Attribute("Version"));
                    IsInstalled = true;
                    return;
                }
            }
            catch (Exception)
            {
                //文件不存在或解析出错
            }
            // Reached when updater.xml is missing, unreadable or lacks a valid Version attribute;
            // all of these count as not installed.
            IsInstalled = false;
            LocalVersion = null;
        }

        public void FreshRuning(object state=null)
        {
            var processes = Process.GetProcesses();
            IsRuning = processes.Any(a =>
            {
                try
                {
                    // The trailing separator keeps a sibling folder such as Foo2 from matching a
                    // WorkPath ending in Foo. Processes whose main module cannot be read count as
                    // not belonging.
                    return a.MainModule.FileName.StartsWith(WorkPath + Path.DirectorySeparatorChar);
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Copies the files listed under Localize/File, and every file in the folders listed under
        /// Localize/Directory, from WorkPath into targetPath\FolderName. Relative paths are kept,
        /// existing files are overwritten, and entries that do not exist are skipped.
        /// </summary>
        public void CopyLocal(string targetPath)
        {
            var list = new List<string>();
            var localizeFiles = XmlElement.XPathSelectElements("./Localize/File")
                .Select(a => Path.Combine(WorkPath, (string)a.Attribute("Path")))
                .Where(File.Exists);
            var localizeDirectoryFiles = XmlElement.XPathSelectElements("./Localize/Directory")
                 .Select(a => Path.Combine(WorkPath, (string)a.Attribute("Path")))
                 .Where(Directory.Exists)
                 .SelectMany(FileHelper.GetFileList).Select(a => a.Key);

            list.AddRange(localizeFiles);
            list.AddRange(localizeDirectoryFiles);

            targetPath = Path.Combine(targetPath, FolderName);
            foreach (var item in list)
            {
                // Strips WorkPath plus its separator to get the relative path. Example: WorkPath
                // C:\app\Foo and item C:\app\Foo\conf\a.xml give conf\a.xml, which is copied to
                // targetPath\Foo\conf\a.xml.
                var targetFileFullName = Path.Combine(targetPath, item.Substring(WorkPath.Length + 1));
                var targetDirectoryName = Path.GetDirectoryName(targetFileFullName);
                if (!Directory.Exists(targetDirectoryName))
                {
                    Directory.CreateDirectory(targetDirectoryName);
                }
                File.Copy(item, targetFileFullName, true);
            }
        }

        /// <summary>
        /// Reverses CopyLocal: every file under sourcePath\FolderName is copied back to the same
        /// relative path under WorkPath, overwriting what the download wrote.
        /// </summary>
        public void RestoreLocal(string sourcePath)
        {
            var sourceFolder = Path.Combine(sourcePath, FolderName);
            var sourceFiles = FileHelper.GetFileList(sourceFolder).Keys;
            foreach (var sourceFileFullName in sourceFiles)
            {
                var targetFileFullName = Path.Combine(WorkPath, sourceFileFullName.Substring(sourceFolder.Length + 1));
                var targetDirectoryName = Path.GetDirectoryName(targetFileFullName);
                if (!Directory.Exists(targetDirectoryName))
                {
                    Directory.CreateDirectory(targetDirectoryName);
                }
                File.Copy(sourceFileFullName, targetFileFullName, true);
            }
        }

        public void FreshCommands()
        {
            InstallCommand.CanExecute(null);
            UpdateCommand.CanExecute(null);
            ClearCommand.CanExecute(null);
        }

        /// <summary>
        /// Runs the download on a task and, when it ends either way, posts FreshCommands to the UI
        /// dispatcher.
        /// </summary>
        public void DownloadAsync()
        {
            var task = new Task(DownloadThreadStart);
            task.Start();
            task.ContinueWith(task1 => Dispatcher.BeginInvoke(new Action(FreshCommands)));
        }

        public void DownloadThreadStart()
        {
            // Starts progress at 0 of 1, the single step being the file list request, and clears
            // DownloadError from any previous attempt.
            FilesCount = 1;
            FilesDownloadCount = 0;
            IsDownloading = true;
            DownloadError = null;
            // Names the current step for the error message: first the file list, then each file's
            // relative path, then the post-download work.
            var mainStep = "文件清单";
            try
            {
                var allFiles = MarketApi.GetFileList(DownloadUrl, FolderName).ToList();
                if (!allFiles.Any())
                {
                    DownloadError = "没有要下载的文件";
                    return;
                }
                // Example: 5 files give FilesCount 6, and the increment below marks the list step
                // done, showing 1 of 6.
                FilesCount = allFiles.Count() + 1;
                FilesDownloadCount++;

                //保存本地化文件
                var tempFolder = Path.GetDirectoryName(TempPath);
                // Removes leftovers from an earlier run so RestoreLocal copies back only files
                // saved now; CopyLocal recreates folders as needed.
                if (Directory.Exists(TempPath))
                {
                    Directory.Delete(TempPath, true);
                }
                CopyLocal(tempFolder);

                var failures = 0;
                // Runs until every file is downloaded; each success removes its entry from the
                // list.
                for (; allFiles.Any(); )
                {
                    try
                    {
                        // Picks the next file at random from those left; a failed file stays in
                        // the list and may be picked again.
                        var startIndex = new Random().Next(allFiles.Count());
                        var fileInfo = allFiles[startIndex];
                        mainStep = fileInfo.Item1;
                        //下载一个文件
                        MarketApi.DownloadFile(DownloadUrl, FolderName, fileInfo.Item1, fileInfo.Item2, Path.Combine(WorkPath, fileInfo.Item1), fileInfo.Item3);
                        FilesDownloadCount++;
                        allFiles.Remove(fileInfo);
                        // Resets the counter, so only three failures in a row, not three in total,
                        // abort the download.
                        failures = 0;
                    }
                    catch (Exception)
                    {
                        //连续失败3次时放弃下载
                        if (++failures >= 3)
                        {
                            // Rethrows to the outer catch, which records the failing file in
                            // DownloadError; files already downloaded stay in WorkPath.
                            throw;
                        }
                    }
                }

                // Post-download phase: the localized files saved earlier are restored over the
                // downloaded ones before the marker is written.
                mainStep = "完成后";
                //恢复本地化文件
                RestoreLocal(tempFolder);
                if (!Directory.Exists(WorkPath))
                {
                    Directory.CreateDirectory(WorkPath);
                }
                // Saving the server element as updater.xml is what FreshInstalled treats as a
                // completed install; the Version read back below comes from the same element.
                XmlElement.Save(LocalUpdaterFilePath);

                //更新桌面快捷方式
                CreateShortCut();

                //刷新 
                LocalVersion = new Version((string)XmlElement.Attribute("Version"));
                IsInstalled = true;

                // Listed services are started only after the files and the marker are in place.
                StartService();
            }
            catch (Exception ex)
            {
                // Every failure in the method ends here, including the list request and the
                // three-failure abort. ex is formatted whole, so the message includes the
                // exception type and stack trace.
                DownloadError = string.Format("下载{0}出错：{1}", mainStep, ex);
            }
            finally
            {
                IsDownloading = false;
            }
        }

        /// <summary>
        /// Creates a desktop shortcut for each Shortcut/Desktop element and a programs shortcut for
        /// each Shortcut/Program element, with targets resolved relative to WorkPath.
        /// </summary>
        public void CreateShortCut()
        {
            //创建快捷方式
            foreach (var item in XmlElement.XPathSelectElements("./Shortcut/Desktop"))
            {
                var target = Path.Combine(WorkPath, (string)item.Attribute("Target"));
                var name = (string)item.Attribute("Name");
                var desc = (string)item.Attribute("Description");
                ShortcutHelper.CreateDesktopShortcut(name, target, desc);
            }
            foreach (var item in XmlElement.XPathSelectElements("./Shortcut/Program"))
            {
                var target = Path.Combine(WorkPath, (string)item.Attribute("Target"));
                var name = (string)item.Attribute("Name");
                var folder = (string)item.Attribute("Folder");
                var desc = (string)item.Attribute("Description");
                ShortcutHelper.CreateProgramsShortcut(name, target, folder, desc);
            }
        }
        /// <summary>
        /// Starts each Windows service named under WindowsServices/Service that is currently
        /// stopped; names with no matching service are ignored.
        /// </summary>
        public void StartService()
        {
            var services = XmlElement.XPathSelectElements("./WindowsServices/Service").Select(a => a.Attribute("Name").Value);
            if (services.Any())
            {
                var serviceControllers = ServiceController.GetServices();
                foreach (var item in serviceControllers.Where(a => services.Contains(a.ServiceName) && a.Status == ServiceControllerStatus.Stopped))
                {
                    item.Start();
                }
            }
        }
        public void StopService()
        {
            var services = XmlElement.XPathSelectElements("./WindowsServices/Service").Select(a => a.Attribute("Name").Value).ToList();
            if (services.Any())
            {
                var serviceControllers = ServiceController.GetServices();
                foreach (var item in serviceControllers.Where(a => services.Contains(a.ServiceName) && a.Status == ServiceControllerStatus.Running))
                {
                    item.Stop();
                    // Waits up to ten seconds for each service to stop; WaitForStatus throws a
                    // timeout exception if it does not, and that exception reaches the caller.
                    item.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
                }
            }
        }

        /// <summary>
        /// 关闭这个资源下的所有进程
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            // Services go first, then every process whose main module lies under WorkPath is asked
            // to close.
            StopService();
            var processes = Process.GetProcesses().Where(a =>
            {
                try
                {
                    return a.MainModule.FileName.StartsWith(WorkPath + Path.DirectorySeparatorChar);
                }
                catch (Exception)
                {
                    return false;
                }
            }).ToList();
            foreach (var item in processes)
            {
                // Only asks the process to close its main window; nothing kills it, so a process
                // that ignores the request keeps running after the wait.
                item.CloseMainWindow();

                //最多等待10秒
                var waiting = Stopwatch.StartNew();
                // Polls every 100 ms for up to ten seconds; GetProcessById throws once the process
                // is gone, which also ends the wait.
                do
                {
                    Thread.Sleep(100);
                    try
                    {
                        var process = Process.GetProcessById(item.Id);
                        if (process.HasExited)
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        //进程已经退出
                        break;
                    }
                }
                while (waiting.Elapsed < new TimeSpan(0, 0, 10));
                // Releases this Process object's resources; it does not end the process.
                item.Close();
            }
            // Returns true in every case, including when a process is still running.
            return true;
        }

        public void Install()
        {
            // Processes and services are stopped before files under WorkPath are overwritten.
            Close();
            if (!Directory.Exists(WorkPath))
            {
                Directory.CreateDirectory(WorkPath);
            }
            DownloadAsync();
        }

        /// <summary>
        /// Same as Install, but without creating WorkPath first.
        /// </summary>
        public void Update()
        {
            Close();
            DownloadAsync();
        }

        /// <summary>
        /// Uninstalls by closing everything, deleting the whole WorkPath tree, removing the
        /// shortcuts named in the XML and resetting local state so the view shows not installed.
        /// </summary>
        public void Clear()
        {
            Close();
            if (Directory.Exists(WorkPath))
            {
                Directory.Delete(WorkPath, true);
            }

            //删除快捷方式
            foreach (var item in XmlElement.XPathSelectElements("./Shortcut/Desktop"))
            {
                var name = (string)item.Attribute("Name");
                ShortcutHelper.DeleteShortcut(name);
            }
            foreach (var item in XmlElement.XPathSelectElements("./Shortcut/Program"))
            {
                var name = (string)item.Attribute("Name");
                var folder = (string)item.Attribute("Folder");
                ShortcutHelper.DeleteShortcut(name, folder);
            }

            LocalVersion = null;
            IsInstalled = false;
        }


        #region Commands

        public FastCommand OpenCommand
        {
            get
            {
                return _openCommand ??
                       (_openCommand =
                        new FastCommand(() =>
                        {
                            // Launches the target of the first shortcut element of either kind,
                            // then refreshes IsRuning so the command disables itself once the
                            // process is seen.
                            var shortcut = XmlElement.XPathSelectElement("./Shortcut/*");
                            Process.Start(Path.Combine(WorkPath, (string)shortcut.Attribute("Target")));
                            FreshRuning();
                        }, () => !IsDownloading && !IsRuning));
            }
        }

        private FastCommand _installCommand;
        public FastCommand InstallCommand
        {
            get
            {
                return _installCommand ??
                       (_installCommand =
                        new FastCommand(() =>
                        {
                            // Uses the WinForms MessageBox, since System.Windows.Forms is
                            // imported, so the buttons and result are the WinForms OKCancel and
                            // DialogResult types.
                            var result = MessageBox.Show(string.Format("您确认要安装\"{0}\"吗?", Name), "提示", MessageBoxButtons.OKCancel);
                            if (result == DialogResult.Cancel)
                            {
                                return;
                            }
                            Install();
                            return;
                        }, () => !IsDownloading));
            }
        }

        private FastCommand _updateCommand;
        public FastCommand UpdateCommand
        {
            get
            {
                return _updateCommand ??
                       (_updateCommand =
                        new FastCommand(() =>
                        {
                            var result = MessageBox.Show(string.Format("您确认要更新\"{0}\"吗?", Name), "提示", MessageBoxButtons.OKCancel);
                            if (result == DialogResult.Cancel)
                            {
                                return;
                            }
                            Update();
                            return;
                        }, () => !IsDownloading));
            }
        }

        private FastCommand _clearCommand;
        public FastCommand ClearCommand
        {
            get
            {
                return _clearCommand ??
                       (_clearCommand =
                        new FastCommand(() =>
                        {
                            var result = MessageBox.Show(string.Format("您确认要卸载\"{0}\"吗?", Name), "提示", MessageBoxButtons.OKCancel);
                            if (result == DialogResult.Cancel)
                            {
                                return;
                            }
                            Clear();
                        }, () => !IsDownloading));
            }
        }
        #endregion
        #endregion
    }
}
