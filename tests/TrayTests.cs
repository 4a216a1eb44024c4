/*
 * Runs the real TrayApp against an in-process RewardsServer on a free loopback port. Desk gives
 * each test a new temp directory whose config.ini points at that server, with a freshly paired
 * token unless one is passed in. It reaches the tray's private popup, icon, config, stop flag and
 * Quit through reflection. Tests check customers in through the owner form, tap popup buttons and
 * call Pump until the tray has reacted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RewardsStandIn;
using Xunit;

namespace DorroDor.Tests
{
    // A cashier computer paired with an in-process rewards stand-in, running the real TrayApp.
    class Desk : IDisposable
    {
        public readonly RewardsServer Server;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "desk-" + Guid.NewGuid().ToString("N"));
        public TrayApp Tray;

        // Long-polls of the trays of earlier tests still hold pool threads until they time out.
        static Desk() { ThreadPool.SetMinThreads(64, 64); }

        /// <summary>
        /// Without a token the desk pairs with its own server by the code, so the tray starts
        /// paired; a made-up token is refused with 401.
        /// </summary>
        public Desk(string token = null, string code = "123456", string counter = "Front")
        {
            Server = Stand(code, counter);
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "config.ini"), "server=" + Server.Url + "\ntoken=" + (token ?? Pair(Server.Url, code)) +
                "\nstore=Corner Cafe\ncounter=" + counter + "\nhotkey=F9\n");
            Tray = new TrayApp(Path.Combine(Dir, "config.ini"));
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port, which is freed and given to the server. With need 5
        /// in visits mode, five visits make a reward ready, and the 60-minute cool-down lets only a
        /// customer's first save in a test count.
        /// </summary>
        public static RewardsServer Stand(string code, string counter)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var s = new RewardsServer(new Dictionary<string, string> {
                { "port", port.ToString() }, { "code", code }, { "store", "Corner Cafe" }, { "counter", counter },
                { "reward", "Free coffee" }, { "mode", "visits" }, { "need", "5" }, { "cooldownMinutes", "60" }, { "askTotal", "true" } });
            s.Start();
            return s;
        }

        /// <summary>
        /// A wrong code comes back as an ApiError with code 403.
        /// </summary>
        public static string Pair(string url, string code)
        {
            return DictionaryReader.Str(Api.Call(url, "/api/pair",
                new Dictionary<string, object> { { "code", code }, { "kind", "pc" }, { "label", "test" } }, null, 5000), "token");
        }

        /// <summary>
        /// Both read private TrayApp fields by name, so renaming popup or tray there breaks these
        /// tests only at run time.
        /// </summary>
        public Popup Popup { get { return (Popup)Field(Tray, "popup"); } }
        public NotifyIcon Icon { get { return (NotifyIcon)Field(Tray, "tray"); } }

        public static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        // A customer checks in on the owner page.
        public static void CheckIn(RewardsServer server, string phone, string name)
        {
            // The server opens a check-in for this form at once and wakes the long polls it is
            // holding.
            using (var w = new WebClient())
                w.UploadValues(server.Url + "/owner/checkin", new NameValueCollection { { "phone", phone }, { "name", name } });
        }

        /// <summary>
        /// The tray's timers and UI-thread callbacks run only while messages are pumped. The
        /// condition is tested before the deadline, so one that is already true returns at once.
        /// </summary>
        public static void Pump(Func<bool> done, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        static IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));
        }

        /// <summary>
        /// Disposed controls are skipped, so a redrawn layout cannot match; when nothing matches,
        /// null is returned and Tap then fails inside reflection.
        /// </summary>
        public Control Find(string text, bool button = false)
        {
            return All(Popup).FirstOrDefault(c => c.Text == text && !c.IsDisposed && (!button || c is TapButton));
        }

        public bool Shows(string text) { return Popup.Visible && Find(text) != null; }

        // A tap on the popup's own button, as the cashier's finger gives it.
        public void Tap(params string[] texts)
        {
            // Texts are pressed in order, so 1, 2, ., 5, 0 types 12.50; OnMouseDown is protected,
            // hence the reflection, and it gets a left press at (5, 5).
            foreach (var t in texts)
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(Find(t, true), new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
        }

        public void Dispose()
        {
            // Quit runs only while the stop flag is false, so a tray that has already ended is not
            // ended twice; the tray is ended before its directory is deleted.
            if (!(bool)Field(Tray, "stop")) Tray.GetType().GetMethod("Quit", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Tray, null);
            Server.Stop();
            Directory.Delete(Dir, true);
        }
    }

    public class TrayTests
    {
        [Fact]
        public void PairingWithTheCounterCodeGivesATokenTheServerAccepts()
        {
            var s = Desk.Stand("654321", "Front");
            string url = s.Url;
            try
            {
                string token = Desk.Pair(url, "654321");
                // The stamp is the run id and change count, never x, so this wait answers at once.
                Assert.NotEqual("", DictionaryReader.Str(Api.Call(url, "/api/pc/wait?have=x", null, token, 5000), "stamp"));
                var e = Assert.Throws<ApiError>(() => Desk.Pair(url, "111111"));
                Assert.Equal(403, e.Code);
                Assert.Equal("Wrong counter code. Get it from the owner page.", e.Message);
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void CheckinPopsUpAndTheTypedTotalIsSavedAsAVisit()
        {
            using (var d = new Desk())
            {
                Desk.CheckIn(d.Server, "5550001111", "Ana");
                Desk.Pump(() => d.Shows("Ana"));
                // The server adds 12.50 to Spent and counts one visit, since a new customer has no
                // cool-down.
                d.Tap("1", "2", ".", "5", "0", "SAVE VISIT");
                var c = d.Server.Customers["5550001111"];
                Desk.Pump(() => c.Visits == 1 && !d.Popup.Visible);
                Assert.Equal(12.5, c.Spent);
                Assert.False(d.Server.Checkins[0].Open);
            }
        }

        [Fact]
        public void RewardGivenTakesTheNeedOffTheProgress()
        {
            using (var d = new Desk())
            {
                var c = d.Server.Find("5550002222");
                // Five visits meet need 5, so the check-in shows the reward ready.
                c.Visits = 5; c.Progress = 5;
                Desk.CheckIn(d.Server, "5550002222", "Bo");
                Desk.Pump(() => d.Shows("★ REWARD READY: Free coffee"));
                d.Tap("REWARD GIVEN");
                Desk.Pump(() => d.Shows("✔ Free coffee given (tap to change)"));
                d.Tap("3", "SAVE VISIT");
                Desk.Pump(() => c.Visits == 6);
                // Reward given takes need off first, 5 - 5 = 0, then the visit adds 1 in visits
                // mode.
                Assert.Equal(1, c.Progress);
            }
        }

        [Fact]
        public void LookupFindsTheCustomerOnlyWithTenDigits()
        {
            using (var d = new Desk())
            {
                d.Popup.ShowLookup();
                d.Tap("5", "5", "5", "0", "0", "0", "3", "3", "3");
                Assert.False(d.Find("FIND").Enabled);
                d.Tap("3");
                Assert.True(d.Find("FIND").Enabled);
                d.Tap("FIND");
                Desk.Pump(() => d.Shows("(555) 000-3333   - first visit"));
                // Lookup opens a check-in even for an unknown phone, hence the first-visit line
                // and exactly one open check-in.
                Assert.True(d.Server.Checkins.Single().Open);
            }
        }

        [Fact]
        public void ClosingTheCheckinCancelsItWithoutAVisit()
        {
            using (var d = new Desk())
            {
                Desk.CheckIn(d.Server, "5550004444", "Cy");
                Desk.Pump(() => d.Shows("Cy"));
                // The × press sends a cancel, which closes the check-in without counting a visit.
                d.Tap("×");
                Desk.Pump(() => !d.Server.Checkins[0].Open);
                Assert.False(d.Popup.Visible);
                Assert.Equal(0, d.Server.Customers["5550004444"].Visits);
            }
        }

        [Fact]
        public void ASaveWhileOfflineIsQueuedAndSentWhenTheServerIsBack()
        {
            using (var d = new Desk())
            {
                Desk.CheckIn(d.Server, "5550005555", "Di");
                Desk.Pump(() => d.Shows("Di"));
                d.Server.Stop();
                d.Tap("7", "SAVE VISIT");
                Desk.Pump(() => d.Shows("SAVED - will send when the internet is back"));
                // With the server down the save is queued; the line begins with check-in id 1 and
                // total 7.00.
                Assert.Equal("1|7.00|0", File.ReadAllText(Path.Combine(d.Dir, "offline_queue.txt")).Trim());
                // The server comes back having forgotten this computer: the refused sale stays queued.
                d.Server.Devices.Remove(d.Tray.Token);
                // The same server object listens again on the same port and keeps its customers.
                // Check-in 1 is still open because refused saves fail the token check before
                // anything is closed.
                d.Server.Start();
                Desk.Pump(() => d.Icon.Text == "DorroDor - NOT PAIRED", 20);
                int asked = d.Server.Asked;
                // Asked growing after NOT PAIRED shows the tray still sends requests while
                // unpaired; only then does the live config get a new token.
                Desk.Pump(() => d.Server.Asked > asked, 30);
                ((Config)Desk.Field(d.Tray, "cfg")).Set("token", Desk.Pair(d.Server.Url, "123456"));
                var c = d.Server.Customers["5550005555"];
                Desk.Pump(() => c.Visits == 1, 30);
                Assert.Equal(7, c.Spent);
                Desk.Pump(() => !File.Exists(Path.Combine(d.Dir, "offline_queue.txt")));
            }
        }

        [Fact]
        public void AnUnknownTokenShowsNotPairedAndStopsTheWaits()
        {
            using (var d = new Desk("bogus"))
            {
                Desk.Pump(() => d.Icon.Text == "DorroDor - NOT PAIRED");
                int asked = d.Server.Asked;
                // This Pump only waits 5 s while pumping messages; an unchanged Asked shows that
                // no /api/pc/ request followed the 401.
                var until = DateTime.Now.AddSeconds(5);
                Desk.Pump(() => DateTime.Now > until, 10);
                Assert.Equal(asked, d.Server.Asked);
            }
        }

        [Fact]
        public void PairAgainMovesTheLiveConfigToTheNewServer()
        {
            using (var d = new Desk())
            {
                var other = Desk.Stand("222222", "Back");
                string url = other.Url;
                try
                {
                    // The asserts after the menu click expect pairing to be done when it returns,
                    // so the setup form is filled from this timer while it is open: URL in the
                    // first box, code in the second, then its one button.
                    var fill = new System.Windows.Forms.Timer { Interval = 300 };
                    fill.Tick += delegate
                    {
                        var f = Application.OpenForms.OfType<SetupForm>().FirstOrDefault();
                        if (f == null) return;
                        fill.Stop();
                        var boxes = f.Controls.OfType<TextBox>().ToList();
                        boxes[0].Text = url;
                        boxes[1].Text = "222222";
                        f.Controls.OfType<Button>().Single().PerformClick();
                    };
                    fill.Start();
                    d.Icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Pair again...").PerformClick();
                    Assert.Equal(url, d.Tray.Server);
                    Assert.True(other.Devices.ContainsKey(d.Tray.Token));
                    Assert.Equal("Back", d.Tray.CounterName);
                    Assert.Contains("store=Corner Cafe", File.ReadAllText(Path.Combine(d.Dir, "config.ini")));
                    // Stopping the old server proves the check-in arrives through the new one.
                    d.Server.Stop();
                    Desk.CheckIn(other, "5550006666", "Ed");
                    Desk.Pump(() => d.Shows("Ed"), 40);
                }
                finally { other.Stop(); }
            }
        }

        [Fact]
        public void TheQuitEventEndsTheTrayApp()
        {
            using (var d = new Desk())
            {
                bool ended = false;
                d.Tray.ThreadExit += delegate { ended = true; };
                // OpenExisting throws unless a tray has created the named event.
                var quit = EventWaitHandle.OpenExisting("DorroDorQuit");
                // Trays of earlier tests wait on the same name and each takes one signal.
                Desk.Pump(() => { quit.Set(); return ended; });
                // Reset keeps a leftover signal from ending the tray of a later test.
                quit.Reset();
            }
        }

        [Fact]
        public void ARedrawDisposesEveryControlOfTheLastLayout()
        {
            using (var d = new Desk())
            {
                // This check-in goes straight to the popup, so its id need not exist on the
                // server.
                var ck = new Dictionary<string, object> { { "checkinId", 9 }, { "phone", "5550007777" }, { "name", "Flo" }, { "askTotal", true } };
                d.Popup.ServerSays(ck);
                var first = d.Popup.Controls.Cast<Control>().ToList();
                d.Popup.ServerSays(ck);
                // Only top-level controls are checked; disposing a control also disposes its
                // children.
                Assert.All(first, c => Assert.True(c.IsDisposed));
            }
        }
    }
}
