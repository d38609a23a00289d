/*
 * Shows the players on one game server inside a host frame and refreshes them every two seconds.
 * Once the page loads, a dispatcher timer polls ServerOnlineService with the stored address and
 * refills the bound collection, while a storyboard grows the page into view. The close button and
 * Escape both stop the timer, play the reverse storyboard and empty the host frame when it
 * completes.
 */
using SampQueryApi;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SampLauncher
{
    public partial class UsersOnlinePage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Changed only by LoadPlayersAsync; as an ObservableCollection it notifies bound views of
        /// every clear and add.
        /// </summary>
        public ObservableCollection<SampServerPlayerData> _players { get; set; }
        private Frame _parentFrame;
        public string address;
        /// <summary>
        /// Null until Loaded creates it, which is why CloseWithAnimation stops it with a
        /// null-conditional call.
        /// </summary>
        private DispatcherTimer _timer;

        public UsersOnlinePage(Frame parentFrame, string address)
        {
            InitializeComponent();

            // Создаем новую коллекцию
            _players = new ObservableCollection<SampServerPlayerData>();
            this.address = address;
            _parentFrame = parentFrame;
            // PreviewKeyDown tunnels from the root, so the page sees Escape before a focused child
            // control can handle it.
            this.PreviewKeyDown += HandleEscKey;
            this.Loaded += UsersOnlinePage_Loaded;
            // The page is its own data context, so bindings in its markup resolve against its
            // public members such as _players.
            this.DataContext = this;
        }

        private async void UsersOnlinePage_Loaded(object sender, RoutedEventArgs e)
        {
            // A DispatcherTimer first fires one interval after Start, so the list first fills
            // about 2 seconds after the page loads.
            StartAutoUpdate();
            AnimatePageAppearance();
        }

        private void StartAutoUpdate()
        {
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(2);
            // Ticks run on the UI thread and the awaited query resumes there, so the collection
            // changes on the thread that owns its bindings.
            _timer.Tick +=  async (s, e) => await LoadPlayersAsync();
            _timer.Start();
        }

        private async Task LoadPlayersAsync()
        {
            try
            {
                var players = await ServerOnlineService.GetPlayerNicknamesAsync(address);
                // The whole list is replaced on each successful poll, so players who left
                // disappear; if the query throws, Clear is never reached and the previous list
                // stays shown.
                _players.Clear();
                foreach (var player in players)
                {
                    _players.Add(player);
                }
            }
            catch (Exception ex)
            {
                // Failures are only written to the console; the timer keeps running and the next
                // tick tries again.
                Console.WriteLine("Ошибка при обновлении списка игроков: " + ex.Message);
            }
        }


        /// <summary>
        /// Entry sequence on one storyboard, staggered by BeginTime: height 0 to 50 during 0-200
        /// ms, side margins 200 to 0 during 200-500 ms, height 70 to 520 during 500-800 ms, then
        /// the close button fades in during 800-1100 ms.
        /// </summary>
        private void AnimatePageAppearance()
        {
            Storyboard storyboard = new Storyboard();

            DoubleAnimation heightAnimation = new DoubleAnimation
            {
                From = 0,
                To = 50,
                Duration = TimeSpan.FromMilliseconds(200),
                BeginTime = TimeSpan.FromMilliseconds(0),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(heightAnimation, PageWrapper);
            Storyboard.SetTargetProperty(heightAnimation, new PropertyPath("Height"));
            storyboard.Children.Add(heightAnimation);

            ThicknessAnimation marginAnimation = new ThicknessAnimation
            {
                From = new Thickness(200, 0, 200, 0),
                To = new Thickness(0, 0, 0, 0),
                Duration = TimeSpan.FromMilliseconds(300),
                BeginTime = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(marginAnimation, PageWrapper);
            Storyboard.SetTargetProperty(marginAnimation, new PropertyPath("Margin"));
            storyboard.Children.Add(marginAnimation);

            DoubleAnimation heightAnimation2 = new DoubleAnimation
            {
                From = 70,
                To = 520,
                Duration = TimeSpan.FromMilliseconds(300),
                BeginTime = TimeSpan.FromMilliseconds(500),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(heightAnimation2, PageWrapper);
            Storyboard.SetTargetProperty(heightAnimation2, new PropertyPath("Height"));
            storyboard.Children.Add(heightAnimation2);

            DoubleAnimation opacityAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(300),
                BeginTime = TimeSpan.FromMilliseconds(800),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(opacityAnimation, CloseButton);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));
            storyboard.Children.Add(opacityAnimation);

            // Finished animations hold their final values, so the page keeps height 520 and zero
            // margin until CloseWithAnimation animates it away.
            storyboard.Begin();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Entry reversed: button fades 1 to 0 during 0-200 ms, height 500 to 70 during 200-500 ms,
        /// side margins widen 10 to 250 during 500-800 ms, height 70 to 0 during 800-1000 ms.
        /// </summary>
        public void CloseWithAnimation()
        {
            Storyboard storyboard = new Storyboard();

            // Stopped before animating so no new poll starts while the page collapses.
            _timer?.Stop();

            DoubleAnimation opacityAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                BeginTime = TimeSpan.FromMilliseconds(0),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(opacityAnimation, CloseButton);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));
            storyboard.Children.Add(opacityAnimation);

            DoubleAnimation heightAnimation = new DoubleAnimation
            {
                From = 500,
                To = 70,
                Duration = TimeSpan.FromMilliseconds(300),
                BeginTime = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(heightAnimation, PageWrapper);
            Storyboard.SetTargetProperty(heightAnimation, new PropertyPath("Height"));
            storyboard.Children.Add(heightAnimation);

            ThicknessAnimation marginAnimation = new ThicknessAnimation
            {
                From = new Thickness(10, 0, 10, 0),
                To = new Thickness(250, 0, 250, 0),
                Duration = TimeSpan.FromMilliseconds(300),
                BeginTime = TimeSpan.FromMilliseconds(500),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(marginAnimation, PageWrapper);
            Storyboard.SetTargetProperty(marginAnimation, new PropertyPath("Margin"));
            storyboard.Children.Add(marginAnimation);

            DoubleAnimation heightAnimation2 = new DoubleAnimation
            {
                From = 70,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                BeginTime = TimeSpan.FromMilliseconds(800),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(heightAnimation2, PageWrapper);
            Storyboard.SetTargetProperty(heightAnimation2, new PropertyPath("Height"));
            storyboard.Children.Add(heightAnimation2);

            // The page is removed from the frame only after the last animation ends, about 1
            // second after the call.
            storyboard.Completed += (_, _) => { _parentFrame.Content = null; };
            storyboard.Begin();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        /// <summary>
        /// Escape takes the same CloseWithAnimation path as the close button.
        /// </summary>
        private void HandleEscKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseWithAnimation();
            }
        }
    }
}
