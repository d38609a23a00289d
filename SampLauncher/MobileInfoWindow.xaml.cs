/*
 * Modal information window with OK and close buttons and a draggable header. Show opens it over an
 * owner and returns true only when OK was pressed. The close button, or any close that sets no
 * DialogResult, gives false. The blur effect is enabled once the window has loaded.
 */
using SampLauncher.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace SampLauncher
{
    /// <summary>
    /// Логика взаимодействия для MobileInfoWindow.xaml
    /// </summary>
    public partial class MobileInfoWindow : Window
    {
        public MobileInfoWindow()
        {
            InitializeComponent();
            Loaded += MobileInfoWindow_Loaded;
        }
        private void MobileInfoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            WindowBlurHelper.EnableBlur(this);
        }
        /// <summary>
        /// WPF's DragMove throws unless the left button is down, hence the state check.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
        public static bool Show(Window owner)
        {
            var dialog = new MobileInfoWindow() { Owner = owner };
            return dialog.ShowDialog() == true;
        }
        private void SvgViewbox_GiveFeedback(object sender, System.Windows.GiveFeedbackEventArgs e)
        {

        }
    }
}
