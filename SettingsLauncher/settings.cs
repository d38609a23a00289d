/*
 * Keeps launcher settings in the static state of Settings, read once from settings.json in the
 * application base directory by the static constructor and rewritten whole by Save, which the
 * setter methods call after changing state. The stored state covers the game folder, check type,
 * last server, server addresses, nickname history, mod on/off states and manifest URLs. Nickname
 * objects are serialized as they are, including their DPAPI-protected password and salt, and raise
 * PropertyChanged on the WPF dispatcher. Mods come from a built-in list that the file only
 * switches on or off by name, and default manifest URLs are built from url, which a
 * custom_domain.txt next to the executable can override.
 */
#nullable disable
using SampLauncher;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SettingsLauncher
{
    /// <summary>
    /// Holds one saved nickname with its per-nickname options; every setter except SelectedServer
    /// raises PropertyChanged only when the value actually changes, and instances reach
    /// settings.json through their public properties.
    /// </summary>
    public class Nickname : INotifyPropertyChanged
    {
        private int _id;
        private string _name;
        private bool _lastUsed;
        private string _encryptedPassword;
        private string _selectedServer;
        private string _passwordSalt; // Храним соль
        private bool _enableAutoPass;
        private string _imagePath;

        public int id
        {
            get { return _id; }
            set { if (_id != value) { _id = value; OnPropertyChanged(nameof(id)); } }
        }
        public string Name
        {
            get { return _name; }
            set { if (_name != value) { _name = value; OnPropertyChanged(nameof(Name)); } }
        }
        public bool LastUsed
        {
            get { return _lastUsed; }
            set { if (_lastUsed != value) { _lastUsed = value; OnPropertyChanged(nameof(LastUsed)); } }
        }
        public string EncryptedPassword
        {
            get { return _encryptedPassword; }
            set
            {
                if (_encryptedPassword != value)
                {
                    _encryptedPassword = value;
                    OnPropertyChanged(nameof(EncryptedPassword));
                    OnPropertyChanged(nameof(HasPassword));
                }
            }
        }
        public string SelectedServer
        {
            get { return _selectedServer; }
            set { _selectedServer = value; OnPropertyChanged(nameof(SelectedServer)); }
        }

        public string PasswordSalt
        {
            get => _passwordSalt;
            set { if (_passwordSalt != value) { _passwordSalt = value; OnPropertyChanged(nameof(PasswordSalt)); } }
        }
        public bool EnableAutoPass
        {
            get => _enableAutoPass;
            set { if (_enableAutoPass != value) { _enableAutoPass = value; OnPropertyChanged(nameof(EnableAutoPass)); } }
        }

        /// <summary>
        /// Хранит путь или информацию о выбранной картинке профиля для не-админа.
        /// </summary>
        public string ImagePath
        {
            get => _imagePath;
            set { if (_imagePath != value) { _imagePath = value; OnPropertyChanged(nameof(ImagePath)); } }
        }

        /// <summary>
        /// A null or whitespace-only EncryptedPassword counts as no password; this read-only value
        /// is written to settings.json but, having no setter, is ignored when the file is read
        /// back.
        /// </summary>
        public bool HasPassword => !string.IsNullOrWhiteSpace(EncryptedPassword);

        /// <summary>
        /// A null or empty password clears both stored values. Otherwise a fresh salt is made on
        /// each call and its UTF-8 bytes go to DPAPI as optional entropy with CurrentUser scope, so
        /// the Base64 result can be unprotected only by the same Windows user with the same salt
        /// string.
        /// </summary>
        public void SetPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                EncryptedPassword = null;
                PasswordSalt = null;
                return;
            }
            PasswordSalt = GenerateSalt();
            var passwordBytes = Encoding.UTF8.GetBytes(password);
            var saltBytes = Encoding.UTF8.GetBytes(PasswordSalt);
            var encryptedBytes = ProtectedData.Protect(passwordBytes, saltBytes, DataProtectionScope.CurrentUser);
            EncryptedPassword = Convert.ToBase64String(encryptedBytes);
        }

        /// <summary>
        /// Reverses SetPassword: Base64-decodes the stored bytes and unprotects them with the UTF-8
        /// bytes of the stored PasswordSalt, so both values must come from the same SetPassword
        /// call; returns null when nothing is stored.
        /// </summary>
        public string GetPassword()
        {
            if (string.IsNullOrEmpty(EncryptedPassword))
                return null;
            var encryptedBytes = Convert.FromBase64String(EncryptedPassword);
            var saltBytes = Encoding.UTF8.GetBytes(PasswordSalt);
            var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, saltBytes, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decryptedBytes);
        }

        /// <summary>
        /// Fills size bytes from a cryptographic RNG and returns them as Base64; the default 16
        /// bytes give a 24-character string, and that string, not the raw bytes, is what
        /// SetPassword uses as entropy.
        /// </summary>
        public static string GenerateSalt(int size = 16)
        {
            using var rng = RandomNumberGenerator.Create();
            var buffer = new byte[size];
            rng.GetBytes(buffer);
            return Convert.ToBase64String(buffer);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Dispatcher.Invoke runs the event synchronously on the thread of Application.Current's
        /// dispatcher, so a setter called from another thread, including during JSON
        /// deserialization, blocks until the handlers finish.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            });
        }
    }

    /// <summary>
    /// All members the launcher uses are static; the file is read once, on first access to the
    /// class, and every Save rewrites it completely.
    /// </summary>
    internal class Settings
    {
        private const string ConfigName = "settings.json";
        public static short games = 1;
        // основные ссылки
        public static object defaulturl = "http://203.0.113.10:8081";
        /// <summary>
        /// Read again on every access: the trimmed content of custom_domain.txt in the base
        /// directory wins when it is non-empty, while a missing or empty file or any read error
        /// falls back to defaulturl.
        /// </summary>
        public static object url { get
            {
                string customDomainPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "custom_domain.txt");
                try
                {
                    if (File.Exists(customDomainPath))
                    {
                        string custom = File.ReadAllText(customDomainPath).Trim();
                        if (!string.IsNullOrEmpty(custom))
                            return custom;
                    }
                }
                catch { /* игнорируем ошибки */ }

                return defaulturl;
            } }
        public static object api1 = "203.0.113.11:7777";
        public static object api2 = "203.0.113.12:7777";
        public static object app_update = "vk.com/update_archive.zip";

        // Статический список модов для отображения (общий для обоих админов)
        public static ObservableCollection<ModItem> ModsList { get; set; } = new ObservableCollection<ModItem>();

        // Дефолтный набор модов: имя, иконка и описание заданы жёстко
        private static readonly List<ModItem> DefaultMods = new List<ModItem>
        {
            new ModItem
            {
                // The IsEnabled values in this list are not used: the static constructor copies
                // these entries into ModsList with every mod disabled, and only saved states from
                // the file switch them on.
                IconPath = "Images/Mods/autopass.png",
                Name = "Auto Password",
                Description = "Автоматически вводит пароль при входе в игру.",
                IsEnabled = true,
                FilePath = "moonloader/FastLogin.lua"
            },
            new ModItem
            {
                IconPath = "/Images/Mods/fpsunlock.png",
                Name = "FPS Unlock",
                Description = "Снимает ограничение частоты кадров.",
                IsEnabled = false,
                FilePath = "cleo/FPSUnlock.cs"
            },
            new ModItem
            {
                IconPath = "/Images/Mods/memoryunlock.png",
                Name = "Memory full",
                Description = "Снимает ограничение максимально используемой памяти.",
                IsEnabled = false,
                FilePath = "cleo/memory_full.cs"
            },
        };

        // История ников (используется как в админской версии, так и в обычной)
        private static List<Nickname> _nicknames = new List<Nickname>();

        // Статическое поле для пути к основному конфигу
        private static readonly string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigName);
        /// <summary>
        /// Saved by name through ToString and parsed back with Enum.TryParse; the default is
        /// Partial.
        /// </summary>
        public enum GameCheckType
        {
            None,
            Partial,
            Full
        }
        public List<string> ActiveManifests { get; set; } = new List<string>();

        // Пути к папкам
        public static string GameFolder { get; private set; }

        // Тип проверки игры (None, Partial, Full)
        public static GameCheckType CheckGameType { get; private set; }

        /// <summary>
        /// Static field initializers, including _activeManifests further down, run before this
        /// body, so Save never sees it null. Defaults are assigned first; on any exception while
        /// reading the config the file is copied to settings.json.bak, and the fields not yet
        /// loaded keep those defaults.
        /// </summary>
        static Settings()
        {
            // Инициализируем дефолтный список модов (имена, иконки, описания заданы, состояние отключено)
            ModsList = new ObservableCollection<ModItem>(DefaultMods.Select(dm => new ModItem
            {
                IconPath = dm.IconPath,
                Name = dm.Name,
                Description = dm.Description,
                RequiredComponents = dm.RequiredComponents,
                IsEnabled = false,
                FilePath = dm.FilePath
            }));

            // Starts empty, so a missing file or a failed load leaves no nicknames.
            _nicknames = new List<Nickname>();

            // Стандартные значения (до чтения конфига)
            GameFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "GtaSA");
            // Defaults for the values read below; a config entry that is blank or is not a valid
            // enum name leaves them as set here.
            CheckGameType = GameCheckType.Partial;
            LastSelectedServer = ServerType.Classic;

            // With no config file the defaults are written out at once by Save; with a file
            // present nothing is saved here, so defaults filled in for blank entries stay in
            // memory only until the next setter call.
            if (File.Exists(configPath))
            {
                try
                {
                    string json = File.ReadAllText(configPath);
                    // A file holding the JSON literal null yields a null config, which the ?.
                    // checks below treat as all fields absent; malformed JSON throws and goes to
                    // the catch. A saved GameFolder that no longer exists is ignored, and the
                    // default folder is created instead.
                    ConfigData config = JsonSerializer.Deserialize<ConfigData>(json);

                    // Загружаем сохранённый путь к игре
                    if (!string.IsNullOrWhiteSpace(config?.GameFolder) && Directory.Exists(config.GameFolder))
                        GameFolder = config.GameFolder;
                    else
                        Directory.CreateDirectory(GameFolder);

                    // Загружаем сохранённый тип проверки
                    if (!string.IsNullOrWhiteSpace(config?.CheckGameType) &&
                        Enum.TryParse(config.CheckGameType, out GameCheckType savedType))
                    {
                        CheckGameType = savedType;
                    }
                    if (!string.IsNullOrWhiteSpace(config?.LastSelectedServer) &&
                        Enum.TryParse(config.LastSelectedServer, out ServerType savedServer))
                    {
                        LastSelectedServer = savedServer;
                    }
                    // Адреса игровых серверов "ip:port"; пустые оставляют значения по умолчанию
                    if (!string.IsNullOrWhiteSpace(config?.Api1))
                        api1 = config.Api1;
                    if (!string.IsNullOrWhiteSpace(config?.Api2))
                        api2 = config.Api2;
                    // The null check catches only an explicit null, since a missing key loads as
                    // an empty list. Distinct drops repeated URLs, e.g. [a, a, b] becomes [a, b].
                    if (config?.ActiveManifests != null)
                    {
                        _activeManifests = config.ActiveManifests.Distinct().ToList();
                    }
                    if (config?.Nicknames != null)
                    {
                        // Sorted with the highest id first, the same order GetNicknames returns.
                        _nicknames = config.Nicknames
                            .OrderByDescending(n => n.id)
                            .ToList();
                    }
                    if (config?.Mods != null)
                    {
                        foreach (var saved in config.Mods)
                        {
                            // Saved states are matched to built-in mods by exact Name; saved
                            // entries with unknown names are ignored, and built-in mods with no
                            // saved entry stay disabled.
                            var m = ModsList.FirstOrDefault(x => x.Name == saved.Name);
                            if (m != null)
                                m.IsEnabled = saved.IsEnabled;
                        }
                    }
                }
                catch (Exception)
                {
                    // The unreadable file is kept as settings.json.bak before the next Save
                    // replaces it.
                    try { File.Copy(configPath, configPath + ".bak", true); } catch (Exception) { }
                }
            }
            else
            {
                Directory.CreateDirectory(GameFolder);
                // Creates settings.json holding the defaults.
                Save();
            }
        }
        public static void SetLastSelectedServer(ServerType serverType)
        {
            LastSelectedServer = serverType;
            Save(); // Сохраняем сразу после изменения
        }

        // Получить все моды
        public static IReadOnlyList<ModItem> GetMods()
        {
            // Returns a copy of the list, so adding or removing through it does not touch
            // ModsList, but the ModItem objects are the same ones, and changes made to them reach
            // the file only when Save next runs.
            return ModsList.ToList().AsReadOnly();
        }
        public static void SetModState(string modName, bool isEnabled)
        {
            // Exact, case-sensitive name match; an unknown name changes nothing and skips Save.
            var mod = ModsList.FirstOrDefault(m => m.Name == modName);
            if (mod != null)
            {
                mod.IsEnabled = isEnabled;
                Save();
            }
        }

        /// <summary>
        /// Holds manifest URLs in insertion order; Save persists it, and the static constructor may
        /// replace it with the deduplicated list from the file.
        /// </summary>
        private static List<string> _activeManifests = new();

        public static List<string> GetActiveManifests()
        {
            string defaultUrl = $"{url}/cleo-sf-manifest.json";
            string defaultUrl2 = $"{url}/addons-manifest.json";
            if (!_activeManifests.Contains(defaultUrl))
                _activeManifests.Add(defaultUrl); // Первый манифест, из которого мы грузим логику
            if (!_activeManifests.Contains(defaultUrl2))
                _activeManifests.Add(defaultUrl2);
            return _activeManifests;
        }
        // Публичный метод, который можно из GUI вызвать,
        // чтобы добавить ещё один манифест в список
        public static void AddActiveManifest(string url)
        {
            // Exact, case-sensitive match; Save runs only when the URL was not already present.
            if (!_activeManifests.Contains(url))
            {
                _activeManifests.Add(url);
                Save();
            }
        }

        // Публичный метод, чтобы удалить манифест из списка
        public static void RemoveActiveManifest(string url)
        {
            // Save runs only when the URL was found; List.Remove takes out only the first
            // occurrence.
            if (_activeManifests.Contains(url))
            {
                _activeManifests.Remove(url);
                Save();
            }
        }

        // Получить тип последнего выбранного сервера
        public static ServerType GetLastSelectedServer()
        {
            return LastSelectedServer;
        }

        // Тип последнего выбранного сервера
        public static ServerType LastSelectedServer { get; private set; }

        /// <summary>
        /// Saved by name in LastSelectedServer; Classic is the default.
        /// </summary>
        public enum ServerType
        {
            Classic,
            NewEra
        }
        // Добавить ник
        public static void AddNickname(string nick)
        {
            // Blank input is ignored without saving.
            if (string.IsNullOrWhiteSpace(nick))
                return;

            // Проверяем, существует ли уже такой ник
            var existingNick = _nicknames.FirstOrDefault(n =>
                n.Name.Equals(nick, StringComparison.OrdinalIgnoreCase));

            // A case-insensitive match returns after Save. Otherwise the new entry gets an id one
            // above the current maximum, e.g. ids 2 and 5 give 6, and an empty list gives 1, which
            // puts it first in GetNicknames.
            if (existingNick != null)
            {
                // Если ник уже существует, ничего не добавляем (ник уже в списке)
                Save();
                return;
            }

            // Находим максимальный Id в текущем списке
            var maxId = _nicknames.Any() ? _nicknames.Max(n => n.id) : 0;

            // Добавляем новый ник с Id на 1 больше максимального
            _nicknames.Add(new Nickname
            {
                id = maxId + 1, // Новый ник получает более высокий Id (всегда вверху)
                Name = nick
            });

            Save();
        }

        // Удалить ник
        public static void RemoveNickname(string nick)
        {
            if (string.IsNullOrWhiteSpace(nick))
                return;

            // Removes every case-insensitive match; Save runs even when nothing matched.
            _nicknames.RemoveAll(n => n.Name.Equals(nick, StringComparison.OrdinalIgnoreCase));
            Save();
        }

        // Получить все ники (отсортированные: новые ники вверху)
        public static List<Nickname> GetNicknames()
        {
            // Сортируем по Id в обратном порядке, чтобы новые ники были вверху
            return _nicknames.OrderByDescending(n => n.id).ToList();
        }

        // Получить последний использованный ник
        public static string GetLastUsedNickname()
        {
            // The first nickname flagged LastUsed wins; with none flagged the result is an empty
            // string, not null.
            var lastUsed = _nicknames.FirstOrDefault(n => n.LastUsed);
            return lastUsed?.Name ?? string.Empty;
        }

        // Сохранить новую папку
        public static void SetGameFolder(string fullPath)
        {
            // Blank paths are ignored. GameFolder is assigned before Directory.CreateDirectory,
            // which does nothing for an existing folder and throws for an invalid path; that
            // exception is not caught here, so GameFolder keeps the new value while Save is
            // skipped.
            if (string.IsNullOrWhiteSpace(fullPath))
                return;

            GameFolder = fullPath;
            // Если по такому пути нет директории — создаём
            Directory.CreateDirectory(GameFolder);
            Save();
        }

        // Сохранить новый тип проверки
        public static void SetCheckGameType(GameCheckType type)
        {
            CheckGameType = type;
            Save();
        }

        // Обновить ник
        public static void UpdateNickname(string oldNickname, string newNickname)
        {
            // Blank old or new names are ignored; an unknown old name changes nothing and skips
            // Save.
            if (string.IsNullOrWhiteSpace(oldNickname) || string.IsNullOrWhiteSpace(newNickname))
                return;

            var nickToEdit = _nicknames.FirstOrDefault(n =>
                n.Name.Equals(oldNickname, StringComparison.OrdinalIgnoreCase));
            // The new name is rejected when any entry, including the one being edited, matches it
            // case-insensitively, so renaming "bob" to "Bob" returns without a change.
            if (nickToEdit != null)
            {
                // Проверяем, существует ли уже такой новый ник
                if (_nicknames.Any(n => n.Name.Equals(newNickname, StringComparison.OrdinalIgnoreCase)))
                    return;

                nickToEdit.Name = newNickname;
                Save();
            }
        }

        // Пометить ник как последний использованный
        public static void SetLastUsedNickname(string nickname)
        {
            if (string.IsNullOrWhiteSpace(nickname))
                return;

            // Every case-insensitive match is flagged and all others are cleared; a name not in
            // the list clears every flag, and Save still runs.
            foreach (var n in _nicknames)
            {
                n.LastUsed = n.Name.Equals(nickname, StringComparison.OrdinalIgnoreCase);
            }
            Save();
        }

        // Получить текущий необходимый тип проверки
        public static GameCheckType GetCheckGameType()
        {
            return CheckGameType;
        }

        // Сохранить все настройки (папка, тип проверки, ники, состояние модов) в settings.json
        public static void Save()
        {
            // Builds a full snapshot from the static state. The Nickname objects go in as they
            // are, so encrypted passwords, salts and the other per-nickname fields are written
            // too, while mods keep only their name and enabled state.
            var config = new ConfigData
            {
                GameFolder = GameFolder,
                CheckGameType = CheckGameType.ToString(),
                LastSelectedServer = LastSelectedServer.ToString(),
                Api1 = api1?.ToString(),
                Api2 = api2?.ToString(),
                Nicknames = _nicknames,
                ActiveManifests = _activeManifests, // ← сохраняем активные манифесты
                Mods = ModsList
                    .Select(m => new SavedModState
                    {
                        Name = m.Name,
                        IsEnabled = m.IsEnabled
                    })
                    .ToList()
            };

            // Serialization and write failures are swallowed, so after a failed Save the previous
            // file stays as it was and the caller gets no signal.
            try
            {
                string json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(configPath, json);
            }
            catch (Exception) { }
        }

        // Внутренняя модель для сериализации в settings.json
        private class ConfigData
        {
            public string GameFolder { get; set; }
            public string CheckGameType { get; set; }
            public string LastSelectedServer { get; set; }
            public string Api1 { get; set; }
            public string Api2 { get; set; }
            public List<Nickname> Nicknames { get; set; }
            public List<SavedModState> Mods { get; set; }
            /// <summary>
            /// Starts as an empty list, so a file without this key deserializes to an empty list
            /// rather than null.
            /// </summary>
            public List<string> ActiveManifests { get; set; } = new List<string>();
        }

        /// <summary>
        /// Only these two values of a mod are persisted; everything else about a mod comes from
        /// DefaultMods.
        /// </summary>
        public class SavedModState
        {
            public string Name { get; set; }
            public bool IsEnabled { get; set; }
        }

        public class ManifestEntry
        {
            public string Url { get; set; }
            public string Text { get; set; }
            public bool IsEnabled { get; set; }
        }

        // Обновить пароль
        public static void UpdateNicknamePassword(string nickname, string password)
        {
            // Blank input returns, so this path cannot clear a password; SetPassword with a null
            // or empty value does that. An unknown nickname changes nothing and skips Save.
            if (string.IsNullOrWhiteSpace(nickname) || string.IsNullOrWhiteSpace(password))
                return;

            var nickToEdit = _nicknames.FirstOrDefault(n =>
                n.Name.Equals(nickname, StringComparison.OrdinalIgnoreCase));
            if (nickToEdit != null)
            {
                nickToEdit.SetPassword(password); // Используем метод для установки зашифрованного пароля
                Save();
            }
        }
    }
}
