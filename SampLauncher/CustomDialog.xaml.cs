/*
 * Modal prompt with Yes, an optional Browse and No buttons. Callers set the text properties and
 * optionally ShowWarningIcon, then call ShowDialog and read Result, because Yes and Browse both
 * make ShowDialog return true. Result starts as No, and the close button sets no DialogResult, so
 * closing that way reads as No with ShowDialog returning false. The window stays on top, is hidden
 * from the taskbar and opens centred on screen.
 */
using SampLauncher.Helpers;
using System.Windows;
using System.Windows.Input;

namespace SampLauncher
{
    public partial class CustomDialog : Window
    {
        /// <summary>
        /// The warning icon stays hidden until this is set to true.
        /// </summary>
        public bool ShowWarningIcon
        {
            get => WarningIcon.Visibility == Visibility.Visible;
            set => WarningIcon.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        public enum DialogChoice { Yes, Browse, No }
        public string DialogText
        {
            get => DialogTextBlock.Text;
            set => DialogTextBlock.Text = value;
        }
        public string YesText { get => YesButton.Content.ToString(); set => YesButton.Content = value; }
        /// <summary>
        /// The Browse button stays hidden until this is set.
        /// </summary>
        public string BrowseText
        {
            get => BrowseButton.Content.ToString();
            set { BrowseButton.Content = value; BrowseButton.Visibility = Visibility.Visible; }
        }
        public string NoText { get => NoButton.Content.ToString(); set => NoButton.Content = value; }
        /// <summary>
        /// Only the three button handlers change this value.
        /// </summary>
        public DialogChoice Result { get; private set; } = DialogChoice.No;
        public CustomDialog()
        {
            InitializeComponent();

            if (ShowWarningIcon)
            {
                WarningIcon.Visibility = Visibility.Visible;
            }
            Topmost = true;
            ShowInTaskbar = false;

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Loaded += CustomDialog_Loaded;
        }

        private void CustomDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Called on Loaded so the topmost dialog also takes keyboard focus when it appears.
            Activate();
            Focus();
            WindowBlurHelper.EnableBlur(this);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Result = DialogChoice.Yes;
            DialogResult = true;
            Close();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            Result = DialogChoice.Browse;
            DialogResult = true;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = DialogChoice.No;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// WPF's DragMove throws unless the left button is down, so the state check guards the
        /// call.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
    }
}
