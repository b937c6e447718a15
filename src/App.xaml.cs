/*
 * Runs a WPF application that allows one running instance and checks a server-hosted installer
 * manifest at startup, offering to open a newer installer's link. The constructor migrates
 * settings and wires the handlers; startup takes a named mutex and then compares versions; exit
 * closes the mutex.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Cyvenix.V3.UniLoader.Properties;
using System.Threading;
using System.Xml.Linq;
using System.Reflection;


namespace Cyvenix.V3.UniLoader
{
    public partial class App :  Application
    {

        private Mutex _singleMutex;

        public App()
        {
            // Copies settings from a previous installed version, then clears and saves the flag so
            // the copy is not repeated.
            if (Settings.Default.CallUpgrade)
            {
                Settings.Default.Upgrade();
                Settings.Default.CallUpgrade = false;
                Settings.Default.Save();
            }
            InitializeComponent();

            this.Startup += new StartupEventHandler(App_Startup);
            this.Exit += new ExitEventHandler(App_Exit);
            this.DispatcherUnhandledException +=
                new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(OnDispatcherUnhandledException);
        }

        void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
        {
            args.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(string.Format("系统发生错误.{0}",args.Exception.Message), "错误");
            });
            // Marking the exception handled keeps the application running after the message.
            args.Handled = true;
        }


        private void App_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                bool isNewInstance = false;
                // isNewInstance is false when another process already created this named mutex, so
                // this instance shuts down.
                _singleMutex = new Mutex(true, "BelbeFen", out isNewInstance);
                if (!isNewInstance)
                {
                    MessageBox.Show("云铺应户市场已经启动.");
                    this.Shutdown();
                    return;
                }


                var config = XDocument.Load(
                    string.Format("{0}/Deploy/Installer.xml", Settings.Default.MainServerUrl));

                // A missing Version attribute makes Parse throw, and the catch below reports it.
                Version version = Version.Parse((string)config.Root.Attribute("Version"));
                Version thisVersion = Assembly.GetExecutingAssembly().GetName().Version;

                if ((thisVersion.CompareTo(version) < 0) &&
                    MessageBox.Show("发现了新版本，是否要开始下载新的安装包.",
                     "云铺 应用市场",
                      MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    var url = (string) config.Root.Attribute("Url");
                    Uri downloadUri;
                    // Only an absolute http or https address reaches Process.Start.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out downloadUri) ||
                        (downloadUri.Scheme != Uri.UriSchemeHttp && downloadUri.Scheme != Uri.UriSchemeHttps))
                    {
                        throw new FormatException("Installer download address is not an http or https URL.");
                    }
                    Process.Start(downloadUri.AbsoluteUri);
                    this.Shutdown();
                    return ;
                }
            }
            catch (Exception)
            {
                // Any failure is reported, but the application keeps running without the update
                // check.
                MessageBox.Show("系统发生错误,请检查你的机构号或网络.", "错误"); 
            }
           
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            _singleMutex.Close();
        }
    }
}
