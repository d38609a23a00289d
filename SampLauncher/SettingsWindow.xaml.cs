/*
 * Settings window that shows the game folder, the mod list and the file-check mode read from
 * SettingsLauncher.Settings, and writes each change straight back through that class's setters.
 * Two buttons drive the main launcher window: one hands a full file check to
 * MainWindow.StartGameCheckAsync, and the other deletes the game folder itself while reporting
 * progress on the main window's progress bar. Both first find the open MainWindow, refuse to start
 * while it is downloading or showing its spinner, and ask for confirmation. They then hide this
 * window and switch the main window into its busy layout.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.IO;
using System.Windows.Input;
using System.Threading.Tasks;
using static SettingsLauncher.Settings;
using System.Windows.Shell;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.Json.Nodes;
using static SampLauncher.MainWindow;
using System.ComponentModel;
using System.Windows.Media.Animation;

namespace SampLauncher
{
    /// <summary>
    /// Логика взаимодействия для SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Bound from XAML through DataContext = this. It holds new ModItem objects filled from the
        /// stored mods, not the stored objects themselves.
        /// </summary>
        public ObservableCollection<ModItem> ModsList { get; set; } = new ObservableCollection<ModItem>();

        /// <summary>
        /// Game folder path read once at construction. The delete handler removes this tree, and
        /// stops with an error if the path is null or the folder is missing.
        /// </summary>
        private string? _gameFolder;
        private readonly MainWindow _mainWindow;

        /// <summary>
        /// Blur, the check-mode checkbox and the path layout are applied in SettingsWindow_Loaded
        /// rather than here. DataContext must be this so the XAML bindings reach ModsList.
        /// </summary>
        public SettingsWindow(MainWindow mainWindow)
        {
            InitializeComponent();

            Loaded += SettingsWindow_Loaded;
            _gameFolder = SettingsLauncher.Settings.GameFolder;

            GameDirectoryPath.Text = _gameFolder;
            _mainWindow = mainWindow;

            DataContext = this;
            LoadModsFromSettings();
        }

        /// <summary>
        /// Rebuilds ModsList from Settings.GetMods. Each stored mod is copied into a new ModItem
        /// with PropertyChanged hooked, so toggling it in the UI is persisted by
        /// ModItem_PropertyChanged. The list is emptied first, so calling this again does not
        /// duplicate entries.
        /// </summary>
        private void LoadModsFromSettings()
        {
            ModsList.Clear();

            foreach (var mod in SettingsLauncher.Settings.GetMods())
            {
                var newMod = new ModItem
                {
                    IconPath = mod.IconPath,
                    Name = mod.Name,
                    Description = mod.Description,
                    IsEnabled = mod.IsEnabled,
                    RequiredComponents = mod.RequiredComponents
                };

                newMod.PropertyChanged += ModItem_PropertyChanged;

                ModsList.Add(newMod);
            }
        }

        /// <summary>
        /// Acts only on IsEnabled changes, passing the mod's name and new state to SetModState.
        /// Changes to any other property are ignored.
        /// </summary>
        private async void ModItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ModItem.IsEnabled) && sender is ModItem mod)
            {
                if (mod.IsEnabled)
                {
                    SettingsLauncher.Settings.SetModState(mod.Name, true);
                }
                else
                {
                    SettingsLauncher.Settings.SetModState(mod.Name, false);
                }
            }
        }

        /// <summary>
        /// Lays the text out on one line in the block's font and reports whether it is wider than
        /// the width the block received. Before arrange ActualWidth is not meaningful, so it
        /// answers false. Example: text measuring 420 px in a block 300 px wide gives true.
        /// </summary>
        private bool IsTextTrimmed(TextBlock textBlock)
        {
            if (!textBlock.IsArrangeValid)
                return false;

            var typeface = new System.Windows.Media.Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
            var formattedText = new System.Windows.Media.FormattedText(
                textBlock.Text,
                System.Globalization.CultureInfo.CurrentCulture,
                textBlock.FlowDirection,
                typeface,
                textBlock.FontSize,
                textBlock.Foreground,
                new System.Windows.Media.NumberSubstitution(),
                System.Windows.Media.TextFormattingMode.Display);

            return formattedText.Width > textBlock.ActualWidth;
        }
        /// <summary>
        /// Shows the game-folder buttons inline when the whole path fits, and moves them to a row
        /// below when the path would be cut off. Exactly one of the two panels is visible
        /// afterwards.
        /// </summary>
        private void AdjustGamePathLayout()
        {
            if (IsTextTrimmed(GameDirectoryPath))
            {
                GameButtonsInline.Visibility = Visibility.Collapsed;
                GameButtonsBelow.Visibility = Visibility.Visible;
            }
            else
            {
                GameButtonsInline.Visibility = Visibility.Visible;
                GameButtonsBelow.Visibility = Visibility.Collapsed;
            }
        }
        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SampLauncher.Helpers.WindowBlurHelper.EnableBlur(this);
            // The box is checked only for the Full mode; any other stored mode leaves it
            // unchecked.
            checkBoxGameFilesCheck.IsChecked = SettingsLauncher.Settings.CheckGameType == GameCheckType.Full;


            // Queued at Loaded priority so the measurement runs after layout has given
            // GameDirectoryPath its width. Called directly here, IsTextTrimmed could still see an
            // unarranged block and answer false.
            Dispatcher.InvokeAsync(() =>
            {
                AdjustGamePathLayout();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check on ButtonState.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void checkBoxGameFilesCheck_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                // IsChecked == true maps both unchecked and the indeterminate null state to
                // Partial.
                SettingsLauncher.Settings.SetCheckGameType(checkBox.IsChecked == true ? GameCheckType.Full : GameCheckType.Partial);
            }
        }
        private async void ButtonCheckGameFiles_Click(object sender, RoutedEventArgs e)
        {
            // Looks up the first open MainWindow among the application's windows; if none is open,
            // nothing happens.
            var mainWindow = Application.Current.Windows
           .OfType<MainWindow>()
           .FirstOrDefault();

            if (mainWindow == null)
                return;

            // A visible LoadSpinner serves as the busy flag. These handlers set it themselves, so
            // a second check or delete is refused while one runs.
            if (mainWindow._currentDownloadState == MainWindow.DownloadState.Downloading ||
            mainWindow.LoadSpinner.Visibility == Visibility.Visible)
            {
                ErrorDialog.Show(this, "Невозможно выполнить проверку: в данный момент идет загрузка или другая операция.");
                return;
            }

            var confirmDialog = new SampLauncher.CustomDialog
            {
                Owner = this,
                DialogText = "Будет выполнена полная проверка игровых файлов. Это может занять некоторое время. Продолжить?",
                YesText = "Продолжить",
                NoText = "Отмена"
            };

            // ShowDialog blocks until the dialog closes, and any result other than Yes cancels.
            confirmDialog.ShowDialog();
            if (confirmDialog.Result != SampLauncher.CustomDialog.DialogChoice.Yes)
                return;


            try
            {
                // Hidden rather than closed, so the catch below can show the same window again if
                // the check throws.
                this.Hide();

                // Puts the main window into its busy layout: all four action buttons hidden,
                // spinner and progress bar shown, and the bar animated in.
                mainWindow.Dispatcher.Invoke(() =>
                {
                    mainWindow.BtnPlay.Visibility = Visibility.Collapsed;
                    mainWindow.BtnPause.Visibility = Visibility.Collapsed;
                    mainWindow.BtnInstall.Visibility = Visibility.Collapsed;
                    mainWindow.BtnReload.Visibility = Visibility.Collapsed;
                    mainWindow.LoadSpinner.Visibility = Visibility.Visible;

                    mainWindow.progressLoadGame.Visibility = Visibility.Visible;
                    mainWindow.textLoaderPrint.Text = "Подготовка к проверке...";

                    ((Storyboard)mainWindow.FindResource("ShowProgressBarStoryboard")).Begin();
                });

                // This window closes only after the check completes; an exception skips the Close
                // and lands in the catch.
                await mainWindow.StartGameCheckAsync(true, true);
                this.Close();
            }
            catch (Exception ex)
            {
                ErrorDialog.Show(this, $"Ошибка при проверке файлов: {ex.Message}");
                this.Show();
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }
                this.Activate();
            }
            
        }
        private async void ButtonDeleteGameFiles_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = Application.Current.Windows
                .OfType<MainWindow>()
                .FirstOrDefault();
            if (mainWindow == null)
                return;

            if (mainWindow._currentDownloadState == MainWindow.DownloadState.Downloading ||
                mainWindow.LoadSpinner.Visibility == Visibility.Visible)
            {
                ErrorDialog.Show(this, "Невозможно выполнить удаление: в данный момент идет загрузка или проверка файлов.");
                return;
            }

            // Directory.Exists returns false for a null path too, so an unset game folder also
            // ends here.
            if (!Directory.Exists(_gameFolder))
            {
                ErrorDialog.Show(this, "Папка с игрой не найдена или уже удалена.");
                return;
            }

            var confirmDialog = new SampLauncher.CustomDialog
            {
                Owner = this,
                DialogText = "ВНИМАНИЕ: Все файлы игры будут удалены. Это действие нельзя отменить. Удалить?",
                YesText = "Удалить",
                NoText = "Отмена",
                ShowWarningIcon = true
            };
            confirmDialog.ShowDialog();
            if (confirmDialog.Result != SampLauncher.CustomDialog.DialogChoice.Yes)
                return;

            try
            {
                this.Hide();

                mainWindow.Dispatcher.Invoke(() =>
                {
                    mainWindow.BtnPlay.Visibility = Visibility.Collapsed;
                    mainWindow.BtnPause.Visibility = Visibility.Collapsed;
                    mainWindow.BtnInstall.Visibility = Visibility.Collapsed;
                    mainWindow.BtnReload.Visibility = Visibility.Collapsed;
                    mainWindow.LoadSpinner.Visibility = Visibility.Visible;
                    mainWindow.progressLoadGame.Visibility = Visibility.Visible;
                    mainWindow.progressLoadGame.IsIndeterminate = false;
                    mainWindow.progressLoadGame.Value = 0;
                    mainWindow.progressLoadGame.Maximum = 100;
                    mainWindow.textLoaderPrint.Text = "Подготовка к удалению...";
                    ((Storyboard)mainWindow.FindResource("ShowProgressBarStoryboard")).Begin();
                });

                // Only files are listed, and the folder itself is appended last so the progress
                // count includes it. Example: 3 files give 4 entries, so progress reads 25, 50,
                // 75, then 100 when the root entry is reached and skipped.
                var allFiles = Directory.GetFiles(_gameFolder, "*", SearchOption.AllDirectories).ToList();
                allFiles.Add(_gameFolder);

                double totalFiles = allFiles.Count;
                double processedFiles = 0;

                foreach (var file in allFiles)
                {
                    try
                    {
                        if (File.Exists(file))
                        {
                            // Attributes are reset to Normal first so read-only files can be
                            // deleted.
                            File.SetAttributes(file, FileAttributes.Normal);
                            File.Delete(file);
                        }
                        else if (Directory.Exists(file) && file != _gameFolder)
                        {
                            Directory.Delete(file, true);
                        }

                        // The counter advances only when the step did not throw, so a file that
                        // cannot be deleted leaves progress short of 100.
                        processedFiles++;
                        double progress = (processedFiles / totalFiles) * 100;

                        mainWindow.Dispatcher.Invoke(() =>
                        {
                            mainWindow.progressLoadGame.Value = progress;
                            mainWindow.textLoaderPrint.Text = $"Удаление файлов... {progress:0}%";
                        });

                        // The short await returns control to the dispatcher so each progress
                        // update is drawn. Without it, the loop would run to the end before the UI
                        // repaints.
                        await Task.Delay(10);
                    }
                    catch (Exception)
                    {
                    }
                }

                try
                {
                    // The loop deletes files only, so this final pass removes the root together
                    // with the empty subfolders left behind. Failures here are ignored as well.
                    if (Directory.Exists(_gameFolder))
                    {
                        Directory.Delete(_gameFolder, true);
                    }
                }
                catch (Exception)
                {
                }

                // Returns the main window to the not-installed layout, with only the install
                // button offered.
                mainWindow.Dispatcher.Invoke(() =>
                {
                    mainWindow.textLoaderPrint.Text = "";
                    mainWindow.BtnPlay.Visibility = Visibility.Collapsed;
                    mainWindow.LoadSpinner.Visibility = Visibility.Collapsed;
                    mainWindow.BtnInstall.Visibility = Visibility.Visible;
                    ((Storyboard)mainWindow.FindResource("HideProgressBarStoryboard")).Begin();
                });
                // Set before the finally block shows the window again, so the restored settings
                // display the game as missing.
                GameDirectoryPath.Text = "Игра не установлена";
            }
            catch (Exception ex)
            {
                ErrorDialog.Show(this, $"Ошибка при удалении файлов игры: {ex.Message}");
            }
            finally
            {
                // Runs on success and failure alike, so the window hidden before deleting is shown
                // again, restored if minimized and brought to the front.
                this.Show();
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }
                this.Activate();
            }
        }
    }
}
