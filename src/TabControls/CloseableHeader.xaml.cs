/*
 * Code-behind for a WPF user control whose constructor only builds its content from the paired
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using log4net.Layout;
using Talvomex.Controls;
using log4net.Core;

namespace Talvomex.TabControls
{
    /// <summary>
    /// CloseableHeader.xaml 的交互逻辑
    /// </summary>
    public partial class CloseableHeader : UserControl
    {
         public CloseableHeader()
        {
            // Must run before any code touches the named XAML elements.
            InitializeComponent();

        }
    }
}
