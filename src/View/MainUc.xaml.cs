/*
 * Code-behind for the main user control; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Cyvenix.V3.UniLoader.View
{
    /// <summary>
    /// MainUc.xaml 的交互逻辑
    /// </summary>
    public partial class MainUc : UserControl
    {
        public MainUc()
        {
            InitializeComponent();
        }
    }
}
