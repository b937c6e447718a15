/*
 * Code-behind that loads the shared view model's application list once the window is loaded.
 */
using System.Windows;
using Cyvenix.V3.UniLoader.ViewModel;

namespace Cyvenix.V3.UniLoader
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            Loaded += (sender, args) => MainViewModel.Default.Load();
        }
    }
}
