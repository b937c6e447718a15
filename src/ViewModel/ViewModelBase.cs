/*
 * Base for view models that raises PropertyChanged by name; as a DispatcherObject, each instance
 * belongs to the thread that made it.
 */
using System.ComponentModel;
using System.Windows.Threading;

namespace Cyvenix.V3.UniLoader.ViewModel
{
    public abstract class ViewModelBase : DispatcherObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
