/*
 * Modal error message with OK and close buttons. Show builds it with an owner, blocks until it
 * closes and returns true only when OK was pressed. On Loaded it starts the "ShowAnimation"
 * storyboard from the window resources, then enables the blur effect.
 */
using SampLauncher.Helpers;
using System.Windows;
using System.Windows.Input;

namespace SampLauncher
{
    public partial class ErrorDialog : Window
    {
        public ErrorDialog(string message)
        {
            InitializeComponent();
            DialogTextBlock.Text = message;
            Loaded += ErrorDialog_Loaded;
        }

        private void ErrorDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Обрабатываем появление окна с анимацией
            var showAnimation = (System.Windows.Media.Animation.Storyboard)this.Resources["ShowAnimation"];
            showAnimation.Begin();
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
        /// <summary>
        /// The close button, or any other close that sets no DialogResult, returns false.
        /// </summary>
        public static bool Show(Window owner, string message)
        {
            var dialog = new ErrorDialog(message) { Owner = owner };
            return dialog.ShowDialog() == true;
        }
    }
}
