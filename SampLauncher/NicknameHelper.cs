/*
 * Attached HasText flag that is kept true while a TextBox holds non-whitespace text. The static
 * constructor runs when the type is first used and registers a class handler for TextChanged. From
 * then on, every TextBox in the application updates the flag, whether or not the property is set
 * on it in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace SampLauncher
{
    public static class NicknameHelper
    {
        public static readonly DependencyProperty HasTextProperty =
            DependencyProperty.RegisterAttached("HasText", typeof(bool), typeof(NicknameHelper), new FrameworkPropertyMetadata(false));

        public static bool GetHasText(DependencyObject obj) => (bool)obj.GetValue(HasTextProperty);
        public static void SetHasText(DependencyObject obj, bool value) => obj.SetValue(HasTextProperty, value);

        static NicknameHelper()
        {
            EventManager.RegisterClassHandler(typeof(TextBox), TextBox.TextChangedEvent, new TextChangedEventHandler(OnTextChanged));
        }

        private static void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                SetHasText(tb, !string.IsNullOrWhiteSpace(tb.Text));
            }
        }
    }
}
