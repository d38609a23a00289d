/*
 * Empty UserControl subclass whose constructor adds nothing to the base one.
 */
using System.Windows;
using System.Windows.Controls;
using static SampLauncher.MainWindow;

namespace SampLauncher
{
    public class Styles : UserControl
    {
        public Styles()
        {
        }
    }
}
