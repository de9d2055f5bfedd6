/*
 * Hosts a web game in a WPF window through WebView2. Navigation and page messages are accepted
 * only from https URLs on the game host or the legacy host at the default port. A page message
 * starting with "open:" opens a game-host link in the default browser, and any other string is
 * checked as a roster and saved to a file under local app data, with the prior copy rotated aside.
 * Each new document gets an injected script that marks the desktop host and, when local storage is
 * empty, seeds the roster from that file. F11 or a page fullscreen request toggles a borderless
 * maximized mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

sealed class HollowRoadWindow : Window {
    const string Game = "https://game.example/";
    const string LegacyHost = "legacy.game.example";
    const string Store = "dungeon-relay-roster-v2";
    readonly string data;
    readonly JavaScriptSerializer json;
    readonly WebView2 web;
    WindowState savedState;
    bool fullscreen;
    HollowRoadWindow() {
        // Root folder for both the WebView2 profile and the roster files.
        data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExampleStudio", "HollowRoad");
        // This limit also caps the roster length that Valid accepts.
        json = new JavaScriptSerializer { MaxJsonLength = 4000000 };
        web = new WebView2();
        Title = "Hollow Road";
        Width = 1280; Height = 800; MinWidth = 480; MinHeight = 400;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 23, 18));
        Content = web;
        Loaded += async (sender, args) => {
            try {
                Directory.CreateDirectory(data);
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "WebView2"));
                await web.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = web.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.NavigationStarting += (s, e) => { if (!Trusted(e.Uri)) e.Cancel = true; };
                // Marking the request handled without supplying a window means no popup opens.
                core.NewWindowRequested += (s, e) => { e.Handled = true; };
                // Any string message that is not an "open:" link is treated as a roster. Errors are
                // swallowed so the page cannot crash the window.
                core.WebMessageReceived += (s, e) => {
                    if (!Trusted(e.Source)) return;
                    // Non-string messages, such as posted JSON objects, throw here and are
                    // dropped.
                    string value; try { value = e.TryGetWebMessageAsString(); } catch (ArgumentException) { return; }
                    if (value != null && value.StartsWith("open:")) {
                        string url = value.Substring(5);
                        if (Trusted(url) && new Uri(url).Host == new Uri(Game).Host) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception) { } }
                    } else try { SaveBackup(value); } catch (Exception) { }
                };
                // Read once at startup, so every document gets this snapshot and not later saves.
                string backup = ReadBackup();
                // Runs only in the top frame on the game origin. An empty backup serializes to a
                // falsy JS string, so nothing is seeded.
                string script = "if(window===window.top&&location.origin===" + json.Serialize(new Uri(Game).GetLeftPart(UriPartial.Authority)) +
                    "){window.HollowRoadDesktop=true;window.HollowRoadDesktopOpen=true;try{if(!localStorage.getItem(" + json.Serialize(Store) +
                    ")&&!localStorage.getItem(" + json.Serialize(Store + "-backup") + ")&&" + json.Serialize(backup) +
                    ")localStorage.setItem(" + json.Serialize(Store) + "," + json.Serialize(backup) + ");}catch(e){}}";
                await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
                // Page fullscreen requests share the same toggle as F11.
                core.ContainsFullScreenElementChanged += (s, e) => SetFullscreen(core.ContainsFullScreenElement);
                core.Navigate(Game);
            } catch (Exception exception) {
                System.Windows.MessageBox.Show("Hollow Road could not start. Install Microsoft Edge WebView2 Runtime and try again.\n\n" + exception.Message, "Hollow Road");
                Close();
            }
        };
        PreviewKeyDown += (s, e) => { if (e.Key == Key.F11) { SetFullscreen(!fullscreen); e.Handled = true; } };
        Closed += (s, e) => web.Dispose();
    }
    static bool Trusted(string value) { Uri uri; return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && (uri.Host == new Uri(Game).Host || uri.Host == LegacyHost) && uri.IsDefaultPort; }
    bool Valid(string value) {
        // Length is checked before parsing so oversized input is never deserialized.
        if (string.IsNullOrEmpty(value) || value.Length > json.MaxJsonLength) return false;
        try {
            Dictionary<string, object> root = json.DeserializeObject(value) as Dictionary<string, object>;
            // The only shape required is a top-level object whose "characters" value is a JSON
            // array.
            return root != null && root.ContainsKey("characters") && root["characters"] is System.Collections.IList;
        } catch (Exception) { return false; }
    }
    string ReadBackup() {
        // Falls back to the previous copy when the current file is missing or invalid, and returns
        // an empty string when neither passes.
        foreach (string name in new[] { "roster.json", "roster.previous.json" })
            try { string value = File.ReadAllText(Path.Combine(data, name)); if (Valid(value)) return value; } catch (Exception) { }
        return "";
    }
    void SaveBackup(string value) {
        // The equality test compares against whichever file ReadBackup picked, which may be the
        // previous copy.
        if (!Valid(value) || value == ReadBackup()) return;
        string path = Path.Combine(data, "roster.json"), staged = path + ".tmp";
        File.WriteAllText(staged, value);
        // File.Replace moves the old roster.json to roster.previous.json, keeping one earlier
        // generation.
        if (File.Exists(path)) File.Replace(staged, path, Path.Combine(data, "roster.previous.json"));
        else File.Move(staged, path);
    }
    void SetFullscreen(bool enter) {
        // Repeated calls with the same value return early, so savedState is not overwritten with
        // Maximized.
        if (fullscreen == enter) return;
        fullscreen = enter;
        if (enter) { savedState = WindowState; WindowStyle = System.Windows.WindowStyle.None; ResizeMode = System.Windows.ResizeMode.NoResize; WindowState = System.Windows.WindowState.Maximized; } else { WindowStyle = System.Windows.WindowStyle.SingleBorderWindow; ResizeMode = System.Windows.ResizeMode.CanResize; WindowState = savedState; }
    }
    [STAThread] static void Main() { Application app = new Application(); app.Run(new HollowRoadWindow()); }
}
