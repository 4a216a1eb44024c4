/*
 * Runs a Windows tray app for a cashier computer. Main reads config.ini beside the executable:
 * when it holds a non-empty token, the tray app runs under a single-instance mutex; otherwise
 * SetupForm asks the user to pair with a server. SetupForm sends a six-digit counter code to
 * /api/pair through Api.Call. It then either rewrites the existing config (repair mode) or passes
 * the returned token, store and counter to Setup.Install, which copies the executable into the
 * per-user install folder, writes config.ini and adds Run, uninstall and Start-menu entries.
 * Setup.StopRunning sets a named quit event and waits for the named mutex to disappear, so
 * installing or uninstalling doesn't collide with a running copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DorroDor
{
    static class App
    {
        public const string Version = "1.0";
        public const string DefaultServer = "https://loyalty.example";

        /// <summary>
        /// Windows Forms dialogs and the COM shell object used by Setup.Install expect a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Marks the process DPI-aware so Windows doesn't bitmap-stretch the windows; if the
            // native call fails, the error is ignored.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The |= adds TLS 1.2 to the protocols already enabled instead of replacing them, so
            // the HTTPS calls in Api.Call can negotiate it.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Dpi becomes the screen's horizontal DPI divided by 96 (144 DPI gives 1.5), which
            // App.Scale applies to every layout coordinate, so it must be set before any form is
            // built.
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) Dpi = g.DpiX / 96f;

            // The uninstall switch overrides everything else and ends the process once
            // Setup.Uninstall returns; it is the command the uninstall registry entry runs.
            foreach (var a in args)
                if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) { Setup.Uninstall(); return; }

            var dir = Path.GetDirectoryName(Application.ExecutablePath);
            var cfg = Path.Combine(dir, "config.ini");
            // installed is true when the running executable sits in InstallDir; both paths are
            // normalised and trailing backslashes dropped, so C:\X and C:\X\ compare equal,
            // case-insensitively.
            var installed = Path.GetFullPath(dir).TrimEnd('\\')
                .Equals(Path.GetFullPath(InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

            // A config file with a non-empty token means pairing already happened; a missing file
            // or an empty token falls through to setup.
            if (File.Exists(cfg) && Config.Load(cfg).Get("token") != "")
            {
                // Normal cashier mode: one instance only.
                bool created;
                // The mutex is created already owned, and created is false when another process
                // holds the name, which is the name Setup.StopRunning polls for; the using block
                // keeps it owned for the whole Application.Run.
                using (var mutex = new Mutex(true, "DorroDorCashierApp", out created))
                {
                    if (!created) return; // already running
                    Application.Run(new TrayApp(cfg));
                }
            }
            else
            {
                // The config path is passed only when running from InstallDir, which puts
                // SetupForm in repair mode so it rewrites that file; a copy run from anywhere else
                // gets null and performs a full install.
                Application.Run(new SetupForm(installed ? cfg : null));
            }
        }

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        /// <summary>
        /// Per-user install location under local application data; Main compares the running path
        /// against it and Setup copies the executable here.
        /// </summary>
        public static readonly string InstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroDor");
        public static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;
        public static float Dpi = 1f;

        /// <summary>
        /// Converts a 96-DPI design value to pixels. At Dpi 1.5, 440 becomes 660, and 27 becomes
        /// 40.5, which Math.Round's default round-to-even turns into 40.
        /// </summary>
        public static int Scale(double v) { return (int)Math.Round(v * Dpi); }

        public static readonly Color Brand = Color.FromArgb(31, 111, 235);
        public static readonly Color Ok = Color.FromArgb(26, 143, 76);
        public static readonly Color OkSoft = Color.FromArgb(227, 246, 234);
        public static readonly Color Warn = Color.FromArgb(178, 106, 0);
        public static readonly Color Soft = Color.FromArgb(243, 246, 250);
        public static readonly Color Ink = Color.FromArgb(27, 36, 48);
        public static readonly Color Muted = Color.FromArgb(95, 107, 122);

        /// <summary>
        /// The invariant culture keeps the decimal separator a dot whatever the machine's locale:
        /// 3.5 gives $3.50 and -1.2 gives $-1.20.
        /// </summary>
        public static string Money(double v) { return "$" + v.ToString("0.00", Inv); }

        public static string Phone(string p)
        {
            // Only a string of exactly ten characters is reformatted, so 5551234567 becomes (555)
            // 123-4567; any other length comes back unchanged, and null becomes an empty string.
            if (p == null || p.Length != 10) return p ?? "";
            return "(" + p.Substring(0, 3) + ") " + p.Substring(3, 3) + "-" + p.Substring(6);
        }
    }

    // ---------- config.ini ----------
    class Config
    {
        public string Path;
        /// <summary>
        /// Keys are case-sensitive and map to trimmed values.
        /// </summary>
        readonly Dictionary<string, string> v = new Dictionary<string, string>();

        /// <summary>
        /// A missing file yields an empty config still bound to that path, so Get returns defaults
        /// and Save creates the file.
        /// </summary>
        public static Config Load(string path)
        {
            var c = new Config { Path = path };
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path))
                {
                    // Only the first '=' splits the line, so "a=b=c" stores key a with value
                    // "b=c"; lines without '=' or starting with it are skipped, and a repeated key
                    // keeps the last value.
                    int i = line.IndexOf('=');
                    if (i > 0) c.v[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            return c;
        }
        /// <summary>
        /// Absent keys return d, empty by default, so callers test for "" rather than null.
        /// </summary>
        public string Get(string k, string d = "") { string s; return v.TryGetValue(k, out s) ? s : d; }
        /// <summary>
        /// Null is stored as an empty string, which keeps the empty-means-unset rule that Get
        /// callers rely on.
        /// </summary>
        public void Set(string k, string val) { v[k] = val ?? ""; }
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var kv in v) sb.AppendLine(kv.Key + "=" + kv.Value);
            // Rewrites the whole file from the keys in memory, so lines that Load skipped aren't
            // written back.
            File.WriteAllText(Path, sb.ToString());
        }
    }

    // ---------- API ----------
    class ApiError : Exception
    {
        /// <summary>
        /// HTTP status of the failed response; Message carries the server's error text or a generic
        /// status line.
        /// </summary>
        public int Code;
        public ApiError(int code, string msg) : base(msg) { Code = code; }
    }

    static class Api
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Sends a GET when body is null and a JSON POST otherwise, returning the response parsed
        /// into a dictionary. timeoutMs bounds both the connection and each read or write. An HTTP
        /// error response becomes an ApiError, and a failure with no response rethrows the original
        /// WebException.
        /// </summary>
        public static Dictionary<string, object> Call(string server, string path, object body,
                                                      string token, int timeoutMs)
        {
            // Trailing slashes on server are dropped so that path, which starts with '/', joins
            // without a double slash.
            var req = (HttpWebRequest)WebRequest.Create(server.TrimEnd('/') + path);
            req.Method = body == null ? "GET" : "POST";
            req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
            // A null token sends an empty header, as the pairing call does.
            req.Headers["X-Device-Token"] = token ?? "";
            req.UserAgent = "DorroDorWindows/" + App.Version;
            if (body != null)
            {
                var data = Encoding.UTF8.GetBytes(Json.Serialize(body));
                req.ContentType = "application/json";
                // ContentLength is the UTF-8 byte count rather than the string length, so
                // non-ASCII text in the body is sized correctly.
                req.ContentLength = data.Length;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return Json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                if (resp == null) throw; // timeout / unreachable
                // Default message when the error body isn't JSON or has no error field, for
                // example "Server error 404".
                string msg = "Server error " + (int)resp.StatusCode;
                try
                {
                    using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        var o = Json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                        // A server-supplied error field replaces the default; any failure while
                        // reading the body is swallowed below so the status code is still
                        // reported.
                        if (o != null && o.ContainsKey("error")) msg = Convert.ToString(o["error"]);
                    }
                }
                catch { }
                throw new ApiError((int)resp.StatusCode, msg);
            }
        }
    }

    /// <summary>
    /// Lenient accessors for parsed JSON: a null dictionary, missing key or null value gives "", 0,
    /// false or null instead of throwing.
    /// </summary>
    static class DictionaryReader
    {
        public static string Str(Dictionary<string, object> d, string k)
        {
            object o;
            return (d != null && d.TryGetValue(k, out o) && o != null) ? Convert.ToString(o, App.Inv) : "";
        }
        public static double Num(Dictionary<string, object> d, string k)
        {
            object o;
            return (d != null && d.TryGetValue(k, out o) && o != null) ? Convert.ToDouble(o, App.Inv) : 0;
        }
        public static bool Bool(Dictionary<string, object> d, string k)
        {
            object o;
            // Only a real boolean true counts; the string "true" or the number 1 gives false.
            return d != null && d.TryGetValue(k, out o) && o is bool && (bool)o;
        }
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        {
            object o;
            // Gives null when the value isn't a nested JSON object.
            return (d != null && d.TryGetValue(k, out o)) ? o as Dictionary<string, object> : null;
        }
    }

    // ---------- pair / setup window ----------
    class SetupForm : Form
    {
        /// <summary>
        /// Set only after repair mode saves the new token, so a caller that showed the form modally
        /// can see whether pairing succeeded.
        /// </summary>
        public bool Paired;
        /// <summary>
        /// Path of the installed config in repair mode and null for a fresh install; it switches
        /// the title, button text, startup checkbox visibility and what DoPair does.
        /// </summary>
        readonly string repairCfg;
        readonly TextBox server, code;
        readonly CheckBox startup;
        readonly Button go;
        readonly Label msg;

        public SetupForm(string repairCfg)
        {
            this.repairCfg = repairCfg;
            Text = repairCfg == null ? "Install DorroDor" : "DorroDor - pair this computer";
            Font = new Font("Segoe UI", 11);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(App.Scale(440), App.Scale(330));
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = new Label { Text = "★ DorroDor", Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = App.Brand, Bounds = new Rectangle(App.Scale(20), App.Scale(14), App.Scale(400), App.Scale(36)) };
            var sub = new Label { Text = "Loyalty pop-up for this cashier computer. Get the counter code from the owner page.",
                ForeColor = App.Muted, Bounds = new Rectangle(App.Scale(20), App.Scale(52), App.Scale(400), App.Scale(44)) };
            var l1 = new Label { Text = "Server address", Bounds = new Rectangle(App.Scale(20), App.Scale(100), App.Scale(400), App.Scale(24)) };

            // In repair mode the previously saved server pre-fills the box; otherwise the default
            // server is used.
            var cfg0 = repairCfg != null ? Config.Load(repairCfg) : null;
            server = new TextBox { Text = cfg0 != null && cfg0.Get("server") != "" ? cfg0.Get("server") : App.DefaultServer,
                                   Bounds = new Rectangle(App.Scale(20), App.Scale(124), App.Scale(400), App.Scale(30)) };
            var l2 = new Label { Text = "Counter code (6 digits)", Bounds = new Rectangle(App.Scale(20), App.Scale(160), App.Scale(400), App.Scale(24)) };
            // MaxLength caps input at six characters but still allows non-digits, which DoPair
            // filters out.
            code = new TextBox { Font = new Font("Segoe UI", 16, FontStyle.Bold), MaxLength = 6,
                                 Bounds = new Rectangle(App.Scale(20), App.Scale(184), App.Scale(160), App.Scale(36)) };
            startup = new CheckBox { Text = "Start with Windows", Checked = true, Visible = repairCfg == null,
                                     Bounds = new Rectangle(App.Scale(200), App.Scale(190), App.Scale(220), App.Scale(28)) };
            go = new Button { Text = repairCfg == null ? "INSTALL" : "PAIR",
                              Font = new Font("Segoe UI", 12, FontStyle.Bold), BackColor = App.Brand,
                              ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                              Bounds = new Rectangle(App.Scale(20), App.Scale(232), App.Scale(400), App.Scale(46)) };
            go.FlatAppearance.BorderSize = 0;
            msg = new Label { ForeColor = Color.FromArgb(179, 38, 30),
                              Bounds = new Rectangle(App.Scale(20), App.Scale(284), App.Scale(400), App.Scale(40)) };

            Controls.AddRange(new Control[] { title, sub, l1, server, l2, code, startup, go, msg });
            // Pressing Enter in either text box clicks the button.
            AcceptButton = go;
            go.Click += (s, e) => DoPair();
            Shown += (s, e) => code.Focus();
        }

        void DoPair()
        {
            string srv = server.Text.Trim().TrimEnd('/');
            if (!srv.StartsWith("http://") && !srv.StartsWith("https://")) srv = "https://" + srv;
            // Keeps only digits, so a space or dash among the six characters is dropped and the
            // remainder must still be exactly six digits.
            string c = new string(Array.FindAll(code.Text.ToCharArray(), char.IsDigit));
            if (c.Length != 6) { msg.Text = "Type the 6-digit counter code."; return; }
            go.Enabled = false; msg.ForeColor = App.Muted; msg.Text = "Pairing...";
            // Repaints now, because the blocking call below runs on the UI thread and nothing is
            // painted until it returns.
            Refresh();
            try
            {
                // Pairs without a token, sending kind pc and the machine name as label, with a
                // 15-second timeout; token, store or counter fields missing from the reply become
                // empty strings.
                var r = Api.Call(srv, "/api/pair",
                    new Dictionary<string, object> { { "code", c }, { "kind", "pc" }, { "label", Environment.MachineName } },
                    null, 15000);
                if (repairCfg != null)
                {
                    // repair mode: update the installed config
                    var cfg = Config.Load(repairCfg);
                    cfg.Set("server", srv);
                    cfg.Set("token", DictionaryReader.Str(r, "token"));
                    cfg.Set("store", DictionaryReader.Str(r, "store"));
                    cfg.Set("counter", DictionaryReader.Str(r, "counter"));
                    cfg.Save();
                    Paired = true;
                    // When the form runs non-modally under Main's Application.Run, a new process
                    // is started so it reads the fresh token; Close then ends this message loop.
                    if (!Modal) Process.Start(Application.ExecutablePath);
                    Close();
                }
                else
                {
                    // Install stops any running copy, copies this executable and writes the config
                    // before the installed copy is launched below.
                    Setup.Install(srv, DictionaryReader.Str(r, "token"), DictionaryReader.Str(r, "store"), DictionaryReader.Str(r, "counter"), startup.Checked);
                    MessageBox.Show(this, "Installed for " + DictionaryReader.Str(r, "store") + " - " + DictionaryReader.Str(r, "counter") +
                        ".\n\nLook for the gold star by the clock. F9 = look up a phone.",
                        "DorroDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Process.Start(Path.Combine(App.InstallDir, "DorroDor.exe"));
                    Close();
                }
            }
            catch (ApiError ex)
            {
                // Server error text is shown as is, and the button is re-enabled for another try.
                msg.ForeColor = Color.FromArgb(179, 38, 30); msg.Text = ex.Message; go.Enabled = true;
            }
            catch (Exception ex)
            {
                // Any other failure, including a timeout, an unreachable host or an error inside
                // Setup.Install, is reported as a connection problem.
                msg.ForeColor = Color.FromArgb(179, 38, 30); msg.Text = "Cannot reach the server: " + ex.Message; go.Enabled = true;
            }
        }
    }

    // ---------- install / uninstall ----------
    static class Setup
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DorroDor";

        static string Exe { get { return Path.Combine(App.InstallDir, "DorroDor.exe"); } }
        static string Shortcut
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                    "DorroDor.lnk");
            }
        }

        /// <summary>
        /// Sets the named quit event if one exists, then checks up to 30 times, 200 ms apart (about
        /// 6 seconds), until the single-instance mutex can no longer be opened; after that it
        /// returns regardless.
        /// </summary>
        public static void StopRunning()
        {
            try
            {
                EventWaitHandle quit;
                if (EventWaitHandle.TryOpenExisting("DorroDorQuit", out quit)) { quit.Set(); quit.Dispose(); }
            }
            catch { }
            for (int i = 0; i < 30; i++)
            {
                // OpenExisting throws once no process holds the mutex, which ends the wait early.
                try { using (Mutex.OpenExisting("DorroDorCashierApp")) { } }
                catch { break; }
                Thread.Sleep(200);
            }
        }

        public static void Install(string server, string token, string store, string counter, bool startup)
        {
            StopRunning();
            Directory.CreateDirectory(App.InstallDir);
            // The copy is skipped when already running from the install location, since a file
            // can't be copied over itself.
            if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase))
            {
                // Retries while the old executable is still locked by a copy that is exiting: up
                // to 17 attempts 300 ms apart, after which the IOException propagates to DoPair.
                for (int tries = 0; ; tries++)
                {
                    try { File.Copy(Application.ExecutablePath, Exe, true); break; }
                    catch (IOException) { if (tries > 15) throw; Thread.Sleep(300); }
                }
            }
            // Loading the existing file first keeps other saved keys, such as a changed hotkey,
            // across reinstalls.
            var cfg = Config.Load(Path.Combine(App.InstallDir, "config.ini"));
            cfg.Set("server", server);
            cfg.Set("token", token);
            cfg.Set("store", store);
            cfg.Set("counter", counter);
            // F9 becomes the hotkey only when none is set.
            if (cfg.Get("hotkey") == "") cfg.Set("hotkey", "F9");
            cfg.Save();

            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The path is quoted so a space in the profile path doesn't split the command;
                // unchecking startup removes any earlier entry, without an error if there is none.
                if (startup) run.SetValue("DorroDor", "\"" + Exe + "\"");
                else run.DeleteValue("DorroDor", false);
            }
            // Adds the app to the per-user installed-programs list. UninstallString reruns the
            // executable with /uninstall, which Main routes to Uninstall, and NoModify and
            // NoRepair hide those options.
            using (var u = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                u.SetValue("DisplayName", "DorroDor");
                u.SetValue("DisplayVersion", App.Version);
                u.SetValue("Publisher", "Torsaro");
                u.SetValue("DisplayIcon", Exe);
                u.SetValue("InstallLocation", App.InstallDir);
                u.SetValue("UninstallString", "\"" + Exe + "\" /uninstall");
                u.SetValue("NoModify", 1, RegistryValueKind.DWord);
                u.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            // Start-menu shortcut via WScript.Shell COM
            try
            {
                // The shell object is created by ProgID and driven through reflection calls; any
                // failure is ignored and leaves the install without a shortcut.
                var t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { Shortcut });
                sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Exe });
                sc.GetType().InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { App.InstallDir });
                sc.GetType().InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "DorroDor cashier pop-up" });
                sc.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { }
        }

        public static void Uninstall()
        {
            if (MessageBox.Show("Remove DorroDor from this computer?", "DorroDor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            StopRunning();
            // Each removal step ignores its own failure so the remaining steps still run.
            try { using (var run = Registry.CurrentUser.CreateSubKey(RunKey)) run.DeleteValue("DorroDor", false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            try { if (File.Exists(Shortcut)) File.Delete(Shortcut); } catch { }
            MessageBox.Show("DorroDor was removed.", "DorroDor");
            // delete our files after exit
            try
            {
                // The running executable can't delete its own folder, so a hidden cmd first waits
                // while ping sends four echoes, giving this process time to exit, and then removes
                // InstallDir recursively.
                var psi = new ProcessStartInfo("cmd.exe",
                    "/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"" + App.InstallDir + "\"");
                psi.CreateNoWindow = true; psi.UseShellExecute = false;
                // Using the temp folder as working directory stops cmd from holding InstallDir
                // open while deleting it.
                psi.WorkingDirectory = Path.GetTempPath();
                Process.Start(psi);
            }
            catch { }
        }
    }

    // ---------- global hotkey ----------
    class HotkeyWindow : NativeWindow, IDisposable
    {
        readonly Action onKey;
        /// <summary>
        /// False when key is None or when Windows refused the registration, for example because
        /// another program already owns that key.
        /// </summary>
        public bool IsRegistered;

        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);

        public HotkeyWindow(Keys key, Action onKey)
        {
            this.onKey = onKey;
            // An invisible native window gives RegisterHotKey a handle to post to; it is never
            // shown.
            CreateHandle(new CreateParams { Caption = "" });
            // Registers the bare key with no modifier keys, and MOD_NOREPEAT makes holding the key
            // fire only once; id 1 is the same id Dispose unregisters.
            IsRegistered = key != Keys.None && RegisterHotKey(Handle, 1, 0x4000 /*MOD_NOREPEAT*/, (uint)key);
        }
        protected override void WndProc(ref Message m)
        {
            // 0x0312 is WM_HOTKEY; the callback runs on the thread that created this window.
            if (m.Msg == 0x0312) onKey();
            base.WndProc(ref m);
        }
        public void Dispose()
        {
            // Unregisters before destroying the handle because the registration belongs to that
            // handle; failures are ignored.
            try { UnregisterHotKey(Handle, 1); DestroyHandle(); } catch { }
        }
    }
}
