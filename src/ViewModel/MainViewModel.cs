/*
 * Holds the application list bound by the window. Load reads Applications.xml from the market's
 * Deploy address and builds one InstalledApplicationVm per Application element. It refreshes each
 * one's local state before publishing the list, then starts one timer per application for its
 * running state. One lazily made instance is shared through Default.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Cyvenix.V3.UniLoader.Properties;

namespace Cyvenix.V3.UniLoader.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        private static MainViewModel _default;

        public static MainViewModel Default
        {
            get
            {
                return _default ?? (_default = new MainViewModel());
            }
        }

        public string DownloadUrl
        {
            get
            {
                return string.Format("{0}/Deploy", Settings.Default.MainServerUrl);
            }
        }

        private List<InstalledApplicationVm> _applications;

        public List<InstalledApplicationVm> Applications
        {
            get
            {
                return _applications;
            }
            set
            {
                // Assigning the same list reference raises no event.
                if (_applications == value)
                    return;

                _applications = value;
                OnPropertyChanged("Applications");
            }
        }

        private List<Timer> _runingTimers;

        /// <summary>
        /// 从应用市场读取应用列表, 刷新本地状态, 并定时刷新运行状态
        /// </summary>
        public void Load()
        {
            var config = XDocument.Load(string.Format("{0}/Applications.xml", DownloadUrl));
            var applications = config.Root.Elements("Application").Select(a => new InstalledApplicationVm(a)).ToList();
            foreach (var item in applications)
            {
                item.FreshLocal();
            }
            Applications = applications;
            if (_runingTimers != null)
            {
                // Timers of an earlier list are disposed, so a reload stops refreshing old items.
                _runingTimers.ForEach(a => a.Dispose());
            }
            // Each timer calls FreshRuning on a thread-pool thread, first after 3000 ms and then
            // every 3000 ms.
            _runingTimers = applications.Select(a => new Timer(a.FreshRuning, null, 3000, 3000)).ToList();
        }
    }
}
