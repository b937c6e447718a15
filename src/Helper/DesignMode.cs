/*
 * Reports whether code runs inside a XAML designer, querying DesignerProperties with a fresh
 * DependencyObject per read.
 */
using System.ComponentModel;
using System.Windows;

namespace Cyvenix.V3.UniLoader.Helper
{
    public static class DesignMode
    {
        public static bool IsDesignMode
        {
            get
            {
                return DesignerProperties.GetIsInDesignMode(new DependencyObject());
            }
        }
    }
}
