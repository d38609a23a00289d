/*
 * Attached properties that let XAML react to whether a PasswordBox holds text, since its Password
 * property is not a dependency property and cannot be bound. Setting Attach to true subscribes to
 * PasswordChanged, and setting it to false unsubscribes. Each change then stores in HasPassword
 * whether the password contains non-whitespace characters.
 */
using System.Windows;
using System.Windows.Controls;

namespace SampLauncher
{
    public static class PasswordHelper
    {
        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach", typeof(bool), typeof(PasswordHelper),
                new PropertyMetadata(false, OnAttachChanged));

        public static bool GetAttach(DependencyObject obj) => (bool)obj.GetValue(AttachProperty);
        public static void SetAttach(DependencyObject obj, bool value) => obj.SetValue(AttachProperty, value);

        private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only PasswordBox targets are handled. The callback fires only on an actual value
            // change, so the handler is never added twice to the same box.
            if (d is not PasswordBox pb) return;

            if ((bool)e.NewValue)
                pb.PasswordChanged += OnPasswordChanged;
            else
                pb.PasswordChanged -= OnPasswordChanged;
        }

        private static void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox pb)
            {
                bool hasText = !string.IsNullOrWhiteSpace(pb.Password);
                SetHasPassword(pb, hasText);
            }
        }

        public static readonly DependencyProperty HasPasswordProperty =
            DependencyProperty.RegisterAttached("HasPassword", typeof(bool), typeof(PasswordHelper),
                new PropertyMetadata(false));

        public static bool GetHasPassword(DependencyObject obj) => (bool)obj.GetValue(HasPasswordProperty);
        public static void SetHasPassword(DependencyObject obj, bool value) => obj.SetValue(HasPasswordProperty, value);
    }
}
