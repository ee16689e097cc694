using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace DynamicIsland.Views
{
    // Вход в ВК через встроенный WebView2: пользователь вводит пароль/QR
    // прямо внутри окна, мы ждём признака успешной авторизации и забираем cookies.
    public sealed class VkLoginWindow : Window
    {
        public sealed record LoginResult(long UserId, string DisplayName, string CookieHeader);

        private readonly Microsoft.Web.WebView2.Wpf.WebView2 _webView;
        private readonly TextBlock _status;
        private readonly DispatcherTimer _pollTimer;
        private bool _checking;
        private bool _completed;

        public LoginResult? Result { get; private set; }

        /// <summary>
        /// This is a persistent profile folder, so a VK session survives restarts unless it is
        /// cleared.
        /// </summary>
        public static string UserDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DynamicIsland", "VkWebView2");

        public VkLoginWindow(bool clearSessionFirst = false)
        {
            Title = "Вход ВКонтакте — Teldelia Music";
            Width = 520;
            Height = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(20, 20, 24));
            Foreground = Brushes.White;
            Topmost = true;

            var dock = new DockPanel();
            var top = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 36)),
                Padding = new Thickness(14, 10, 14, 10),
            };
            var topDock = new DockPanel();
            var doneBtn = new Button
            {
                Content = "Готово",
                Padding = new Thickness(14, 5, 14, 5),
                Background = new SolidColorBrush(Color.FromRgb(0, 119, 255)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
            };
            doneBtn.Click += async (_, _) => await TryCompleteLoginAsync(manualTrigger: true);
            DockPanel.SetDock(doneBtn, Dock.Right);
            topDock.Children.Add(doneBtn);
            _status = new TextBlock
            {
                Text = "Войдите в свой аккаунт ВК (по QR-коду или паролю) — окно закроется само",
                Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 212)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            };
            topDock.Children.Add(_status);
            top.Child = topDock;
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Add(top);

            _webView = new Microsoft.Web.WebView2.Wpf.WebView2();
            dock.Children.Add(_webView);

            Content = dock;

            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            _pollTimer.Tick += async (_, _) => await TryCompleteLoginAsync(manualTrigger: false);

            // WebView2 is created on Loaded and not in the constructor, because
            // EnsureCoreWebView2Async needs a control that is in the visual tree.
            Loaded += async (_, _) => await InitWebViewAsync(clearSessionFirst);
            Closed += (_, _) =>
            {
                _pollTimer.Stop();
                try { _webView.Dispose(); } catch { }
            };
        }

        private async Task InitWebViewAsync(bool clearSessionFirst)
        {
            try
            {
                Directory.CreateDirectory(UserDataFolder);
                var env = await CoreWebView2Environment.CreateAsync(null, UserDataFolder);
                await _webView.EnsureCoreWebView2Async(env);

                if (clearSessionFirst)
                {
                    // Removes cookies in the shared profile so the user signs in afresh instead of
                    // being reused silently.
                    _webView.CoreWebView2.CookieManager.DeleteAllCookies();
                }

                _webView.CoreWebView2.NavigationCompleted += async (_, _) => await TryCompleteLoginAsync(false);
                _webView.CoreWebView2.SourceChanged += async (_, _) => await TryCompleteLoginAsync(false);

                _webView.Source = new Uri("https://vk.com/feed");
                _pollTimer.Start();
            }
            catch (Exception ex)
            {
                _status.Text = "Ошибка запуска браузера WebView2: " + ex.Message;
            }
        }

        private async Task TryCompleteLoginAsync(bool manualTrigger)
        {
            // Several triggers can fire at once: the timer, both navigation events and the button.
            // Each awaits on the UI thread, so this flag stops a second check from starting while
            // one is suspended, and _completed stops any check after success.
            if (_checking || _completed || _webView.CoreWebView2 == null) return;
            _checking = true;
            try
            {
                string source = _webView.CoreWebView2.Source ?? "";
                // Only a page on a vk.com or vk.ru path counts. The id/login auth hosts are
                // excluded because the page text there could make the probe match before sign-in
                // has finished.
                if (!(source.Contains("vk.com/", StringComparison.OrdinalIgnoreCase) ||
                      source.Contains("vk.ru/", StringComparison.OrdinalIgnoreCase)) ||
                    source.Contains("id.vk.com", StringComparison.OrdinalIgnoreCase) ||
                    source.Contains("id.vk.ru", StringComparison.OrdinalIgnoreCase) ||
                    source.Contains("login.vk.", StringComparison.OrdinalIgnoreCase))
                {
                    // The manual button reopens the feed, so the next check runs on a page where
                    // the probe can find the profile.
                    if (manualTrigger) _webView.CoreWebView2.Navigate("https://vk.com/feed");
                    return;
                }

                // The script returns a JSON string, and ExecuteScriptAsync JSON-encodes that
                // result again. The value is therefore parsed twice below: first to unwrap the
                // string, then as an object.
                string? probe = await _webView.CoreWebView2.ExecuteScriptAsync(@"(() => {
    let id = 0;
    try { if (window.vk && window.vk.id) id = Number(window.vk.id) || 0; } catch {}
    if (!id) {
        const aud = document.querySelector('a[href*=""audios""]');
        if (aud) {
            const m = (aud.getAttribute('href') || '').match(/audios(\d+)/);
            if (m) id = Number(m[1]) || 0;
        }
    }
    if (!id) {
        const m = document.documentElement.innerHTML.match(/""id""\s*:\s*(\d{3,12})/);
        if (m) id = Number(m[1]) || 0;
    }
    let name = """";
    const el = document.querySelector('.TopNavBtn__profileName, .LeftMenu__userName, #top_profile_link .top_profile_name, [data-testid=""leftmenu-profile-name""]');
    if (el && el.textContent) name = el.textContent.trim();
    if (!name) {
        const img = document.querySelector('#top_profile_link img[alt], .TopNavBtn__profileImg[alt], .vkuiAvatar img[alt]');
        if (img) name = (img.getAttribute('alt') || '').trim();
    }
    const loggedIn = id > 0 || !!document.querySelector('#l_aud, #l_pr, a[href*=""/audios""], a[href=""/feed""]');
    return JSON.stringify({ id, name, loggedIn, origin: location.origin });
})()");
                if (string.IsNullOrWhiteSpace(probe) || probe == "null") return;

                // Unwraps the outer encoding, for example "\"{\\\"id\\\":5}\"" becomes {"id":5}. A
                // malformed result throws and is swallowed below, so the next poll retries.
                string? rawJson = JsonSerializer.Deserialize<string>(probe);
                if (string.IsNullOrWhiteSpace(rawJson)) return;

                using var doc = JsonDocument.Parse(rawJson);
                long uid = doc.RootElement.TryGetProperty("id", out var idEl) && idEl.TryGetInt64(out long e) ? e : 0;
                string name = doc.RootElement.TryGetProperty("name", out var nEl) && nEl.ValueKind == JsonValueKind.String
                    ? nEl.GetString() ?? "" : "";
                bool loggedInFlag = doc.RootElement.TryGetProperty("loggedIn", out var liEl) && liEl.ValueKind == JsonValueKind.True;

                // Both conditions are required. The script's loggedIn flag can be true from menu
                // links alone while no numeric id was found, and the id goes into the result.
                if (!loggedInFlag || uid <= 0)
                {
                    if (manualTrigger) _status.Text = "Сначала завершите вход в аккаунт ВКонтакте";
                    return;
                }

                // An empty URI returns every cookie in the profile. The filter below then keeps
                // only VK-domain cookies that have both a name and a value.
                var all = await _webView.CoreWebView2.CookieManager.GetCookiesAsync("");
                List<string> pairs = all
                    .Where(c => !string.IsNullOrEmpty(c.Name) && !string.IsNullOrEmpty(c.Value) &&
                                (c.Domain.Contains("vk.com", StringComparison.OrdinalIgnoreCase) ||
                                 c.Domain.Contains("vk.ru", StringComparison.OrdinalIgnoreCase)))
                    .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First().Name + "=" + g.First().Value)
                    .ToList();

                if (pairs.Count == 0)
                {
                    if (manualTrigger) _status.Text = "Не удалось получить сессию ВКонтакте — попробуйте обновить страницу";
                    return;
                }

                string header = string.Join("; ", pairs);
                // A fallback is used when no profile name element was found; uid 12345 gives
                // "id12345".
                if (string.IsNullOrEmpty(name)) name = "id" + uid;

                // This is set before Close so that timer ticks or events still queued see the flag
                // and exit at the guard.
                _completed = true;
                _pollTimer.Stop();
                Result = new LoginResult(uid, name, header);
                DialogResult = true;
                Close();
            }
            catch
            {
                // ждём следующего цикла опроса или ручного нажатия «Готово»
            }
            finally
            {
                _checking = false;
            }
        }

        /// <summary>
        /// Deletes the whole profile folder. Errors are swallowed, so a folder still locked by a
        /// running WebView2 can remain on disk.
        /// </summary>
        public static async Task ClearSavedWebViewCookiesAsync()
        {
            try
            {
                if (Directory.Exists(UserDataFolder))
                    await Task.Run(() => { try { Directory.Delete(UserDataFolder, true); } catch { } });
            }
            catch { }
        }
    }
}
