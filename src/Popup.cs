/*
 * A tray popup drives a two-step rewards flow. Phone entry on a keypad calls the lookup API, and
 * its answer is shown as a check-in screen where the cashier can enter an order total and record
 * the reward before saving. Render always rebuilds every control from the state fields (mode, ck,
 * phone, total, rewardChoice, error, busy), and Typed refreshes only the text and enabled states
 * in between. Network calls run on the thread pool and hand their results back through app.Ui. The
 * busy flag blocks overlapping lookups and saves and ignores server pushes until the call
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace DorroDor
{
  // The whole popup: a small borderless window pinned above the tray.
  //  - Mode 1 (Lookup): "Customer's phone number?" + number keypad + FIND button
  //  - Mode 2 (Checkin): the customer answer from the server (name / reward
  //    ready / progress) + optional order total + keypad + SAVE.
  class Popup : Form
  {
    readonly TrayApp app;

    enum Mode { None, Lookup, Checkin }
    /// <summary>
    /// The current screen; None means nothing is shown, and Saved sets it so the confirmation can
    /// close itself later.
    /// </summary>
    Mode mode = Mode.None;
    Dictionary<string, object> ck;   // last check-in (or lookup) answer
    string total = "";               // typed so far
    string phone = "";
    string rewardChoice = null;      // null | "given" | "kept"
    string error = "";
    /// <summary>
    /// True while a lookup or save call is in flight; it changes the button captions, disables FIND
    /// and SAVE, and makes ServerSays, Find and Save return early.
    /// </summary>
    bool busy = false;

    Button saveBtn, findBtn;
    Label phoneBox, totalBox;
    readonly Timer topTimer;

    public Popup(TrayApp app)
    {
      this.app = app;
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      TopMost = true;
      StartPosition = FormStartPosition.Manual;
      BackColor = Color.White;
      KeyPreview = true;
      Font = new Font("Segoe UI", 11.0f);
      Width = App.Scale(380);
      // Every two seconds, while the popup is visible, TopMost is turned off and on again; Render
      // starts this timer and HidePopup stops it.
      topTimer = new Timer { Interval = 2000 };
      topTimer.Tick += delegate
      {
        // reassert TopMost so nothing else can cover the popup
        if (Visible) { TopMost = false; TopMost = true; }
      };
      KeyPress += OnKeyPress;
      Paint += delegate(object s, PaintEventArgs e)
      {
        using (Pen pen = new Pen(App.Brand, App.Scale(3)))
          e.Graphics.DrawRectangle(pen, App.Scale(1), App.Scale(1), Width - App.Scale(3), Height - App.Scale(3));
      };
    }

    // showing this popup must NEVER take keyboard focus away from the POS counter
    protected override bool ShowWithoutActivation { get { return true; } }

    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams cp = base.CreateParams;
        // WS_EX_TOOLWINDOW keeps the window out of the Alt+Tab list, and WS_EX_TOPMOST makes it
        // topmost from creation.
        cp.ExStyle |= 0x00000008 /*WS_EX_TOPMOST*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/;
        return cp;
      }
    }

    /// <summary>
    /// Returns 0 when there is no answer; ServerSays compares this id with the incoming one to tell
    /// a new check-in from an update of the same one.
    /// </summary>
    long CheckinId { get { return ck == null ? 0 : (long)DictionaryReader.Num(ck, "checkinId"); } }

    // ---- public hooks (called on the UI thread by the server thread / tray menu) ----

    public void ServerSays(Dictionary<string, object> c)
    {
      // A push that arrives during a lookup or save is dropped rather than replacing the screen
      // mid-call.
      if (busy) return;
      // A null answer closes only a check-in screen; a lookup screen stays open.
      if (c == null) { if (mode == Mode.Checkin) HidePopup(); return; }
      // For example, pushing checkinId 42 again while 42 is on screen only refreshes the figures,
      // keeping the typed total and the reward choice; any other id, or any other mode, resets
      // them.
      bool fresh = mode != Mode.Checkin || (long)DictionaryReader.Num(c, "checkinId") != CheckinId;
      ck = c;
      if (fresh)
      {
        total = "";
        rewardChoice = null;
        error = "";
        mode = Mode.Checkin;
        // Exclamation signals a reward is ready, Asterisk a normal check-in; a failure to play the
        // sound is ignored.
        try { (DictionaryReader.Bool(c, "ready") ? SystemSounds.Exclamation : SystemSounds.Asterisk).Play(); } catch { }
      }
      Render();
    }

    public void ShowLookup()
    {
      if (mode == Mode.Checkin && Visible) { Activate(); return; }   // a sale is on screen - don't replace it
      mode = Mode.Lookup;
      phone = "";
      error = "";
      Render();
      Activate();
    }

    /// <summary>
    /// The form is hidden, not disposed, so the same instance is reused for the next lookup or
    /// check-in.
    /// </summary>
    void HidePopup()
    {
      mode = Mode.None;
      ck = null;
      busy = false;
      topTimer.Stop();
      Hide();
    }

    void CloseByCashier()
    {
      // X / Esc = "close": drop this sale - cancel the check-in on the server
      if (mode == Mode.Checkin && ck != null)
      {
        // The id is read before HidePopup clears ck, because CheckinId would return 0 afterwards.
        long id = CheckinId;
        // The cancel runs in the background and its errors are ignored; the popup hides at once
        // without waiting for it.
        ThreadPool.QueueUserWorkItem(delegate
          {
            try { Api.Call(app.Server, "/api/pc/cancel", new Dictionary<string, object> { { "checkinId", id } }, app.Token, 10000); }
            catch { }
          });
      }
      HidePopup();
    }

    // ---- tiny layout helpers ----

    Label L(string text, float size, FontStyle st, Color fore, int x, int y, int w, int h, ContentAlignment al = ContentAlignment.MiddleLeft)
    {
      Label l = new Label
      {
        Text = text, Font = new Font("Segoe UI", size, st), ForeColor = fore,
        AutoSize = false, Bounds = new Rectangle(x, y, w, h), TextAlign = al,
        BackColor = Color.Transparent, UseMnemonic = false   // "&" in names shows as a literal character
      };
      Controls.Add(l);
      return l;
    }

    // buttons act on MouseDown, so a single tap is enough
    Button B(string text, Color back, Color fore, int x, int y, int w, int h, Action onClick, float size = 13f, Control parent = null)
    {
      TapButton b = new TapButton
      {
        Text = text, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat,
        Font = new Font("Segoe UI", size, FontStyle.Bold), Bounds = new Rectangle(x, y, w, h),
        TabStop = false, UseMnemonic = false
      };
      // Only buttons with the Soft background (the keypad keys) get a 1px border.
      b.FlatAppearance.BorderSize = (back == App.Soft) ? 1 : 0;
      b.FlatAppearance.BorderColor = Color.FromArgb(214, 220, 228);
      // The handler fires only for the left button and only while the button is enabled.
      b.MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left && b.Enabled) onClick(); };
      (parent ?? this).Controls.Add(b);
      return b;
    }

    // 3x4 keypad; returns the y just below it
    int Keypad(int y, string[] keys, Action<string> press)
    {
      int pad = App.Scale(12), gap = App.Scale(6);
      int cellW = (Width - pad * 2 - gap * 3) / 4;
      int cellH = App.Scale(44);
      for (int i = 0; i < keys.Length; i++)
      {
        string k = keys[i];
        int x = pad + (i % 4) * (cellW + gap), ky = y + (i / 4) * (cellH + gap);
        // BK is drawn as a backspace glyph, but press still receives "BK"; k is declared inside
        // the loop, so each delegate keeps its own key.
        B(k == "BK" ? "⌫" : k, App.Soft, App.Ink, x, ky, cellW, cellH,
          delegate { press(k); }, 15, null);
      }
      int rows = (keys.Length + 3) / 4;
      return y + rows * (cellH + gap);
    }

    void Render()
    {
      SuspendLayout();
      // Going from the end keeps the indices valid while disposed children leave the collection;
      // the Clear that follows empties it for certain.
      for (int i = Controls.Count - 1; i >= 0; i--) Controls[i].Dispose();
      Controls.Clear();
      // These are reset so Typed never touches a disposed control from a screen that this Render
      // does not rebuild.
      saveBtn = null; findBtn = null; phoneBox = null; totalBox = null;

      int W = Width, pad = App.Scale(12), cw = W - pad * 2;

      // header bar
      Panel header = new Panel { BackColor = App.Brand, Bounds = new Rectangle(0, 0, W, App.Scale(42)) };
      Controls.Add(header);
      Label title = new Label
      {
        Text = "★ REWARDS - " + app.CounterName, ForeColor = Color.White,
        Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
        Bounds = new Rectangle(pad, 0, W - App.Scale(70), App.Scale(42)),
        TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false
      };
      header.Controls.Add(title);
      B("×", App.Brand, Color.White, W - App.Scale(48), 0, App.Scale(48), App.Scale(42), CloseByCashier, 16, header);

      int y = App.Scale(52);

      if (mode == Mode.Lookup)
      {
        L("Type the customer's phone number", 10.5f, FontStyle.Regular, App.Muted, pad, y, cw, App.Scale(24), ContentAlignment.MiddleLeft);
        y += App.Scale(26);
        phoneBox = L("", 20f, FontStyle.Bold, App.Ink, pad, y, cw, App.Scale(44), ContentAlignment.MiddleCenter);
        y += App.Scale(50);
        string[] keys = { "7", "8", "9", "BK", "4", "5", "6", "CLR", "1", "2", "3", "0" };
        y = Keypad(y, keys, delegate(string k)
        {
          // CLR empties the number, BK drops the last digit, and digits stop at ten.
          if (k == "CLR") phone = ""; else if (k == "BK") { if (phone.Length > 0) phone = phone.Substring(0, phone.Length - 1); }
          else { if (phone.Length < 10) phone = phone + k; }
          Typed();
        });
        // Its enabled state is set by the Typed(false) call near the end of Render.
        findBtn = B(busy ? "LOOKING UP..." : "FIND", App.Brand, Color.White, pad, y + App.Scale(4), cw, App.Scale(52), Find, 13, null);
        y += App.Scale(62);
      }
      else if (mode == Mode.Checkin && ck != null)
      {
        string name = DictionaryReader.Str(ck, "name");
        bool isNew = DictionaryReader.Bool(ck, "isNew"), ready = DictionaryReader.Bool(ck, "ready"), askTotal = DictionaryReader.Bool(ck, "askTotal");
        string reward = DictionaryReader.Str(ck, "reward"), rewardMode = DictionaryReader.Str(ck, "mode");
        // need is at least 1, so the have / need bar value cannot divide by zero when the server
        // sends 0.
        double have = DictionaryReader.Num(ck, "have"), need = Math.Max(1, DictionaryReader.Num(ck, "need")), left = DictionaryReader.Num(ck, "left");

        // who
        L(name != "" ? name : (isNew ? "NEW CUSTOMER" : "CUSTOMER"), 17, FontStyle.Bold, App.Ink, pad, y, cw, App.Scale(32), ContentAlignment.MiddleLeft);
        y += App.Scale(32);
        L(App.Phone(DictionaryReader.Str(ck, "phone")) + (isNew ? "   - first visit" : ""), 11, FontStyle.Regular, App.Muted, pad, y, cw, App.Scale(24), ContentAlignment.MiddleLeft);
        y += App.Scale(30);

        // visits + spent
        int bw = (cw - App.Scale(8)) / 2;
        Panel p1 = new Panel { BackColor = App.Soft, Bounds = new Rectangle(pad, y, bw, App.Scale(58)) };
        Panel p2 = new Panel { BackColor = App.Soft, Bounds = new Rectangle(pad + bw + App.Scale(8), y, bw, App.Scale(58)) };
        Controls.Add(p1); Controls.Add(p2);
        p1.Controls.Add(new Label { Text = DictionaryReader.Num(ck, "visits").ToString("0", App.Inv) + "\nvisits", Font = new Font("Segoe UI", 12, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = App.Ink });
        p2.Controls.Add(new Label { Text = App.Money(DictionaryReader.Num(ck, "spent")) + "\nspent", Font = new Font("Segoe UI", 12, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = App.Ink });
        y += App.Scale(66);

        // progress
        Bar bar = new Bar { Value = have / need, Bounds = new Rectangle(pad, y, cw, App.Scale(14)) };
        Controls.Add(bar);
        y += App.Scale(18);
        // In visits mode with have 3, need 10 and left 7, the label reads "3 of 10 visits  -  7
        // more visits to " plus the reward; any other mode formats the same figures as money.
        string progress = (rewardMode == "visits" ? have.ToString("0", App.Inv) + " of " + need.ToString("0", App.Inv) + " visits" : App.Money(have) + " of " + App.Money(need));
        // Because of operator precedence, " to " and the reward name are added only to the
        // not-ready text; a ready reward shows just "Reward reached".
        string toGo = ready ? "Reward reached" : (rewardMode == "visits" ? left.ToString("0", App.Inv) + " more visit" + (left == 1 ? "" : "s") : App.Money(left) + " more") + " to " + reward;
        L(progress + "  -  " + toGo, 10f, FontStyle.Regular, App.Muted, pad, y, cw, App.Scale(22), ContentAlignment.MiddleLeft);
        y += App.Scale(28);

        // cool-down warning
        string cd = DictionaryReader.Str(ck, "cooldownUntil");
        if (cd != "")
        {
          DateTime dt;
          string until;
          // The time is parsed with the invariant culture and shown on a 12-hour clock; if parsing
          // fails, the server's text is shown as it came.
          if (DateTime.TryParse(cd, App.Inv, System.Globalization.DateTimeStyles.None, out dt)) until = dt.ToString("h:mm tt"); else until = cd;
          L("Already got a visit a short time ago - this one will NOT count (next one after " + until + ").", 10f, FontStyle.Bold, App.Warn, pad, y, cw, App.Scale(42), ContentAlignment.MiddleLeft);
          y += App.Scale(46);
        }

        // reward block when ready
        if (ready)
        {
          // The panel is tall enough for the two choice buttons until a choice is made, then it
          // shrinks to a one-line summary.
          Panel rw = new Panel { BackColor = App.OkSoft, Bounds = new Rectangle(pad, y, cw, rewardChoice == null ? App.Scale(132) : App.Scale(44)) };
          Controls.Add(rw);
          if (rewardChoice == null)
          {
            rw.Controls.Add(new Label { Text = "★ REWARD READY: " + reward, Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = App.Ok, Bounds = new Rectangle(App.Scale(8), App.Scale(6), cw - App.Scale(16), App.Scale(30)), TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false });
            rw.Controls.Add(new Label { Text = "Give it in your POS, then tap:", ForeColor = App.Ink, Bounds = new Rectangle(App.Scale(8), App.Scale(36), cw - App.Scale(16), App.Scale(24)), TextAlign = ContentAlignment.MiddleCenter });
            int bwr = (cw - App.Scale(24)) / 2;
            B("REWARD GIVEN", App.Ok, Color.White, App.Scale(8), App.Scale(66), bwr, App.Scale(56), delegate { rewardChoice = "given"; Render(); }, 11.5f, rw);
            B("KEEP FOR\nNEXT TIME", Color.FromArgb(233, 237, 243), App.Ink, App.Scale(16) + bwr, App.Scale(66), bwr, App.Scale(56), delegate { rewardChoice = "kept"; Render(); }, 10.5f, rw);
          }
          else
          {
            rw.Controls.Add(new Label
            {
              Text = (rewardChoice == "given" ? "✔ " + reward + " given (tap to change)" : "Reward kept for next visit (tap to change)"),
              ForeColor = (rewardChoice == "given" ? App.Ok : App.Warn), Font = new Font("Segoe UI", 11, FontStyle.Bold),
              Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, UseMnemonic = false
            });
            // Tapping the summary clears the choice, which brings the two buttons back.
            rw.Controls[0].Click += delegate { rewardChoice = null; Render(); };
          }
          y += rw.Height + App.Scale(8);
        }

        // order total
        if (askTotal)
        {
          L("Order total from your POS", 10f, FontStyle.Regular, App.Muted, pad, y, cw, App.Scale(22), ContentAlignment.MiddleLeft);
          y += App.Scale(22);
          totalBox = new Label
          {
            Font = new Font("Segoe UI", 20f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle,
            Bounds = new Rectangle(pad, y, cw, App.Scale(48)), TextAlign = ContentAlignment.MiddleRight,
            BackColor = Color.White
          };
          Controls.Add(totalBox);
          y += App.Scale(54);
          string[] keys = { "7", "8", "9", "BK", "4", "5", "6", ".", "1", "2", "3", "0" };
          y = Keypad(y, keys, delegate(string k) { Type(k); });
        }

        // When a cool-down applies the button still saves, but its caption warns that no visit
        // will count; its enabled state comes from Typed.
        saveBtn = B(busy ? "SAVING..." : (cd != "" ? "OK (NO VISIT)" : "SAVE VISIT"), App.Brand, Color.White, pad, y + App.Scale(4), cw, App.Scale(56), Save, 14, null);
        y += App.Scale(66);
      }

      if (error != "")
      {
        L(error, 10f, FontStyle.Bold, Color.FromArgb(179, 38, 30), pad, y, cw, App.Scale(40), ContentAlignment.MiddleLeft);
        y += App.Scale(42);
      }

      // Passing false fills the boxes and button states without clearing the error, which would
      // otherwise trigger another Render.
      Typed(false);

      Height = y + App.Scale(6);
      Rectangle wa = Screen.PrimaryScreen.WorkingArea;
      // The height is capped at the screen's working area minus a margin.
      if (Height > wa.Height - App.Scale(16)) Height = wa.Height - App.Scale(16);
      Location = new Point(wa.Right - Width - App.Scale(14), wa.Bottom - Height - App.Scale(14));   // bottom-right, above the taskbar
      ResumeLayout();

      if (!Visible) Show();
      TopMost = false; TopMost = true;   // take the top spot from other topmost windows
      topTimer.Start();
      Invalidate();
    }

    // ---- the total keypad: decimal entry, one optional "." ----
    void Type(string k)
    {
      // The total accepts one ".", at most two decimals, and at most six whole digits. For example
      // "12.3" then "4" gives "12.34", and a further digit is ignored. A "." on an empty total
      // gives "0.", and a digit after a lone "0" replaces it.
      if (k == "BK") { if (total.Length > 0) total = total.Substring(0, total.Length - 1); }
      else if (k == ".") { if (!total.Contains(".")) total = (total == "" ? "0" : total) + "."; }
      else
      {
        int dot = total.IndexOf('.');
        if (dot >= 0 && total.Length - dot > 2) return;   // max 2 decimals
        if (dot < 0 && total.Length >= 6) return;
        total = (total == "0" ? "" : total) + k;
      }
      Typed();
    }

    void Typed(bool clearError = true)
    {
      // When an error is showing, the first keystroke clears it and rebuilds; that Render's
      // Typed(false) then shows the new value, so nothing is lost.
      if (clearError && error != "") { error = ""; Render(); return; }
      if (phoneBox != null) phoneBox.Text = (phone == "" ? " " : App.Phone(phone));
      // FIND needs exactly ten digits.
      if (findBtn != null) findBtn.Enabled = (phone.Length == 10 && !busy);
      if (totalBox != null)
      {
        totalBox.Text = "$ " + (total == "" ? "0.00" : total);
        totalBox.ForeColor = (total == "" ? Color.FromArgb(170, 178, 189) : App.Ink);
      }
      if (saveBtn != null && ck != null)
      {
        double t;
        bool need = DictionaryReader.Bool(ck, "askTotal");
        // SAVE needs a total above zero only when the server asked for one; "0." parses to 0 and
        // keeps it disabled.
        saveBtn.Enabled = (!busy && (!need || (double.TryParse(total, System.Globalization.NumberStyles.Float, App.Inv, out t) && t > 0)));
      }
    }

    // keyboard typing goes to the order total or the phone number
    void OnKeyPress(object s, KeyPressEventArgs e)
    {
      char c = e.KeyChar;
      // KeyPreview lets the form see keys first; in check-in mode keys go to the total only when
      // one is asked for, and comma is read as the decimal point.
      if (mode == Mode.Checkin && DictionaryReader.Bool(ck, "askTotal"))
      {
        if (char.IsDigit(c)) Type(c.ToString());
        else if (c == '.' || c == ',') Type(".");
        else if (c == (char)8) Type("BK");
        else return;
        // Only keys that were used are marked handled; all others pass on to the focused control.
        e.Handled = true;
      }
      else if (mode == Mode.Lookup)
      {
        if (char.IsDigit(c) && phone.Length < 10) phone = phone + c;
        else if (c == (char)8 && phone.Length > 0) phone = phone.Substring(0, phone.Length - 1);
        else return;
        e.Handled = true;
        Typed();
      }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      // Esc always closes, which cancels the check-in on the server when one is shown.
      if (keyData == Keys.Escape) { CloseByCashier(); return true; }
      if (keyData == Keys.Return)
      {
        if (mode == Mode.Lookup && phone.Length == 10) Find();
        else if (mode == Mode.Checkin && saveBtn != null && saveBtn.Enabled) Save();
        // Enter is swallowed even when it does nothing, so no button can receive it.
        return true;
      }
      return base.ProcessCmdKey(ref msg, keyData);
    }

    // ---- lookup ----
    void Find()
    {
      if (busy || phone.Length != 10) return;
      busy = true;
      Render();
      // The number is copied before the background call so later typing cannot change what is
      // sent.
      string p = phone;
      ThreadPool.QueueUserWorkItem(delegate
        {
          try
          {
            Dictionary<string, object> r = Api.Call(app.Server, "/api/pc/lookup",
              new Dictionary<string, object> { { "phone", p } }, app.Token, 15000);
            // busy is cleared and mode set to None before ServerSays; otherwise ServerSays would
            // ignore the answer, or treat it as an update of the screen already shown.
            app.Ui(delegate { busy = false; mode = Mode.None; ServerSays(r); });
          }
          catch (Exception e)
          {
            app.Ui(delegate
              {
                busy = false;
                // Server errors show their own message, while any other failure shows a connection
                // message; a 401 also calls app.Unpaired.
                error = e is ApiError ? e.Message : "No connection to the rewards server.";
                if (e is ApiError && ((ApiError)e).Code == 401) app.Unpaired();
                Render();
              });
          }
        });
    }

    // ---- save (queued locally if the server can't be reached) ----
    void Save()
    {
      if (busy || ck == null) return;
      double tv = 0;
      // When a total is asked for and does not parse, Save returns without a message; otherwise tv
      // stays 0.
      if (DictionaryReader.Bool(ck, "askTotal") && !double.TryParse(total, System.Globalization.NumberStyles.Float, App.Inv, out tv)) return;
      bool gave = (rewardChoice == "given");
      // The id and reward flag are copied so the background call does not depend on fields a later
      // Render or push may change.
      long id = CheckinId;
      busy = true;
      Render();
      ThreadPool.QueueUserWorkItem(delegate
        {
          try
          {
            Api.Call(app.Server, "/api/pc/save", new Dictionary<string, object> { { "checkinId", id }, { "total", tv }, { "rewardGiven", gave } }, app.Token, 12000);
            app.Ui(delegate { busy = false; Saved("SAVED ✔"); });
          }
          catch (ApiError e)
          {
            // A rejection from the server is shown as an error and nothing is queued, so the
            // cashier can retry.
            app.Ui(delegate { busy = false; error = e.Message; if (e.Code == 401) app.Unpaired(); Render(); });
          }
          catch
          {
            // can't reach the server: queue it locally so it is sent later
            app.Queue(id, tv, gave);
            app.Ui(delegate { busy = false; Saved("SAVED - will send when the internet is back"); });
          }
        });
    }

    /// <summary>
    /// Shows the confirmation in place of the form's contents.
    /// </summary>
    void Saved(string text)
    {
      mode = Mode.None;
      SuspendLayout();
      for (int i = Controls.Count - 1; i >= 0; i--) Controls[i].Dispose();
      Controls.Clear();
      L(text, 15f, FontStyle.Bold, App.Ok, App.Scale(12), App.Scale(12), Width - App.Scale(24), App.Scale(70), ContentAlignment.MiddleCenter);
      Height = App.Scale(94);
      Rectangle wa = Screen.PrimaryScreen.WorkingArea;
      Location = new Point(wa.Right - Width - App.Scale(14), wa.Bottom - Height - App.Scale(14));
      ResumeLayout();
      Timer t = new Timer { Interval = 1400 };
      // After 1.4 s the timer disposes itself and hides the popup only if mode is still None, so a
      // lookup or check-in opened meanwhile stays on screen.
      t.Tick += delegate { t.Stop(); t.Dispose(); if (mode == Mode.None) HidePopup(); };
      t.Start();
    }
  }
}
