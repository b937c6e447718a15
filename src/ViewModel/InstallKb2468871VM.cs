/*
 * Checks whether the .NET Framework 4 update KB2468871 is installed and, if not, downloads its
 * installer into the temp folder and runs it. Start is the entry point. If the update is installed
 * it returns; if a cached installer exists it goes straight to Install. Otherwise a WebClient
 * download reports progress into Description, and its completion handler moves the file into place
 * and calls Install. Install runs the installer on a worker task and then raises a change for
 * IsInstalled, whose getter re-reads the registry. The cancel command sets a flag that stops any
 * later Install and can shut the application down.
 */
using System;
using System.IO;
using System.Net;
using Cyvenix.V3.UniLoader.Helper;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Cyvenix.V3.UniLoader.ViewModel
{
    public class InstallKb2468871VM:ViewModelBase
    {
        private const string FileName = "mu_.net_framework_4_kb2468871_x86_x64_ia64_651713";

        /// <summary>
        /// Fixed cache location in the user's temp folder; Start reuses a file already here as a
        /// finished download.
        /// </summary>
        public string LocalPath
        {
            get
            {
                return Path.Combine(Path.GetTempPath(), FileName + ".exe");
            }
        }

        private string _localPathTemp;
        private bool _isCancel;


        /// <summary>
        /// Read from the registry on every access, checking both the native and the
        /// 32-bit-on-64-bit key; true when either has ThisVersionInstalled equal to Y.
        /// </summary>
        public bool IsInstalled
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Updates\Microsoft .NET Framework 4 Extended\KB2468871"))
                using (var wowKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\wow6432node\Microsoft\Updates\Microsoft .NET Framework 4 Extended\KB2468871"))
                {
                    return (key != null && key.GetValue("ThisVersionInstalled", null) as string == "Y") || (wowKey != null && wowKey.GetValue("ThisVersionInstalled", null) as string == "Y");
                }
            }

        }

        private string _description;
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                if (_description == value)
                    return;

                _description = value;
                OnPropertyChanged("Description");
            }
        }

        public InstallKb2468871VM()
        {
            // Shows sample progress text in the designer and skips runtime work.
            if (DesignMode.IsDesignMode)
            {
                Description = "下载.Net Framework 4 KB2468871补丁包...100%";
                return;
            }
        }


        private FastCommand _cancelCommand;

        public void Start()
        {
            if (IsInstalled)
            {
                return;
            }
            if (!File.Exists(LocalPath))
            {
                Description = "下载 .Net Framework 4 KB2468871补丁包...";
                // Downloads into a fresh temp file rather than LocalPath, so an interrupted
                // transfer never leaves a partial file that Start would treat as complete.
                _localPathTemp = Path.GetTempFileName();
                var webClient = new WebClient();
                webClient.DownloadProgressChanged += DownloadProgressChanged;
                webClient.DownloadFileCompleted += downloadCompleted;
                webClient.DownloadFileAsync(new Uri("https://downloads.example/d/" + FileName + ".exe"), _localPathTemp);
            }
            else
            {
                Install();
            }
        }

        void downloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            if (e.Error != null)
            {
                if (File.Exists(_localPathTemp))
                {
                    File.Delete(_localPathTemp);
                }
                throw e.Error;
            }
            // File.Move fails when the destination exists, so an older installer is removed first.
            if (File.Exists(LocalPath))
            {
                File.Delete(LocalPath);
            }
            File.Move(_localPathTemp, LocalPath);
            Install();
        }

        void Install()
        {
            // Set by the cancel command; once set, no installer is started.
            if (_isCancel)
            {
                return;
            }
            Description = "安装 .Net Framework 4 KB2468871补丁包...";
            // The installer blocks on a pool thread; the continuation posts back to the dispatcher
            // so IsInstalled bindings are notified on the UI thread.
            Task.Factory.StartNew(InstallThread).ContinueWith(task =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    OnPropertyChanged("IsInstalled");
                }));
            });
        }

        void InstallThread()
        {
            // Switches passed to the installer: no reboot, passive progress UI, and show the final
            // error.
            const string command = " /norestart /passive /showfinalerror";
            var startInfo = new ProcessStartInfo(LocalPath) { Arguments = command };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }


        void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Description = string.Format("下载.Net Framework 4 KB2468871补丁包...{0}%", e.ProgressPercentage);
        }


        public FastCommand CancelCommand
        {
            get
            {
                return _cancelCommand ??
                       (_cancelCommand =
                        new FastCommand(() =>
                        {
                            // Set before asking, so whatever the answer, a later download
                            // completion will not start the installer; answering Yes also shuts
                            // the application down.
                            _isCancel = true;
                            if (MessageBox.Show("取消安装，云铺将不能正常使用，系统退出！" + "\r\n是否要继续？", "警告", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                            {
                                App.Current.Shutdown();
                            }
                        }));
            }
        }
    }

}
