/*
 * Hosts the login web page in an embedded WebView2 browser, fills in the saved nickname and
 * password, and sets DialogResult to true once a "sessionid" cookie appears. The Loaded handler
 * builds the browser, hooks NavigationCompleted and only then sets Source. After that, every
 * successful navigation, including the one after the form is submitted, runs the same sequence:
 * restyle the page, fill the fields, wait, restyle again, check the captcha and check the cookie.
 * When the captcha is not visible, EnsureCaptchaVisible falls back to ApplyMinimalViewStyles,
 * which rebuilds the page body around copies of the form's parts.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SettingsLauncher;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace SampLauncher
{
    public partial class AuthWindow : Window
    {
        public string CaptchaToken { get; private set; }
        
        public AuthWindow()
        {
            InitializeComponent();
            // These are assigned after InitializeComponent, so they override any size given in the
            // markup.
            this.Width = 350;
            this.Height = 500;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Browser setup runs from Loaded in an async void handler, so the constructor can stay
            // synchronous.
            this.Loaded += AuthWindow_Loaded;
        }

        /// <summary>
        /// The catch below covers only setup up to setting Source. The NavigationCompleted lambda
        /// runs later as its own async void, outside this try.
        /// </summary>
        private async void AuthWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The two nulls select the default browser folder and the default user data
                // folder. The options add one browser argument, and the environment takes effect
                // only because it is passed to the first EnsureCoreWebView2Async call below.
                var env = await CoreWebView2Environment.CreateAsync(null, null,
                    new CoreWebView2EnvironmentOptions("--disable-images")); // Optimize loading

                // webView.CoreWebView2 is null until this completes, so every use of it must come
                // after this line.
                await webView.EnsureCoreWebView2Async(env);

                // These settings are applied before Source is assigned below, so they are already
                // in force when the first page loads.
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                // Every lookup is null-checked or uses optional chaining, so the script does
                // nothing on pages without these elements. Inner double quotes are doubled because
                // this is a verbatim C# string. The braces keep its consts out of the page's global
                // scope, so the script can run again on the same page.
                string fixLayoutScript = @"
            {
            // Удаляем навигационные элементы
            document.querySelector('nav.navbar')?.remove();
            document.querySelector('div.subnavbar')?.remove();

            // Фиксируем стили для формы
            const form = document.querySelector('form[action=""/auth/""]');
            if (form) {
                form.style.margin = '0 auto';
                form.style.padding = '20px';
                form.style.width = '100%';
                form.style.maxWidth = '400px';
                form.style.boxSizing = 'border-box';
            }

            // Центрируем reCAPTCHA
            const recaptchaDiv = document.querySelector('div[style*=""padding-left: 20px""]');
            if (recaptchaDiv) {
                recaptchaDiv.style.padding = '0';
                recaptchaDiv.style.margin = '0 auto';
                recaptchaDiv.style.display = 'flex';
                recaptchaDiv.style.justifyContent = 'center';
                recaptchaDiv.style.width = '100%';
            }

            // Центрируем кнопку входа
            const loginActions = document.querySelector('.login-actions');
            if (loginActions) {
                loginActions.style.margin = '20px auto 0';
                loginActions.style.textAlign = 'center';
                loginActions.style.width = '100%';
            }

            // Фикс для iframe reCAPTCHA
            const recaptchaIframe = document.querySelector('.g-recaptcha iframe');
            if (recaptchaIframe) {
                recaptchaIframe.style.margin = '0 auto';
                recaptchaIframe.style.display = 'block';
            }
            }
        ";

                // Attached before Source is set so the first navigation is not missed. Failed
                // navigations skip the whole sequence.
                webView.CoreWebView2.NavigationCompleted += async (s, args) =>
                {
                    // Apply styles after page loads
                    if (args.IsSuccess)
                    {
                        await webView.ExecuteScriptAsync(fixLayoutScript);

                        // Fill login fields with the chosen nickname and its stored password
                        string nickname = Settings.GetLastUsedNickname();
                        // Matches the nickname by exact, case-sensitive Name. With no match, or a
                        // null from GetPassword, an empty password is filled in.
                        var saved = Settings.GetNicknames().FirstOrDefault(n => n.Name == nickname);
                        await FillLoginForm(nickname, saved?.GetPassword() ?? string.Empty);

                        // Additional layout adjustment with delay
                        await Task.Delay(500);
                        // The second pass styles elements that appeared during the 500 ms wait.
                        await webView.ExecuteScriptAsync(fixLayoutScript);
                        await EnsureCaptchaVisible();
                        // Runs last, so on the page loaded after a successful login, the window
                        // closes once the other steps have finished.
                        await CheckCookies();
                    }
                };

                // Assigning Source starts the first navigation, which NavigationCompleted then
                // handles.
                webView.Source = new Uri("https://classic.game-portal.example/auth/?next=/");
            }
            catch (Exception ex)
            {
                // Setup errors are shown to the user and the window stays open without a browser.
                MessageBox.Show($"Ошибка: {ex.Message}");
            }
        }

        /// <summary>
        /// JsonSerializer.Serialize turns each value into an escaped, quoted JavaScript string
        /// literal, so quotes or backslashes in a nickname or password cannot break out of the
        /// script. Existing field contents are always overwritten.
        /// </summary>
        private async Task FillLoginForm(string username, string password)
        {
            await webView.ExecuteScriptAsync($@"
        try {{
            document.getElementById('username').value = {JsonSerializer.Serialize(username)};
            document.getElementById('password').value = {JsonSerializer.Serialize(password)};
        }} catch {{}} // Игнорируем ошибки если поля не найдены
    ");
        }

        /// <summary>
        /// Empties the body and puts copies of the CSRF input, captcha block, login button and
        /// "next" input into a fixed, centred flex column. In this verbatim string, \"" becomes \"
        /// in the script, which JavaScript reads as a plain quote inside the single-quoted
        /// selector.
        /// </summary>
        private async Task ApplyMinimalViewStyles()
        {
            string script = @"
        (() => {
        // Сохраняем только нужные элементы
        const form = document.querySelector('form[action=\""/auth/\""]');
        if (!form) return;

        // Создаем чистый контейнер
        const container = document.createElement('div');
        container.style.position = 'fixed';
        container.style.top = '50%';
        container.style.left = '50%';
        container.style.transform = 'translate(-50%, -50%)';
        container.style.display = 'flex';
        container.style.flexDirection = 'column';
        container.style.alignItems = 'center';
        container.style.gap = '20px';

        // Копируем нужные элементы
        const captcha = form.querySelector('.g-recaptcha');
        const button = form.querySelector('.login-action');
        const csrf = form.querySelector('input[name=\""csrfmiddlewaretoken\""]');
        const next = form.querySelector('input[name=\""next\""]');

        if (csrf) container.appendChild(csrf.cloneNode(true));
        if (captcha) container.appendChild(captcha.cloneNode(true));
        if (button) container.appendChild(button.cloneNode(true));
        if (next) container.appendChild(next.cloneNode(true));

        // Очищаем страницу
        document.body.innerHTML = '';
        document.body.style.background = 'white';
        document.body.style.margin = '0';
        document.body.style.padding = '0';
        document.body.appendChild(container);

        // Принудительно активируем reCAPTCHA
        const iframe = document.querySelector('.g-recaptcha iframe');
        if (iframe) {
            iframe.style.visibility = 'visible';
            iframe.style.display = 'block';
            iframe.style.width = '304px';
            iframe.style.height = '78px';
        }

        // Стили для кнопки
        const loginBtn = document.querySelector('.login-action');
        if (loginBtn) {
            loginBtn.style.display = 'inline-block';
            loginBtn.style.padding = '10px 20px';
            loginBtn.style.marginTop = '20px';
        }
        })();
    ";

            // Применяем с повторными попытками
            for (int i = 0; i < 3; i++)
            {
                // After the first run the form is gone, so later runs stop at the form check and
                // only the presence test below can end the loop early. The loop tries at most
                // three times and adds no delay between attempts.
                await webView.ExecuteScriptAsync(script);
                // ExecuteScriptAsync returns the last expression's value as JSON, so this comes
                // back as the string true or false.
                var checkResult = await webView.ExecuteScriptAsync(@"
            {
            const hasCaptcha = document.querySelector('.g-recaptcha') !== null;
            const hasButton = document.querySelector('.login-action') !== null;
            hasCaptcha && hasButton;
            }
        ");

                if (checkResult == "true")
                    break;
            }
        }

        /// <summary>
        /// Looks only for a cookie named "sessionid" for that origin. WPF throws when DialogResult
        /// is set on a window not shown with ShowDialog, so this window must be opened modally.
        /// </summary>
        private async Task CheckCookies()
        {
            var cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync("https://classic.game-portal.example");
            var session = cookies.FirstOrDefault(c => c.Name == "sessionid");
            if (session != null)
            {
                this.DialogResult = true;
                this.Close();
            }
        }

        /// <summary>
        /// offsetParent is null when the element or an ancestor is display:none. A missing
        /// .g-recaptcha also reports false, so both cases fall through to the rebuild.
        /// </summary>
        private async Task EnsureCaptchaVisible()
        {
            string checkScript = @"
        (() => {
        const recaptcha = document.querySelector('.g-recaptcha');
        if (recaptcha) {
            return recaptcha.offsetParent !== null;
        }
        return false;
        })();
    ";

            var isVisible = await webView.ExecuteScriptAsync(checkScript);
            if (isVisible == "false")
            {
                await ApplyMinimalViewStyles(); // Повторное применение стилей
            }
        }
    }
}
