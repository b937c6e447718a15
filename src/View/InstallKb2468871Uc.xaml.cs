/*
 * Code-behind for a user control that, once loaded, starts the patch check and install of its
 * InstallKb2468871VM data context; any other data context does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Cyvenix.V3.UniLoader.ViewModel;

namespace Cyvenix.V3.UniLoader.View
{
    /// <summary>
    /// InstallKb2468871Uc.xaml 的交互逻辑
    /// </summary>
    public partial class InstallKb2468871Uc : UserControl
    {
        public InstallKb2468871Uc()
        {
            InitializeComponent();

            Loaded += (sender, args) =>
            {
                var viewModel = DataContext as InstallKb2468871VM;
                if (viewModel == null)
                {
                    return;
                }
                viewModel.Start();
            };
        }
    }
}
