using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;

namespace DorroDor
{
    // The tray star and the threads behind it: one watches the server for
    // customers checking in (long-poll), another carries over sales saved
    // while the connection was down.
    internal class TrayApp : ApplicationContext
    {
        readonly Config cfg;
        readonly NotifyIcon tray;
        readonly Popup popup;
        HotkeyWindow hotkey;
        readonly Control ui = new Control();              // marshals back onto the screen thread
        string stamp = "";
        volatile bool stop;
        public string CounterName = "";
        bool online = true;
        volatile bool unpaired;
        readonly string queueFile;
        readonly object qLock = new object();
        EventWaitHandle quitEv;

        public TrayApp(string cfgPath)
        {
            cfg = Config.Load(cfgPath);
            CounterName = cfg.Get("counter", "");
            queueFile = Path.Combine(Path.GetDirectoryName(cfgPath), "offline_queue.txt");

            ui.CreateControl();
            // Reading Handle forces the window handle to exist now, so BeginInvoke from the
            // watcher threads has a target before any of them start.
            IntPtr forcedHandleCreate = ui.Handle;
            popup = new Popup(this);

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Look up a phone (" + cfg.Get("hotkey", "F9") + ")", null, delegate { popup.ShowLookup(); });
            menu.Items.Add("Owner page", null, delegate
            {
                try { System.Diagnostics.Process.Start(cfg.Get("server", "") + "/owner"); } catch { }
            });
            menu.Items.Add("Pair again...", null, delegate { PairAgain(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("About", null, delegate
            {
                MessageBox.Show("DorroDor " + App.Version + "\n" + cfg.Get("store", "") + " - " + cfg.Get("counter", "") +
                    "\nServer: " + cfg.Get("server", "") +
                    "\nStatus: " + (unpaired ? "NOT PAIRED" : online ? "connected" : "no connection"),
                    "DorroDor");
            });
            menu.Items.Add("Exit", null, delegate
            {
                if (MessageBox.Show("Close DorroDor? Customers' check-ins will not pop up until it starts again.",
                        "DorroDor", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                Quit();
            });

            Icon icon;
            try { icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { icon = SystemIcons.Application; }

            tray = new NotifyIcon
            {
                Icon = icon,
                Visible = true,
                ContextMenuStrip = menu,
                Text = "DorroDor"
            };
            tray.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) popup.ShowLookup();
            };

            Keys key;
            if (!Enum.TryParse(cfg.Get("hotkey", "F9"), true, out key)) key = Keys.F9;
            this.hotkey = new HotkeyWindow(key, delegate { popup.ShowLookup(); });

            // another process can ask us to quit through this named event
            quitEv = new EventWaitHandle(false, EventResetMode.AutoReset, "DorroDorQuit");
            // The wait has no timeout; being a background thread, it does not hold the process
            // open after exit.
            new Thread(delegate()
            {
                quitEv.WaitOne();
                // Quit touches the tray and forms, so it runs on the screen thread; if the app is
                // already stopping, a late signal is ignored.
                if (!stop) Ui(Quit);
            }) { IsBackground = true }.Start();

            new Thread(WatchLoop) { IsBackground = true }.Start();
            new Thread(QueueLoop) { IsBackground = true }.Start();
            SetStatus(true);
        }

        public string Server { get { return cfg.Get("server", ""); } }
        public string Token { get { return cfg.Get("token", ""); } }

        public void Ui(Action a)
        {
            // BeginInvoke throws once the control's handle is gone during shutdown; such calls are
            // dropped.
            try { if (!ui.IsDisposed) ui.BeginInvoke(a); }
            catch { }
        }

        void SetStatus(bool on)
        {
            online = on;
            string s = "DorroDor - " + (unpaired ? "NOT PAIRED" : on ? CounterName : "no connection");
            // The tip text is cut to 63 characters, e.g. a 70-character counter line keeps its
            // first 63.
            tray.Text = s.Length > 63 ? s.Substring(0, 63) : s;   // NotifyIcon tip is limited
        }

        void Quit()
        {
            stop = true;
            tray.Visible = false;
            if (hotkey != null) hotkey.Dispose();
            popup.Close();
            ExitThread();
        }

        void PairAgain()
        {
            using (SetupForm f = new SetupForm(cfg.Path))
            {
                f.ShowDialog();
                if (!f.Paired) return;
            }
            // The setup form writes the file itself; only these four keys are copied into the live
            // config so other settings stay as they are.
            Config now = Config.Load(cfg.Path);
            foreach (string k in new string[] { "server", "token", "store", "counter" })
                cfg.Set(k, now.Get(k, ""));
            CounterName = cfg.Get("counter", "");
            unpaired = false;
            // The old stamp belongs to the previous pairing; clearing it makes the next wait fetch
            // the full current state.
            stamp = "";                                       // start watching afresh
            SetStatus(true);
        }

        // The server says this computer is no longer paired. Say so clearly
        // and stop polling - that arrives as an error, and without this nobody
        // would know the star had gone quiet on purpose.
        public void Unpaired()
        {
            // Repeated 401s would otherwise show the warning balloon again every three seconds.
            if (unpaired) return;
            unpaired = true;
            SetStatus(false);
            tray.ShowBalloonTip(8000, "DorroDor",
                "This computer is not paired any more. Right-click the star > Pair again.", ToolTipIcon.Warning);
        }

        void WatchLoop()
        {
            while (!stop)
            {
                if (unpaired)
                {
                    // Nothing useful to ask Wait() for: it would only get 401
                    // again. PairAgain() clears the flag once the new token lands.
                    Thread.Sleep(2000);
                    continue;
                }
                string token = Token;
                try
                {
                    Dictionary<string, object> resp = Api.Call(Server,
                        "/api/pc/wait?have=" + Uri.EscapeDataString(stamp), null, token, 40000);
                    // An answer for the token of an earlier pairing is dropped, so the stamp that
                    // PairAgain() cleared stays cleared.
                    if (token != Token) continue;
                    // The stamp from this answer is sent as "have" next time; an empty stamp asks
                    // for the current state from scratch.
                    stamp = DictionaryReader.Str(resp, "stamp");
                    Dictionary<string, object> ck = DictionaryReader.Obj(resp, "checkin");
                    Dictionary<string, object> rules = DictionaryReader.Obj(resp, "rules");
                    // The popup and tray text belong to the screen thread, so the answer is handed
                    // over through Ui rather than touched here.
                    Ui(delegate
                    {
                        if (!online) SetStatus(true);
                        // Rules carry the counter name, which can change on the server side; the
                        // tip is rebuilt to show it.
                        if (rules != null) { CounterName = DictionaryReader.Str(rules, "counter"); SetStatus(true); }
                        popup.ServerSays(ck);
                    });
                }
                catch (ApiError e)
                {
                    // A 401 means the token is no longer accepted; the loop then idles on the
                    // unpaired flag instead of polling again.
                    if (e.Code == 401) Ui(Unpaired);   // token revoked on the server
                    Thread.Sleep(3000);
                }
                catch (Exception)
                {
                    // Any other failure counts as lost connection; the check on online avoids
                    // redrawing the tip on every failed retry.
                    Ui(delegate { if (online) SetStatus(false); });
                    Thread.Sleep(5000);
                }
            }
        }

        public void Queue(long checkinId, double total, bool gave)
        {
            lock (qLock)
            {
                // Each sale is one line of id|total|flag, with the total written in the invariant
                // culture so a comma decimal separator cannot add a fourth field.
                File.AppendAllText(queueFile, checkinId + "|" + total.ToString("0.00", App.Inv) + "|"
                    + (gave ? 1 : 0) + Environment.NewLine);
            }
        }

        void QueueLoop()
        {
            while (!stop)
            {
                // The sleep comes first, so a queue left from the last run waits 15 seconds after
                // start before its first send.
                Thread.Sleep(15000);
                string[] all;
                lock (qLock)
                {
                    all = File.Exists(queueFile) ? File.ReadAllLines(queueFile) : new string[0];
                }
                if (all.Length == 0) continue;
                List<string> keep = new List<string>();
                bool sent = false;
                foreach (string line in all)
                {
                    string[] p = line.Split('|');
                    // Only lines with exactly three fields are sent; anything else is left out of
                    // keep and so vanishes from the file on this round's rewrite.
                    if (p.Length != 3) continue;                               // torn write: drop it
                    try
                    {
                        Api.Call(Server, "/api/pc/save", new Dictionary<string, object>
                        {
                            { "checkinId", long.Parse(p[0]) },
                            { "total", double.Parse(p[1], App.Inv) },
                            { "rewardGiven", p[2] == "1" }
                        }, Token, 15000);
                        sent = true;
                    }
                    // A refused token (401) or a server failure (5xx) is tried again next round; any
                    // other refusal is for good.
                    catch (ApiError e) { if (e.Code == 401 || e.Code >= 500) keep.Add(line); }
                    catch (Exception) { keep.Add(line); }   // still offline: next round
                }
                // The file may have grown while we were working outside the lock;
                // only touch the lines we actually looked at.
                lock (qLock)
                {
                    string[] now = File.Exists(queueFile) ? File.ReadAllLines(queueFile) : new string[0];
                    // Lines past all.Length were appended by Queue() while the sends ran unlocked;
                    // they are carried over untouched so a sale saved mid-round is not lost.
                    for (int i = all.Length; i < now.Length; i++) keep.Add(now[i]);
                    if (keep.Count == 0) File.Delete(queueFile);
                    else File.WriteAllLines(queueFile, keep.ToArray());
                }
                // A send that went through proves the connection is back, so the star turns
                // connected even before the next long-poll answers.
                if (sent) Ui(delegate { SetStatus(true); });
            }
        }
    }

    // A bar that is always drawn exactly at its value, without the animation
    // of WinForms' own ProgressBar.
    internal class Bar : Control
    {
        public double Value;
        public Bar() { DoubleBuffered = true; }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(230, 234, 240));
            // Value is clamped to 0..1, so a value of 1.4 fills the width and a negative one draws
            // nothing.
            int w = (int)(Width * Math.Max(0, Math.Min(1, Value)));
            using (SolidBrush b = new SolidBrush(App.Ok))
                e.Graphics.FillRectangle(b, 0, 0, w, Height);
        }
    }

    // A button that is pressed by every tap: a quick second tap is not
    // swallowed as a double-click.
    internal class TapButton : Button
    {
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0203) m.Msg = 0x0201;   // WM_LBUTTONDBLCLK -> WM_LBUTTONDOWN
            base.WndProc(ref m);
        }
    }
}
