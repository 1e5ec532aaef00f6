/*
 * Opens a window that shows a web service running on a USB-connected Android device. It checks for
 * the bundled adb, confirms there is an authorized device, replaces all adb port forwards with one
 * from the local port to the device port, then starts WebView2 and loads the forwarded address.
 * StartupSequenceAsync runs these steps in order when the window loads and again from the retry
 * button, and it stops at the first failure. SetStatus and Fail share the status panel, and only a
 * successful NavigationCompleted reveals the browser. F11 and Escape toggle a borderless, topmost
 * mode whose earlier bounds are kept in the restore fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace AuroraLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// TargetUrl repeats 8080 as a literal instead of using LocalPort, so changing this port
        /// means changing TargetUrl as well, or the browser loads a port that nothing forwards.
        /// </summary>
        private const int LocalPort = 8080;
        private const int DevicePort = 8080;
        private const string TargetUrl = "http://127.0.0.1:8080";

        /// <summary>
        /// The restore fields below are captured on entering fullscreen and only mean something
        /// while this flag is true.
        /// </summary>
        private bool _isFullscreen = false;
        private WindowState _restoreWindowState;
        private double _restoreLeft, _restoreTop, _restoreWidth, _restoreHeight;

        private string BaseDir => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The path is resolved against the executable's folder, not the working directory, so adb
        /// is found however the launcher is started.
        /// </summary>
        private string AdbPath => Path.Combine(BaseDir, "platform-tools", "adb.exe");

        public MainWindow()
        {
            InitializeComponent();
            // The startup chain catches its own exceptions, so failures do not escape this async
            // void lambda.
            Loaded += async (_, _) => await StartupSequenceAsync();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F11)
            {
                ToggleFullscreen();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape && _isFullscreen)
            {
                // Escape only leaves fullscreen; outside fullscreen it stays unhandled for other
                // handlers.
                ToggleFullscreen();
                e.Handled = true;
            }
        }

        private void ToggleFullscreen()
        {
            if (!_isFullscreen)
            {
                _restoreWindowState = WindowState;
                _restoreLeft = Left;
                _restoreTop = Top;
                _restoreWidth = Width;
                _restoreHeight = Height;

                // The state is set to Normal first because a maximized window ignores Left, Top,
                // Width and Height; borderless and topmost let the window cover the primary screen
                // only.
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                Topmost = true;
                Left = 0;
                Top = 0;
                Width = SystemParameters.PrimaryScreenWidth;
                Height = SystemParameters.PrimaryScreenHeight;

                _isFullscreen = true;
            }
            else
            {
                Topmost = false;
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                Left = _restoreLeft;
                Top = _restoreTop;
                Width = _restoreWidth;
                Height = _restoreHeight;
                // The state is restored after the bounds, so a window that was maximized comes
                // back maximized and keeps its earlier normal bounds for un-maximizing.
                WindowState = _restoreWindowState;

                _isFullscreen = false;
            }
        }

        private async void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is hidden at once so a second click cannot start a parallel chain while
            // this one runs.
            RetryButton.Visibility = Visibility.Collapsed;
            await StartupSequenceAsync();
        }

        /// <summary>
        /// Teljes startup láncolat:
        ///  1) adb elérhetőség ellenőrzése a mellékelt platform-tools-ból,
        ///  2) van-e csatlakozott, engedélyezett eszköz,
        ///  3) „tcp:&lt;LocalPort&gt; -> tcp:&lt;DevicePort&gt;" forward létrehozása (a régi
        ///     forwardot előbb eltakarítjuk --remove-all-lal),
        ///  4) WebView2 init,
        ///  5) navigálás http://127.0.0.1:&lt;LocalPort&gt; -re.
        /// </summary>
        private async Task StartupSequenceAsync()
        {
            try
            {
                SetStatus("Eszköz keresése (adb)...");

                // Each failing step calls Fail and returns, which leaves the retry button as the
                // only way forward.
                if (!File.Exists(AdbPath))
                {
                    Fail($"Nem található az adb.exe itt: {AdbPath}\n" +
                         "Ellenőrizd, hogy a platform-tools mappa az .exe mellett van-e.");
                    return;
                }

                var (adbDevicesOk, devicesOutput) = await RunAdbAsync("devices");
                // A nonzero adb exit code and output with no authorized device lead to the same
                // message.
                if (!adbDevicesOk || !HasConnectedDevice(devicesOutput))
                {
                    Fail("Nincs csatlakoztatott eszköz (USB debug engedélyezve van?).\n" +
                         "Dugd be / engedélyezd a debugolást, majd nyomj Újra-t.");
                    return;
                }

                SetStatus("Régi portok takarítása...");
                // The result is ignored, so a failed cleanup does not stop the chain; the forward
                // below reports its own failure.
                await RunAdbAsync("forward --remove-all");

                SetStatus($"Port forward: tcp:{LocalPort} -> tcp:{DevicePort} ...");
                var (forwardOk, forwardOutput) = await RunAdbAsync($"forward tcp:{LocalPort} tcp:{DevicePort}");
                if (!forwardOk)
                {
                    Fail($"Az adb forward nem sikerült:\n{forwardOutput}");
                    return;
                }

                SetStatus("Böngésző motor indítása...");
                // InitWebViewAsync reports its own failures through Fail, so nothing follows it
                // here; success is signalled later by NavigationCompleted.
                await InitWebViewAsync();
            }
            catch (Exception ex)
            {
                Fail($"Váratlan hiba: {ex.Message}");
            }
        }

        /// <summary>
        /// WebView2 init a mellékelt WebView2Runtime mappával, ha az létezik;
        /// különben a null a rendszerre telepített runtime használatát jelenti.
        /// </summary>
        private async Task InitWebViewAsync()
        {
            string bundledRuntimeDir = Path.Combine(BaseDir, "WebView2Runtime");
            string? browserExecutableFolder =
                Directory.Exists(bundledRuntimeDir) ? bundledRuntimeDir : null;

            // Stabil user data folder: %LOCALAPPDATA%\AuroraLauncher\WebView2UserData.
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AuroraLauncher", "WebView2UserData");
            // CreateDirectory does nothing if the folder already exists, and the fixed path keeps
            // the browser profile across runs.
            Directory.CreateDirectory(userDataFolder);

            try
            {
                // A retry keeps the already initialized control, because a new environment on it
                // would throw.
                if (WebViewControl.CoreWebView2 == null)
                {
                    var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                        browserExecutableFolder: browserExecutableFolder,
                        userDataFolder: userDataFolder);
                    await WebViewControl.EnsureCoreWebView2Async(environment);
                }
            }
            catch (Exception ex)
            {
                // The exception message is replaced by the missing-runtime hint only when no
                // bundled runtime folder was found.
                Fail("Nem sikerült elindítani a WebView2 motort.\n" +
                     (browserExecutableFolder == null
                         ? "Nincs mellékelt WebView2Runtime, és nincs telepítve rendszerszinten sem.\n" +
                           "Lásd a README-t: Fixed Version runtime bundle-özése szükséges."
                         : $"Hiba: {ex.Message}"));
                return;
            }

            // The null-forgiving operator relies on the check above: reaching this line means
            // CoreWebView2 was either already present or has just been created.
            WebViewControl.CoreWebView2!.Settings.AreDevToolsEnabled = false;
            WebViewControl.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            WebViewControl.NavigationCompleted += WebViewControl_NavigationCompleted;
            // Navigate loads the page again on a retry, where Source already holds TargetUrl.
            WebViewControl.CoreWebView2.Navigate(TargetUrl);
        }

        private void WebViewControl_NavigationCompleted(object? sender,
            Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only a successful navigation swaps the status panel for the browser; any failed
            // navigation returns the window to the retry state with the WebView2 error status.
            if (e.IsSuccess)
            {
                StatusPanel.Visibility = Visibility.Collapsed;
                WebViewControl.Visibility = Visibility.Visible;
            }
            else
            {
                Fail($"Nem sikerült betölteni: {TargetUrl}\n" +
                     $"(hiba kód: {e.WebErrorStatus}) — fut a szolgáltatás a device-on?");
            }
        }

        /// <summary>Meghív egy mellékelt adb-t argumentummal, visszaadja a (siker, stdout+stderr) párt.</summary>
        private async Task<(bool ok, string output)> RunAdbAsync(string arguments)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = AdbPath,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // Process.Start can return null instead of throwing when no process is started,
                // and that case is reported as a failure.
                using var proc = Process.Start(psi);
                if (proc == null)
                {
                    return (false, "Nem sikerült elindítani az adb-t.");
                }
                // Both streams are read to the end before the method waits for the process to
                // exit.
                string stdOut = await proc.StandardOutput.ReadToEndAsync();
                string stdErr = await proc.StandardError.ReadToEndAsync();
                await proc.WaitForExitAsync();

                var combined = new System.Text.StringBuilder();
                if (!string.IsNullOrWhiteSpace(stdOut)) combined.AppendLine(stdOut.Trim());
                if (!string.IsNullOrWhiteSpace(stdErr)) combined.AppendLine(stdErr.Trim());
                // Success depends only on an exit code of zero; the output keeps trimmed stdout
                // and stderr, each on its own line, for use in error messages.
                return (proc.ExitCode == 0, combined.ToString());
            }
            catch (Exception ex)
            {
                // Start failures, such as an executable that cannot be run, become a false result
                // instead of an exception.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Az `adb devices` kimenetében van-e legalább egy „device" állapotú sor.
        /// </summary>
        private static bool HasConnectedDevice(string adbDevicesOutput)
        {
            // Example: for "List of devices
            // attached\nemulator-5554\tdevice\nABC123\tunauthorized", the header is skipped and
            // the emulator line ends with device, so the result is true; output with only
            // unauthorized or offline lines gives false.
            foreach (string line in adbDevicesOutput.Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("List of devices")) continue;
                if (trimmed.EndsWith("device")) return true;
            }
            return false;
        }

        private void SetStatus(string text)
        {
            // Invoke runs synchronously on the UI thread, so these helpers can be called from any
            // thread and the panel is updated before they return.
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = text;
                RetryButton.Visibility = Visibility.Collapsed;
                StatusPanel.Visibility = Visibility.Visible;
            });
        }

        private void Fail(string text)
        {
            // Unlike SetStatus, this also hides the browser, so a page from an earlier successful
            // run is not left showing behind an error.
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = text;
                RetryButton.Visibility = Visibility.Visible;
                StatusPanel.Visibility = Visibility.Visible;
                WebViewControl.Visibility = Visibility.Collapsed;
            });
        }
    }
}
