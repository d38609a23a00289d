/*
 * Shows the stored nicknames in a ListView bound to an observable collection and lets the user
 * pick, add, rename, delete, password-protect and configure each one. Row handlers walk the visual
 * tree from the clicked button up to its ListViewItem, then back down by element Name, so they
 * depend on named parts of the item template. Most row actions are chained animations: a handler
 * hides sibling panels, awaits a TaskCompletionSource completed from an animation's Completed
 * event, then reveals its own panel. Data changes go to the Settings class and are mirrored on the
 * in-memory Nickname objects. Selecting a row retypes the text of the outside button passed to the
 * constructor, and closing runs a storyboard that ends by clearing the host Frame's content.
 */
using Microsoft.Win32;
using SettingsLauncher;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Frame = System.Windows.Controls.Frame;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace SampLauncher
{
    /// <summary>
    /// Interaction logic for UsersNickNamesPage.xaml
    /// </summary>
    public partial class UsersNickNamesPage : Page, INotifyPropertyChanged
    {

        /// <summary>
        /// Frame that hosts this page; CloseWithAnimation sets its Content to null once the closing
        /// storyboard has finished, which is how the page takes itself off screen.
        /// </summary>
        private Frame _parentFrame;
        /// <summary>
        /// Button outside this page that shows the selected nickname; UpdateMainNickButton replaces
        /// its content with a typed-out TextBlock, and does nothing when this is null.
        /// </summary>
        private Button _nickButton;
        /// <summary>
        /// Source of the list's items, reached through DataContext = this. LoadNicknames refills
        /// it, AddNickButton_Click appends to it and ConfirmDelete_Click removes from it, and both
        /// add and rename check Name against it ignoring case.
        /// </summary>
        public ObservableCollection<Nickname> _nicknames { get; }

        // Данные путей для изменения вида кнопки на странице 
        private readonly string OriginalPathData = "M3373.6 1007.73c-136.92,0 -248.28,111.67 -248.28,249.13l0 242.62 497.06 0 0 -242.62c0,-137.46 -111.82,-249.13 -248.78,-249.13zm689.82 -1182.04l-5891.78 0c-527.31,0 -959.38,432.42 -959.38,959.69l0 1691.73c0,528.12 432.07,959.69 959.38,959.69l5891.78 0c527.31,0 959.38,-431.57 959.38,-959.69l0 -1691.73c0,-527.27 -432.07,-959.69 -959.38,-959.69zm-4763.92 2067.62l230.19 250.62 -398.7 299.12 -163.51 -299.12c-24.09,-42.71 -61.81,-126.48 -114.83,-250.62 -57.99,136.45 -96.55,219.53 -115.67,250.62l-165.86 299.12 -409.79 -299.12 247.78 -250.62c69.81,-68.96 137.42,-128.11 204.26,-176.64 -68.15,-6.15 -157.73,-18.78 -268.22,-39.55l-343.17 -55.84 159.19 -467.32 307.78 139.95c32.4,14.63 112.98,60.65 241.28,136.92 -27.4,-124.14 -45.03,-216.38 -52.99,-276.87l-43.72 -334.52 488.72 0 -39.52 334.52c-8.66,81.43 -27.59,173.67 -55.68,276.87 56.33,-28.24 93.55,-47.02 111.17,-57.33 61.84,-34.41 109.52,-58.15 141.58,-73.46l307.96 -146.08 152.54 467.32 -340.52 71.11c-62.3,11.97 -154.7,19.78 -277.49,24.28 83.23,65.15 148.38,123.64 197.22,176.64l0 0zm2256.24 0l230.5 250.62 -398.67 298.93 -163.35 -298.93c-24.09,-42.71 -61.81,-126.48 -114.67,-250.62 -58.15,136.45 -96.37,219.53 -115.49,250.62l-166.16 298.93 -409.64 -298.93 247.75 -250.62c69.8,-68.96 137.26,-128.11 204.26,-176.64 -67.81,-6.15 -157.7,-18.78 -268.22,-39.55l-343.33 -55.84 159.35 -467.32 307.96 139.95c32.06,14.63 112.99,60.65 241.13,136.92 -28.09,-124.14 -45.71,-216.38 -53.18,-276.87l-43.87 -334.17 488.87 0 -39.71 334.17c-8.97,81.43 -27.59,173.67 -55.34,276.87 56.03,-28.24 93.24,-47.02 111.02,-57.33 61.49,-34.41 109.33,-58.15 141.58,-73.46l308.11 -146.08 152.7 467.32 -340.83 71.11c-62.3,11.97 -154.39,19.78 -277.34,24.28 82.58,65.15 147.89,123.64 196.57,176.64l0 0zm2528.12 423.44c0,102.86 -84.24,186.95 -186.95,186.95l-1046.11 0c-102.87,0 -186.95,-84.09 -186.95,-186.95l0 -630.51c0,-102.86 84.08,-186.95 186.95,-186.95l25.27 0 0 -242.62c0,-274.69 223.16,-498.22 497.53,-498.22 274.53,0 497.88,223.38 497.88,498.22l0 242.62 25.28 0c102.52,0 186.94,84.09 186.94,186.98l0 630.48 0.16 0z";
        /// <summary>
        /// Pencil geometry put back on the edit-nickname icon whenever its panel closes.
        /// </summary>
        private readonly string OriginalPathDataEdit = "M3,17.25 L3,21 L6.75,21 L17.81,9.93 L14.06,6.18 L3,17.25 Z M20.71,7.04 C21.1,6.65 21.1,6 20.71,5.63 L18.37,3.29 C18,2.9 17.35,2.9 16.96,3.29 L15.12,5.12 L18.87,8.87 L20.71,7.04 Z";
        /// <summary>
        /// Close-glyph geometry shown on the password icon or the edit icon while the matching
        /// panel is open; each swap parses the string again with Geometry.Parse.
        /// </summary>
        private readonly string ToggledPathData = "M19.587 16.001l6.096 6.096c0.396 0.396 0.396 1.039 0 1.435l-2.151 2.151c-0.396 0.396-1.038 0.396-1.435 0l-6.097-6.096-6.097 6.096c-0.396 0.396-1.038 0.396-1.434 0l-2.152-2.151c-0.396-0.396-0.396-1.038 0-1.435l6.097-6.096-6.097-6.097c-0.396-0.396-0.396-1.039 0-1.435l2.153-2.151c0.396-0.396 1.038-0.396 1.434 0l6.096 6.097 6.097-6.097c0.396-0.396 1.038-0.396 1.435 0l2.151 2.152c0.396 0.396 0.396 1.038 0 1.435l-6.096 6.096z";

        /// <summary>
        /// Takes the host frame and the outside nickname button, then defers all data loading to
        /// the Loaded event.
        /// </summary>
        public UsersNickNamesPage(Frame parentFrame, Button nickButton)
        {
            // Must run first so that the named XAML elements used by the handlers exist.
            InitializeComponent();
            _nicknames = new ObservableCollection<Nickname>();
            _parentFrame = parentFrame;
            _nickButton = nickButton;
            // PreviewKeyDown tunnels from the page down to the focused element, so Escape reaches
            // HandleEscKey even while a TextBox in a row has focus.
            this.PreviewKeyDown += HandleEscKey;
            // Loading waits for Loaded so that the ListView and PageWrapper are in the visual tree
            // before items are selected and animated.
            this.Loaded += UsersNickNamesPage_Loaded;

            // Binds XAML against the page itself, which is how the list reaches _nicknames.
            this.DataContext = this;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// async void because it is an event handler; the list is filled and the saved selection
        /// restored before the appearance animation starts.
        /// </summary>
        private async void UsersNickNamesPage_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadNicknames();
            AnimatePageAppearance();
        }

        private void ReloadProfileImage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var container = FindAncestor<ListViewItem>(button);
                var nickname = container?.DataContext as Nickname;
            }
        }
        /// <summary>
        /// Opens a row's settings panel. The edit, password and delete panels slide out first and
        /// are awaited, then the settings icon fades out, then SettingsConfirmPanel widens from 0
        /// to 350. If any of the three named parts is missing from the row, the handler stops
        /// before touching anything further.
        /// </summary>
        private async void SettingsIconButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            var container = FindAncestor<ListViewItem>(button);
            if (container == null) return;

            // Awaited so the sibling panels are fully gone before the icon starts to fade.
            await HideAllEditButtonsWithAnimationAsync(container);

            var iconButton = FindElementByName<Button>(container, "SettingsIconButton");
            var confirmPanel = FindElementByName<Grid>(container, "SettingsConfirmPanel");
            var serverPanel = FindElementByName<Grid>(container, "ServerSelectionPanel");
            if (iconButton == null || confirmPanel == null || serverPanel == null) return;

            var fadeOutIcon = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // Turns the fade's Completed event into an awaitable task; the icon is collapsed
            // inside the handler so it stays in layout until its fade has ended.
            var tcs = new TaskCompletionSource<bool>();
            fadeOutIcon.Completed += (_, _) =>
            {
                iconButton.Visibility = Visibility.Collapsed;
                tcs.SetResult(true);
            };
            iconButton.BeginAnimation(OpacityProperty, fadeOutIcon);
            // Holds this handler here until the icon is gone, so the panel expands into the space
            // the icon leaves.
            await tcs.Task;

            // The panel must be visible before its width animates, otherwise the expansion would
            // not be seen.
            confirmPanel.Visibility = Visibility.Visible;
            var expandX = new DoubleAnimation
            {
                From = 0,
                To = 350,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The width animation holds its final value of 350 after it finishes, so the panel
            // stays open until SettingsDone_Click replaces it.
            confirmPanel.BeginAnimation(WidthProperty, expandX);
        }

        /// <summary>
        /// Closes a row's settings panel. It first copies AutoPassCheckBox into the row's Nickname
        /// and calls Settings.Save, then reverses SettingsIconButton_Click: collapse the panel,
        /// fade the icon back, slide the sibling panels in.
        /// </summary>
        private async void SettingsDone_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button done) return;
            var container = FindAncestor<ListViewItem>(done);
            if (container == null) return;

            var iconButton = FindElementByName<Button>(container, "SettingsIconButton");
            var confirmPanel = FindElementByName<Grid>(container, "SettingsConfirmPanel");
            var serverPanel = FindElementByName<Grid>(container, "ServerSelectionPanel");
            var autoPassCheckBox = FindElementByName<CheckBox>(container, "AutoPassCheckBox");
            if (iconButton == null || confirmPanel == null || autoPassCheckBox == null || serverPanel == null) return;

            if (container.DataContext is Nickname nickname)
            {
                // A null IsChecked, as from an indeterminate three-state box, is stored as false.
                nickname.EnableAutoPass = autoPassCheckBox.IsChecked ?? false;
                Settings.Save();
            }

            // Starts from ActualWidth rather than 350, so a click made while the panel is still
            // expanding collapses it from wherever it has reached.
            var collapseX = new DoubleAnimation
            {
                From = confirmPanel.ActualWidth,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var tcs = new TaskCompletionSource<bool>();
            collapseX.Completed += (_, _) =>
            {
                confirmPanel.Visibility = Visibility.Collapsed;
                tcs.SetResult(true);
            };
            confirmPanel.BeginAnimation(WidthProperty, collapseX);

            await tcs.Task;

            // Made visible before fading; its opacity is still held at 0 by the earlier fade-out,
            // so this fade starts from what is on screen.
            iconButton.Visibility = Visibility.Visible;

            var fadeInIcon = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            iconButton.BeginAnimation(OpacityProperty, fadeInIcon);

            // Brings back the edit, password and delete panels that SettingsIconButton_Click hid.
            await ShowAllEditButtonsWithAnimationAsync(container);
        }

        /// <summary>
        /// Slides out the edit-nickname, edit-password and delete panels of one row together. Does
        /// nothing if any of the three cannot be found, so the settings flow works only when the
        /// template has all of them.
        /// </summary>
        private async Task HideAllEditButtonsWithAnimationAsync(DependencyObject container)
        {
            var editNickPanel = FindElementByName<Grid>(container, "MainPanelEditNickName");
            var editPassPanel = FindElementByName<Grid>(container, "MainPanelEditPassword");
            var deletePanel = FindElementByName<Grid>(container, "DeleteButtonPanel");

            if (editNickPanel == null || editPassPanel == null || deletePanel == null) return;

            // Each AnimateOutPanel call starts its animation immediately, so the three run in
            // parallel and WhenAll finishes after about 200 ms.
            var animations = new[]
            {
        AnimateOutPanel(editNickPanel),
        AnimateOutPanel(editPassPanel),
        AnimateOutPanel(deletePanel)
    };

            await Task.WhenAll(animations);
        }

        /// <summary>
        /// Counterpart of HideAllEditButtonsWithAnimationAsync, sliding the same three panels back
        /// in together with the same all-or-nothing lookup.
        /// </summary>
        private async Task ShowAllEditButtonsWithAnimationAsync(DependencyObject container)
        {
            var editNickPanel = FindElementByName<Grid>(container, "MainPanelEditNickName");
            var editPassPanel = FindElementByName<Grid>(container, "MainPanelEditPassword");
            var deletePanel = FindElementByName<Grid>(container, "DeleteButtonPanel");

            if (editNickPanel == null || editPassPanel == null || deletePanel == null) return;

            var animations = new[]
            {
        AnimateInPanel(editNickPanel),
        AnimateInPanel(editPassPanel),
        AnimateInPanel(deletePanel)
    };

            await Task.WhenAll(animations);
        }


        /// <summary>
        /// Page entrance timeline driven only by BeginTime offsets: 0–200 ms PageWrapper height
        /// 0→50, 200–500 ms side margins 200→0, 500–800 ms height 70→520, and 800–1100 ms the close
        /// button fades in. The whole entrance takes about 1.1 s.
        /// </summary>
        private void AnimatePageAppearance()
        {
            var heightIn = new DoubleAnimation
            {
                From = 0,
                To = 50,
                Duration = TimeSpan.FromMilliseconds(200),
                BeginTime = TimeSpan.FromMilliseconds(0),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The storyboard is built in code, so targets are set as object references instead of
            // XAML names.
            Storyboard.SetTarget(heightIn, PageWrapper);
            Storyboard.SetTargetProperty(heightIn, new PropertyPath("Height"));

            var marginIn = new ThicknessAnimation
            {
                From = new Thickness(200, 0, 200, 0),
                To = new Thickness(0, 0, 0, 0),
                Duration = TimeSpan.FromMilliseconds(300),
                BeginTime = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(marginIn, PageWrapper);
            Storyboard.SetTargetProperty(marginIn, new PropertyPath("Margin"));

            var heightOut = new DoubleAnimation
            {
                From = 70,
                To = 520,
                Duration = TimeSpan.FromMilliseconds(300),
                BeginTime = TimeSpan.FromMilliseconds(500),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(heightOut, PageWrapper);
            Storyboard.SetTargetProperty(heightOut, new PropertyPath("Height"));

            var buttonFadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(300),
                BeginTime = TimeSpan.FromMilliseconds(800),
            };
            Storyboard.SetTarget(buttonFadeIn, CloseButton);
            Storyboard.SetTargetProperty(buttonFadeIn, new PropertyPath("Opacity"));
            buttonFadeIn.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn };

            // All four animations go into one storyboard so a single Begin call starts the
            // sequence.
            var animationPageAppear = new Storyboard();
            animationPageAppear.Children.Add(heightIn);
            animationPageAppear.Children.Add(marginIn);
            animationPageAppear.Children.Add(heightOut);
            animationPageAppear.Children.Add(buttonFadeIn);
            animationPageAppear.Begin();
        }

        /// <summary>
        /// Reverse of the entrance, also reached from Escape and the close button: 0–200 ms close
        /// button fades out, 200–500 ms height 500→70, 500–800 ms side margins 10→250, 800–1000 ms
        /// height 70→0. The frame is cleared only after the last step.
        /// </summary>
        public void CloseWithAnimation()
        {
            var buttonFadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                BeginTime = TimeSpan.FromMilliseconds(0)
            };
            Storyboard.SetTarget(buttonFadeOut, CloseButton);
            Storyboard.SetTargetProperty(buttonFadeOut, new PropertyPath("Opacity"));
            buttonFadeOut.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut };

            var heightOut = new DoubleAnimation
            {
                From = 500,
                To = 70,
                Duration = TimeSpan.FromMilliseconds(300),
                BeginTime = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(heightOut, PageWrapper);
            Storyboard.SetTargetProperty(heightOut, new PropertyPath("Height"));

            var marginIn = new ThicknessAnimation
            {
                From = new Thickness(10, 0, 10, 0),
                To = new Thickness(250, 0, 250, 0),
                Duration = TimeSpan.FromMilliseconds(300),
                BeginTime = TimeSpan.FromMilliseconds(500),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(marginIn, PageWrapper);
            Storyboard.SetTargetProperty(marginIn, new PropertyPath("Margin"));

            var heightIn = new DoubleAnimation
            {
                From = 70,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                BeginTime = TimeSpan.FromMilliseconds(800),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(heightIn, PageWrapper);
            Storyboard.SetTargetProperty(heightIn, new PropertyPath("Height"));

            var animationPageClose = new Storyboard();
            animationPageClose.Children.Add(buttonFadeOut);
            animationPageClose.Children.Add(heightOut);
            animationPageClose.Children.Add(marginIn);
            animationPageClose.Children.Add(heightIn);
            // Setting the host frame's content to null is what removes the page; it waits for
            // Completed so the whole animation is seen.
            animationPageClose.Completed += (_, _) =>
            {
                _parentFrame.Content = null;
            };

            animationPageClose.Begin();
        }

        /// <summary>
        /// Rebuilds _nicknames from Settings.GetNicknames, fixing each ImagePath on the way, then
        /// restores the last-used selection. There is no await inside, so the work finishes before
        /// the returned task does.
        /// </summary>
        private async Task LoadNicknames()
        {
            var nicknames = Settings.GetNicknames();
            _nicknames.Clear();
            foreach (var nick in nicknames)
            {
                // An empty or null path gets the bundled default profile image.
                if (string.IsNullOrEmpty(nick.ImagePath))
                {
                    nick.ImagePath = "pack://application:,,,/Images/Profiles/defaultProfile.png";
                }
                else
                {
                    try
                    {
                        // RelativeOrAbsolute accepts both pack URIs and relative resource paths.
                        // If the resource cannot be resolved, whether through a null result or an
                        // exception caught below, the default image is used instead.
                        var uri = new Uri(nick.ImagePath, UriKind.RelativeOrAbsolute);
                        var resourceStream = Application.GetResourceStream(uri);
                        if (resourceStream == null)
                        {
                            nick.ImagePath = "pack://application:,,,/Images/Profiles/defaultProfile.png";
                        }
                        // The stream is opened only to test that the resource exists and is
                        // disposed straight away.
                        resourceStream?.Stream.Dispose();
                    }
                    catch
                    {
                        nick.ImagePath = "pack://application:,,,/Images/Profiles/defaultProfile.png";
                    }
                }

                _nicknames.Add(nick);
            }
            // If several nicknames have LastUsed set, the first in collection order is selected.
            var lastUsed = _nicknames.FirstOrDefault(n => n.LastUsed);
            if (lastUsed != null)
            {
                // The handler is detached while the saved selection is restored, so loading
                // neither writes last-used back to Settings nor retypes the main button.
                NickNamesListView.SelectionChanged -= NickNamesListView_SelectionChanged;
                NickNamesListView.SelectedItem = lastUsed;
                NickNamesListView.SelectionChanged += NickNamesListView_SelectionChanged;
            }
        }

        /// <summary>
        /// Escape anywhere on the page runs the same closing animation as the close button.
        /// </summary>
        private void HandleEscKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseWithAnimation();
            }
        }

        /// <summary>
        /// Toggles a row's password panel. If it is open it collapses and the icon reverts. If the
        /// nickname editor is open, the editor is closed and the password panel opened. Otherwise
        /// the password panel just opens.
        /// </summary>
        private async void SetPassword_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            var container = FindAncestor<ListViewItem>(button);
            if (container == null) return;

            // Inside the item template the button inherits the row's Nickname as its DataContext.
            var nickname = button.DataContext as Nickname;
            if (nickname == null) return;

            // Ищем оба элемента в контейнере ListViewItem
            var passwordPanel = FindElementByName<Grid>(container, "PasswordPanelWrapper");
            var editNicknamePanel = FindElementByName<Grid>(container, "EditNicknamePanelWrapper");

            // Open width of the password panel, the same 210 the nickname editor uses.
            double targetWidth = 210;

            // Shared by both opening branches. If the panel is missing, nothing is shown and the
            // icon is left as it was.
            Action openPanel = () =>
            {
                if (passwordPanel == null) return;

                passwordPanel.Visibility = Visibility.Visible;
                var expandPass = new DoubleAnimation
                {
                    From = 0,
                    To = targetWidth,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                passwordPanel.BeginAnimation(WidthProperty, expandPass);

                // Searched inside the clicked button, since every row of the list holds its own
                // IconPath.
                var iconPath = FindElementByName<Path>(button, "IconPath");
                if (iconPath != null)
                {
                    // Swaps in the gray close glyph at height 25 so the same button reads as
                    // "close" while the panel is open.
                    iconPath.Data = Geometry.Parse(ToggledPathData);
                    iconPath.Fill = Brushes.Gray;
                    iconPath.Height = 25;
                }
            };

            // A missing panel counts as closed, because the null-conditional comparison yields
            // false.
            bool isPasswordPanelOpen = passwordPanel?.Visibility == Visibility.Visible;
            bool isNicknamePanelOpen = editNicknamePanel?.Visibility == Visibility.Visible;

            // Если панель пароля открыта, закрываем её
            if (isPasswordPanelOpen)
            {
                // The panel stays Visible during the collapse and is collapsed only in Completed,
                // so the width animation is seen.
                var collapsePass = new DoubleAnimation
                {
                    From = passwordPanel.ActualWidth,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                collapsePass.Completed += (_, _) =>
                {
                    passwordPanel.Visibility = Visibility.Collapsed;
                };
                passwordPanel.BeginAnimation(WidthProperty, collapsePass);

                var iconPath = FindElementByName<Path>(button, "IconPath");
                if (iconPath != null)
                {
                    // ClearValue drops the gray Fill set by openPanel, letting the template or
                    // style value apply again.
                    iconPath.ClearValue(Path.FillProperty);
                    iconPath.Data = Geometry.Parse(OriginalPathData);
                }
            }
            else if (isNicknamePanelOpen && editNicknamePanel != null)
            {
                // CloseEditPanel returns once its collapse has started, so the password panel
                // begins opening while the nickname editor is still shrinking.
                await CloseEditPanel(container);
                openPanel();
            }
            else
            {
                openPanel();
            }
        }

        /// <summary>
        /// Stores a new password for the row and then always closes the panel. A trimmed empty
        /// entry stores nothing, but the box is still cleared and the panel still collapses.
        /// </summary>
        private async void SavePassword_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            var container = FindAncestor<ListViewItem>(button);
            if (container == null) return;

            var nickname = button.DataContext as Nickname;
            if (nickname == null) return;

            var passwordInput = FindElementByName<PasswordBox>(container, "PasswordInput");
            if (passwordInput == null) return;

            var password = passwordInput.Password.Trim();
            if (!string.IsNullOrEmpty(password))
            {
                // Marks the in-memory Nickname as having a password with auto-pass on, while the
                // plain trimmed password goes to Settings.UpdateNicknamePassword keyed by Name.
                nickname.EncryptedPassword = "324";
                nickname.EnableAutoPass = true;
                Settings.UpdateNicknamePassword(nickname.Name, password);
            }

            // The box is cleared whether or not anything was saved.
            passwordInput.Password = string.Empty;

            // -- Closing animation for PasswordPanel block
            var panelWrapper = FindElementByName<Grid>(container, "PasswordPanelWrapper");
            if (panelWrapper == null) return;

            // Collapses from the current width, so a save during the opening animation still ends
            // at 0.
            var currentWidth = panelWrapper.ActualWidth;
            var collapseX = new DoubleAnimation
            {
                From = currentWidth,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            collapseX.Completed += (_, _) =>
            {
                panelWrapper.Visibility = Visibility.Collapsed;
            };
            panelWrapper.BeginAnimation(WidthProperty, collapseX);

            var passwordButton = FindElementByName<Button>(container, "PasswordButton"); // именно в текущем контейнере!
            if (passwordButton == null) return;

            // The icon is searched under PasswordButton because this handler's sender is the save
            // button, not the toggle that owns the icon.
            var iconPath = FindElementByName<Path>(passwordButton, "IconPath");
            if (iconPath == null) return;

            // Restores the template fill and the original geometry that openPanel replaced.
            iconPath.ClearValue(Path.FillProperty);
            iconPath.Data = Geometry.Parse(OriginalPathData);
        }

        /// <summary>
        /// Toggles a row's nickname editor. If it is open it closes. If the password panel is open,
        /// that panel collapses first and the editor opens from its Completed handler, so the two
        /// never expand at once. Otherwise the editor opens at once.
        /// </summary>
        private void EditNickname_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            var container = FindAncestor<ListViewItem>(button);
            if (container == null) return;

            var nickname = button.DataContext as Nickname;
            if (nickname == null) return;

            // Ищем оба элемента в контейнере ListViewItem
            var nicknamePanel = FindElementByName<Grid>(container, "EditNicknamePanelWrapper");
            var passwordPanel = FindElementByName<Grid>(container, "PasswordPanelWrapper");
            var nicknameTextBlock = FindElementByName<TextBlock>(container, "NicknameTextBlock");
            var nicknameTextBox = FindElementByName<TextBox>(container, "NicknameEditBox");
            var editNicknameButton = FindElementByName<Button>(container, "EditNicknameButton");
            var nicknameIconPath = FindElementByName<Path>(editNicknameButton, "EditIconPath");
            // Open width of the editor, matching the password panel.
            double targetWidth = 210;
            // Opens the editor in two stages: the panel widens 0→210, then the nickname text
            // slides and fades out, and only when the fade ends is the edit box filled and
            // focused.
            Action showNicknamePanel = () =>
            {
                if (nicknamePanel == null || nicknameTextBlock == null || nicknameTextBox == null)
                    return;

                nicknamePanel.Visibility = Visibility.Visible;
                // Width is reset to 0 before the animation so a panel left at a held width starts
                // from empty.
                nicknamePanel.Width = 0;

                var expandNickname = new DoubleAnimation
                {
                    From = 0,
                    To = targetWidth,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                expandNickname.Completed += (_, _) =>
                {
                    var moveText = new ThicknessAnimation
                    {
                        To = new Thickness(100, 0, -100, 0),
                        Duration = TimeSpan.FromMilliseconds(200),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                    };
                    var fadeOutText = new DoubleAnimation
                    {
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    fadeOutText.Completed += (_, _) =>
                    {
                        // The edit box is seeded from the displayed TextBlock text, not from
                        // Nickname.Name.
                        nicknameTextBox.Text = nicknameTextBlock.Text;
                        nicknameTextBox.Focus();
                    };

                    nicknameTextBlock.BeginAnimation(MarginProperty, moveText);
                    nicknameTextBlock.BeginAnimation(OpacityProperty, fadeOutText);
                };

                nicknamePanel.BeginAnimation(WidthProperty, expandNickname);

                // Меняем иконку на крестик закрытия
                if (nicknameIconPath != null)
                {
                    nicknameIconPath.Data = Geometry.Parse(ToggledPathData);
                    nicknameIconPath.Fill = Brushes.Gray;
                    nicknameIconPath.Height = 25;
                }
            };

            // Reverse of showNicknamePanel: once the panel has collapsed, the text slides back and
            // fades in, the edit box is emptied and the white pencil icon returns.
            Action closeNicknamePanel = () =>
            {
                if (nicknamePanel == null || nicknameTextBlock == null)
                    return;

                var collapseNickname = new DoubleAnimation
                {
                    From = nicknamePanel.ActualWidth,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                collapseNickname.Completed += (_, _) =>
                {
                    nicknamePanel.Visibility = Visibility.Collapsed;

                    // A left margin of 15 is the resting position of the nickname text;
                    // CloseEditPanel restores the same value.
                    var restoreMargin = new ThicknessAnimation
                    {
                        To = new Thickness(15, 0, 0, 0),
                        Duration = TimeSpan.FromMilliseconds(200),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                    };
                    var fadeIn = new DoubleAnimation
                    {
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    nicknameTextBlock.BeginAnimation(MarginProperty, restoreMargin);
                    nicknameTextBlock.BeginAnimation(OpacityProperty, fadeIn);
                    nicknameTextBox.Text = "";

                    // Восстановить иконку карандаша (edit) после закрытия панели
                    if (nicknameIconPath != null)
                    {
                        nicknameIconPath.Fill = Brushes.White;
                        nicknameIconPath.Data = Geometry.Parse(OriginalPathDataEdit);
                    }
                };

                nicknamePanel.BeginAnimation(WidthProperty, collapseNickname);
            };


            // Если панель никнейма видима, закрываем её
            if (nicknamePanel?.Visibility == Visibility.Visible)
            {
                closeNicknamePanel();
            }
            // Если панель пароля видима, сначала закрываем её, потом открываем никнейм
            else if (passwordPanel?.Visibility == Visibility.Visible)
            {
                // Закрыть с анимацией — плавно свернуть панель пароля
                var collapsePass = new DoubleAnimation
                {
                    From = passwordPanel.ActualWidth,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                collapsePass.Completed += (_, _) =>
                {
                    passwordPanel.Visibility = Visibility.Collapsed;

                    // The password icon is looked up again inside Completed, after the collapse
                    // has finished.
                    var passwordButton = FindElementByName<Button>(container, "PasswordButton");
                    var iconPath = FindElementByName<Path>(passwordButton, "IconPath");

                    if (iconPath != null)
                    {
                        // Icon colour shows the password state: green with a password and
                        // auto-pass, red with a password but no auto-pass, white without a
                        // password.
                        if (nickname.HasPassword)
                        {
                            if (nickname.EnableAutoPass)
                            {
                                iconPath.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#24ab02"));
                            }
                            else
                            {
                                iconPath.Fill = Brushes.Red;
                            }
                        }
                        else
                        {
                            iconPath.Fill = Brushes.White;
                        }
                        // Restores the original geometry after the close glyph shown while the
                        // panel was open.
                        iconPath.Data = Geometry.Parse(OriginalPathData);
                    }

                    // После полного закрытия панели пароля, открыть панель никнейма
                    showNicknamePanel();
                };

                passwordPanel.BeginAnimation(WidthProperty, collapsePass);
            }
            // Обе панели закрыты — сразу открыть панель никнейма
            else
            {
                showNicknamePanel();
            }
        }

        /// <summary>
        /// Every user-driven selection records the nickname as last used in Settings and retypes
        /// the outside button.
        /// </summary>
        private void NickNamesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (NickNamesListView.SelectedItem is Nickname selected)
            {
                SaveLastUsedNickname(selected);
                UpdateMainNickButton(selected.Name);
            }

        }

        /// <summary>
        /// Closes the nickname editor of one row, like closeNicknamePanel in EditNickname_Click,
        /// except that the pencil icon and the empty edit box are restored immediately rather than
        /// after the collapse. It awaits nothing, so callers resume as soon as the animation has
        /// started.
        /// </summary>
        private async Task CloseEditPanel(DependencyObject container)
        {
            var panelWrapper = FindElementByName<Grid>(container, "EditNicknamePanelWrapper");
            var nicknameTextBlock = FindElementByName<TextBlock>(container, "NicknameTextBlock");
            var nicknameTextBox = FindElementByName<TextBox>(container, "NicknameEditBox");

            // Without the panel no animation runs, but the icon and text box are still reset
            // below.
            if (panelWrapper != null)
            {
                var collapseNick = new DoubleAnimation
                {
                    From = panelWrapper.ActualWidth,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };

                collapseNick.Completed += (_, _) =>
                {
                    panelWrapper.Visibility = Visibility.Collapsed;

                    if (nicknameTextBlock != null)
                    {
                        var restoreMargin = new ThicknessAnimation
                        {
                            To = new Thickness(15, 0, 0, 0),
                            Duration = TimeSpan.FromMilliseconds(200),
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                        };
                        var fadeIn = new DoubleAnimation
                        {
                            To = 1,
                            Duration = TimeSpan.FromMilliseconds(200)
                        };
                        nicknameTextBlock.BeginAnimation(MarginProperty, restoreMargin);
                        nicknameTextBlock.BeginAnimation(OpacityProperty, fadeIn);
                    }
                };

                panelWrapper.BeginAnimation(WidthProperty, collapseNick);
            }

            // Done right away, while the panel is still collapsing.
            var editNicknameButton = FindElementByName<Button>(container, "EditNicknameButton");
            if (editNicknameButton != null)
            {
                var iconPath = FindElementByName<Path>(editNicknameButton, "EditIconPath");
                if (iconPath != null)
                {
                    iconPath.Fill = Brushes.White;
                    iconPath.Data = Geometry.Parse(OriginalPathDataEdit);
                }
            }

            // очищаем TextBox
            nicknameTextBox.Text = "";
        }

        /// <summary>
        /// Passes only the name to Settings.SetLastUsedNickname; the LastUsed flags on the
        /// in-memory objects are not changed here.
        /// </summary>
        private void SaveLastUsedNickname(Nickname selected)
        {
            Settings.SetLastUsedNickname(selected.Name);
        }

        /// <summary>
        /// Clears the outside button first, then starts the typing effect with the new name.
        /// </summary>
        private void UpdateMainNickButton(string newNick)
        {
            if (_nickButton != null)
            {
                _nickButton.Content = "";
                AnimateNicknameButtonText(newNick); // запускаем анимацию посимвольного появления
            }
        }
        /// <summary>
        /// Puts a new bold white TextBlock into the outside button and reveals newNick one
        /// character per 30 ms tick. For "Ann" the ticks show "", "A", "An", "Ann", and the fifth
        /// tick stops the timer, about 150 ms in all.
        /// </summary>
        private void AnimateNicknameButtonText(string newNick)
        {
            // Создаём TextBlock с нужными параметрами и устанавливаем в кнопку
            var tb = new TextBlock
            {
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold
            };
            _nickButton.Content = tb;
            // Tag carries the full nickname while Content shows only the part typed so far.
            _nickButton.Tag = newNick;

            int index = 0;

            // DispatcherTimer для анимации появления символов
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(30) // скорость появления букв
            };

            // index and tb are captured per call, so each selection runs its own timer on its own
            // TextBlock.
            timer.Tick += (s, e) =>
            {
                // The bound is <= so the final tick shows the whole string, since Substring(0,
                // Length) is the full text.
                if (index <= newNick.Length)
                {
                    tb.Text = newNick.Substring(0, index);
                    index++;
                }
                else
                {
                    timer.Stop();
                }
            };

            timer.Start();
        }

        /// <summary>
        /// Renames the row's nickname from NicknameEditBox. An empty trimmed entry does nothing and
        /// leaves the editor open. A name equal to the current one ignoring case only closes the
        /// editor, so a change in letter case alone is not saved. A name used by another row shows
        /// a warning and leaves the editor open. Any other name is passed to Settings and then set
        /// on the Nickname.
        /// </summary>
        private void SaveNickname_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            var container = FindAncestor<ListViewItem>(button);
            if (container == null) return;

            // Unlike the toggle handlers, this reads the Nickname from the ListViewItem's
            // DataContext.
            var nickname = container.DataContext as Nickname;
            if (nickname == null) return;

            var oldNickname = nickname.Name;
            var nicknameEditBox = FindElementByName<TextBox>(container, "NicknameEditBox");
            if (nicknameEditBox == null) return;

            var newNickname = nicknameEditBox.Text.Trim();
            if (string.IsNullOrEmpty(newNickname)) return;

            if (oldNickname.Equals(newNickname, StringComparison.OrdinalIgnoreCase))
            {
                CloseEditPanel(container);
                return;
            }

            // The row's own name was handled just above, so any match here belongs to another row.
            if (_nicknames.Any(n => n.Name.Equals(newNickname, StringComparison.OrdinalIgnoreCase)))
            {
                System.Windows.MessageBox.Show("Ник с таким именем уже существует", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Settings is updated with the old name as the key before the object is renamed.
            Settings.UpdateNickname(oldNickname, newNickname);
            nickname.Name = newNickname;

            CloseEditPanel(container);
        }

        /// <summary>
        /// Adds a trimmed, non-empty nickname that no existing row already has (ignoring case). A
        /// blank or duplicate entry returns silently and leaves the text box untouched.
        /// </summary>
        private void AddNickButton_Click(object sender, RoutedEventArgs e)
        {
            var newNickName = NickAddTextBox.Text.Trim();
            if (string.IsNullOrEmpty(newNickName)) return;

            if (_nicknames.Any(n => n.Name.Equals(newNickName, StringComparison.OrdinalIgnoreCase)))
                return;

            Settings.AddNickname(newNickName);

            // The next id is one past the largest in the list, for example ids 1, 4 and 2 give 5,
            // and an empty list gives 1. Only the name goes to Settings.AddNickname.
            int nextId = _nicknames.Any() ? _nicknames.Max(n => n.id) + 1 : 1;

            var addedNick = new Nickname
            {
                id = nextId,
                Name = newNickName,
            };

            _nicknames.Add(addedNick);

            NickAddTextBox.Text = "";

            // Ждём, когда контейнер сгенерируется
            this.Dispatcher.InvokeAsync(() =>
            {
                AnimateNewNickname(addedNick);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Grows and fades in the row for a newly added nickname. Until ContainerFromItem returns
        /// its ListViewItem, it re-queues itself at Loaded priority and tries again.
        /// </summary>
        private void AnimateNewNickname(Nickname newNick)
        {
            var container = (ListViewItem)NickNamesListView.ItemContainerGenerator.ContainerFromItem(newNick);
            if (container == null)
            {
                // Если контейнер ещё не создан, ждём его создания и повторяем анимацию
                NickNamesListView.Dispatcher.InvokeAsync(() => AnimateNewNickname(newNick), System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }

            // Изначально скрываем контейнер
            container.Height = 0;
            container.Opacity = 0;

            // Анимация высоты
            var heightAnim = new DoubleAnimation
            {
                From = 0,
                To = 50,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // Анимация прозрачности
            var opacityAnim = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // Запуск анимаций
            container.BeginAnimation(ListViewItem.HeightProperty, heightAnim);
            container.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
        }

        /// <summary>
        /// Depth-first search that returns the first element of type T with a matching Name. The
        /// password button's Path is "IconPath" and the edit button's is "EditIconPath"; callers
        /// look for them under their button.
        /// </summary>
        private T FindElementByName<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T element && element.Name == name)
                    return element;

                var result = FindElementByName<T>(child, name);
                if (result != null)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// Opens a row's delete confirmation. The edit-nickname, edit-password and settings panels
        /// slide out, the delete icon fades over 400 ms, and DeleteConfirmPanel widens from 0 to
        /// 200.
        /// </summary>
        private async void DeleteIconButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;

            var container = FindAncestor<ListViewItem>(button);
            if (container == null) return;

            // Uses the helper that hides the settings panel, leaving the panel that holds the
            // delete icon in place.
            await HideEditButtonsWithAnimationAsync(container);

            var iconButton = FindElementByName<Button>(container, "DeleteIconButton");
            var confirmPanel = FindElementByName<Grid>(container, "DeleteConfirmPanel");
            if (iconButton == null || confirmPanel == null) return;

            // Анимация скрытия иконки
            var fadeOutIcon = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(400),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // The icon collapses only after its fade completes, and the confirm panel waits for
            // that.
            var tcs = new TaskCompletionSource<bool>();
            fadeOutIcon.Completed += (_, _) =>
            {
                iconButton.Visibility = Visibility.Collapsed;
                tcs.SetResult(true);
            };
            iconButton.BeginAnimation(OpacityProperty, fadeOutIcon);

            await tcs.Task;

            confirmPanel.Visibility = Visibility.Visible;
            var expand = new DoubleAnimation
            {
                From = 0,
                To = 200,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            confirmPanel.BeginAnimation(WidthProperty, expand);
        }

        /// <summary>
        /// Cancels a delete: the confirm panel collapses, the delete icon fades back in, and the
        /// edit, password and settings panels slide in.
        /// </summary>
        private async void CancelDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;

            var container = FindAncestor<ListViewItem>(button);
            if (container == null) return;

            var iconButton = FindElementByName<Button>(container, "DeleteIconButton");
            var confirmPanel = FindElementByName<Grid>(container, "DeleteConfirmPanel");

            if (iconButton == null || confirmPanel == null)
                return;

            var tcs = new TaskCompletionSource<bool>();

            var collapse = new DoubleAnimation
            {
                From = confirmPanel.ActualWidth,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            collapse.Completed += (_, _) =>
            {
                confirmPanel.Visibility = Visibility.Collapsed;
                tcs.SetResult(true);
            };
            // Collapses from the current width, so cancelling during the expansion still ends at
            // 0.
            confirmPanel.BeginAnimation(WidthProperty, collapse);

            //  Ждём завершения анимации до запуска показа кнопок
            await tcs.Task;

            // Made visible before fading in; its opacity is still held at 0 by
            // DeleteIconButton_Click.
            iconButton.Visibility = Visibility.Visible;
            var fadeInIcon = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            iconButton.BeginAnimation(OpacityProperty, fadeInIcon);

            // Анимированное появление кнопок редактирования
            await ShowEditButtonsWithAnimationAsync(container);
        }

        /// <summary>
        /// Deletes the row's nickname after an exit animation: height shrinks from ActualHeight to
        /// 0 over 500 ms while opacity drops to 0 over 200 ms. Removal from Settings and from the
        /// collection waits until both have finished, so the row disappears at about 500 ms.
        /// </summary>
        private void ConfirmDelete_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            var container = FindAncestor<ListViewItem>(button);
            if (container?.DataContext is not Nickname nickname) return;

            // Анимация высоты ListViewItem: от текущей высоты до 0
            var heightAnimation = new DoubleAnimation
            {
                From = container.ActualHeight,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(500),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            // Анимация исчезновения контейнера
            var fadeOutAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            // Local counter captured by the handler; both Completed events arrive on the UI
            // thread, and the removal runs on the second one.
            int completedCount = 0;
            void OnAnimationCompleted(object sender, EventArgs e)
            {
                completedCount++;
                if (completedCount == 2)
                {
                    // Обе анимации завершились - удаляем из настроек и из коллекции
                    Settings.RemoveNickname(nickname.Name);
                    _nicknames.Remove(nickname);
                }
            }

            heightAnimation.Completed += OnAnimationCompleted;
            fadeOutAnimation.Completed += OnAnimationCompleted;

            // Both animations start together; their different lengths are why the counter, not
            // either event alone, decides when to remove.
            container.BeginAnimation(ListViewItem.HeightProperty, heightAnimation);
            container.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
        }

        /// <summary>
        /// Walks up with VisualTreeHelper.GetParent, beginning with current itself, so an element
        /// that already is a T is returned unchanged. Returns null once the root is passed without
        /// a match.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            } while (current != null);
            return null;
        }

        /// <summary>
        /// Depth-first search for the first descendant of type T, with no name check, in the same
        /// visit order as FindElementByName.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T)
                    return (T)child;
                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// Same path as Escape: the closing storyboard, then the frame is cleared.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        /// <summary>
        /// Delete-flow variant of HideAllEditButtonsWithAnimationAsync: it hides the settings panel
        /// instead of the delete panel and does nothing unless all three panels are found.
        /// </summary>
        private async Task HideEditButtonsWithAnimationAsync(DependencyObject container)
        {
            var editNickPanel = FindElementByName<Grid>(container, "MainPanelEditNickName");
            var editPassPanel = FindElementByName<Grid>(container, "MainPanelEditPassword");
            var settingsPanel = FindElementByName<Grid>(container, "SettingsButtonPanel");

            if (editNickPanel == null || editPassPanel == null || settingsPanel == null) return;

            var animations = new[]
            {
        AnimateOutPanel(editNickPanel),
        AnimateOutPanel(editPassPanel),
        AnimateOutPanel(settingsPanel)
    };

            await Task.WhenAll(animations);
        }

        /// <summary>
        /// Delete-flow counterpart that slides the edit, password and settings panels back in.
        /// </summary>
        private async Task ShowEditButtonsWithAnimationAsync(DependencyObject container)
        {
            var editNickPanel = FindElementByName<Grid>(container, "MainPanelEditNickName");
            var editPassPanel = FindElementByName<Grid>(container, "MainPanelEditPassword");
            var settingsPanel = FindElementByName<Grid>(container, "SettingsButtonPanel");

            if (editNickPanel == null || editPassPanel == null || settingsPanel == null) return;

            var animations = new[]
            {
        AnimateInPanel(editNickPanel),
        AnimateInPanel(editPassPanel),
        AnimateInPanel(settingsPanel)
    };

            await Task.WhenAll(animations);
        }

        /// <summary>
        /// Slides one panel 60 px to the right while fading it out over 200 ms, then collapses it.
        /// A new TranslateTransform replaces whatever RenderTransform the panel had.
        /// </summary>
        private static async Task AnimateOutPanel(UIElement panel)
        {
            var tcs = new TaskCompletionSource<bool>();

            var transform = new TranslateTransform();
            panel.RenderTransform = transform;

            var slideOut = new DoubleAnimation
            {
                From = 0,
                To = 60,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // The fade and the slide last the same 200 ms, so the fade's Completed marks the end
            // of both; collapsing there removes the invisible panel from layout.
            fadeOut.Completed += (_, _) =>
            {
                panel.Visibility = Visibility.Collapsed;
                tcs.SetResult(true);
            };

            transform.BeginAnimation(TranslateTransform.XProperty, slideOut);
            panel.BeginAnimation(OpacityProperty, fadeOut);
            await tcs.Task;
        }

        /// <summary>
        /// Makes one panel visible, then slides it from 60 px right back to 0 while fading it in
        /// over 200 ms. The transform starts at X = 60 so the first frame does not show the panel
        /// at its final position.
        /// </summary>
        private static async Task AnimateInPanel(UIElement panel)
        {
            var tcs = new TaskCompletionSource<bool>();

            panel.Visibility = Visibility.Visible;

            var transform = new TranslateTransform { X = 60 };
            panel.RenderTransform = transform;

            var slideIn = new DoubleAnimation
            {
                From = 60,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            // The task completes with the fade, which lasts as long as the slide, so awaiting it
            // covers both.
            fadeIn.Completed += (_, _) => tcs.SetResult(true);

            transform.BeginAnimation(TranslateTransform.XProperty, slideIn);
            panel.BeginAnimation(OpacityProperty, fadeIn);
            await tcs.Task;
        }
    }
}
