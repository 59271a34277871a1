/*
 * Runs a tray-resident helper that lets a fixed list of web origins read the local scanner list
 * and trigger scans over HTTP on a loopback port. Main allows one running copy, starts the
 * listener, hands each request to a pool thread from a background accept loop, then builds the
 * tray menu and runs the message loop. Handle checks the Host header, then the Origin against the
 * allow list, answers preflights, and serves /status and /scan; ScanLock serialises scans between
 * HTTP requests and the tray's test scan. Startup switches autostart through the packaged startup
 * task or the per-user Run key, chosen by Packaged.Is. StatusForm shows scanner state and only
 * hides on close until Quit sets Program.Quitting.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WelsaBex {
  static class Program {
    public const string Version = "1.1.0";
    /// <summary>
    /// Used both for the listener prefixes and for the Host check in Handle, so the two always
    /// agree.
    /// </summary>
    public const int Port = 47831;
    // Origins that may ask this helper to do something.
    static readonly string[] AllowedOrigins = {
      "https://invoices.example", "https://www.invoices.example",
      "http://localhost:3000", "http://127.0.0.1:3000"
    };
    public const string SiteUrl = "https://invoices.example/invoice-reader/app/";

    /// <summary>
    /// Started in Main before the Serve thread exists and stopped by Quit, which makes the blocking
    /// GetContext in Serve throw and ends its loop.
    /// </summary>
    static HttpListener listener;
    static NotifyIcon tray;
    static StatusForm window;
    /// <summary>
    /// Set by Quit before Application.Exit so StatusForm.OnFormClosing lets the window really close
    /// instead of hiding it.
    /// </summary>
    public static bool Quitting;
    /// <summary>
    /// Held by the /scan branch of Handle and by TestScan, so a scan from the page and a test scan
    /// never overlap; waiters block rather than being refused.
    /// </summary>
    static readonly object ScanLock = new object(); // one scan at a time, ever

    [STAThread]
    static void Main(string[] args) {
      // One copy only. A second launch just exits.
      bool first;
      // The mutex is owned for all of Main through the using block; a second process gets first ==
      // false and returns before touching the port.
      using (new Mutex(true, @"WelsaBex.SingleInstance", out first)) {
        if (!first) return;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // The self-test runs before the listener is created, so it never opens the port; the
        // argument after "--selftest", if present, is the log path.
        int st = Array.IndexOf(args, "--selftest");
        if (st >= 0) { SelfTest(st + 1 < args.Length ? args[st + 1] : null); return; }

        try {
          listener = new HttpListener();
          // Both host names are registered so a page may use either; the Host check in Handle
          // accepts exactly these two.
          listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
          listener.Prefixes.Add("http://localhost:" + Port + "/");
          listener.Start();
        } catch (Exception e) {
          MessageBox.Show("WelsaBex could not start (port " + Port + " may be in use).\n\n" + e.Message, "WelsaBex");
          return;
        }
        // A background thread does not keep the process alive once the message loop ends.
        new Thread(Serve) { IsBackground = true }.Start();

        tray = new NotifyIcon();
        tray.Icon = MakeIcon();
        tray.Text = "WelsaBex is running";
        tray.Visible = true;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open window", null, delegate { ShowWindow(); });
        menu.Items.Add("Open invoice reader", null, delegate { try { Process.Start(SiteUrl); } catch {} });
        // The tick is read once here; the click handler re-reads it after Set so it shows what
        // actually took effect, not what was asked for.
        var autoItem = new ToolStripMenuItem("Start with Windows") { Checked = Startup.IsEnabled() };
        autoItem.Click += delegate {
          string msg = Startup.Set(!Startup.IsEnabled());
          autoItem.Checked = Startup.IsEnabled();
          if (msg != null) tray.ShowBalloonTip(5000, "Start with Windows", msg, ToolTipIcon.Info);
        };
        menu.Items.Add(autoItem);
        menu.Items.Add("Test scan (saves to Pictures)", null, delegate { TestScan(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, delegate { Quit(); });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { ShowWindow(); };

        // Normal launches show the window; the autostart launch stays quiet.
        if (Array.IndexOf(args, "--quiet") < 0) ShowWindow();
        // Runs the message loop with no main form, so the process lives on with only the tray icon
        // until Quit calls Application.Exit.
        Application.Run();
      }
    }

    // ---------------- server ----------------

    static void Serve() {
      while (listener.IsListening) {
        HttpListenerContext ctx;
        // When Quit stops the listener, GetContext throws and the loop ends.
        try { ctx = listener.GetContext(); } catch { break; }
        // Each request runs on a pool thread so a long scan does not block accepting others; if
        // Handle throws, the connection is aborted.
        ThreadPool.QueueUserWorkItem(delegate {
          try { Handle(ctx); } catch {
            try { ctx.Response.Abort(); } catch {}
          }
        });
      }
    }

    static void Handle(HttpListenerContext c) {
      var req = c.Request;
      var res = c.Response;
      string origin = req.Headers["Origin"];
      // A missing Host header becomes an empty string and fails the check below.
      string host = (req.Headers["Host"] ?? "").ToLowerInvariant();

      // Only the loopback host names count; this guards against DNS rebinding.
      bool hostOk = host == "127.0.0.1:" + Port || host == "localhost:" + Port;
      if (!hostOk) {
        Send(res, 403, "text/plain", "forbidden");
        return;
      }

      bool allowed = origin != null && Array.IndexOf(AllowedOrigins, origin) >= 0;
      if (allowed) {
        res.AddHeader("Access-Control-Allow-Origin", origin);
        res.AddHeader("Vary", "Origin");
        res.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        res.AddHeader("Access-Control-Allow-Headers", "content-type");
        res.AddHeader("Access-Control-Allow-Private-Network", "true");
        res.AddHeader("Access-Control-Max-Age", "600");
      }
      // Preflights get the CORS headers and an empty 204 when allowed, else an empty 403; no route
      // is run for OPTIONS.
      if (req.HttpMethod == "OPTIONS") {
        Send(res, allowed ? 204 : 403, "text/plain", "");
        return;
      }
      if (!allowed) {
        Send(res, 403, "text/plain", "This page is not allowed to use the scanner.");
        return;
      }

      // Trailing slashes are dropped so "/status/" and "/status" reach the same branch.
      string path = req.Url.AbsolutePath.TrimEnd('/');
      var json = new System.Web.Script.Serialization.JavaScriptSerializer();
      try {
        if (req.HttpMethod == "GET" && path == "/status") {
          var list = new System.Collections.Generic.List<object>();
          string listError = null;
          // A failure while listing does not fail the request: the reply is still 200, with
          // whatever was collected before the failure and an "error" field.
          try {
            foreach (var s in Scanner.List()) {
              list.Add(new System.Collections.Generic.Dictionary<string, object> {
                { "id", s.Id }, { "name", s.Name }, { "feeder", s.Feeder }
              });
            }
          } catch (Exception e) { listError = e.Message; }
          var body = new System.Collections.Generic.Dictionary<string, object> {
            { "app", "welsabex" }, { "version", Version }, { "scanners", list }
          };
          if (listError != null) body["error"] = listError;
          Send(res, 200, "application/json", json.Serialize(body));
          return;
        }
        if (req.HttpMethod == "POST" && path == "/scan") {
          var q = req.QueryString;
          // Missing or unparsable dpi falls back to 200, then is clamped to 75..600; e.g. "1200"
          // becomes 600, "50" becomes 75, "abc" becomes 200.
          int dpi; if (!int.TryParse(q["dpi"], out dpi)) dpi = 200;
          if (dpi < 75) dpi = 75;
          if (dpi > 600) dpi = 600;
          // mode is passed on as given; feeder is on only for the exact value "1".
          string mode = q["mode"] ?? "color";
          bool feeder = q["feeder"] == "1";
          byte[] jpg;
          bool lockTaken = false;
          try {
            // lockTaken lets the finally release the lock only if it was actually acquired.
            Monitor.Enter(ScanLock, ref lockTaken); // one scan at a time
            jpg = Scanner.ScanJpeg(q["device"], dpi, mode, feeder);
          } finally {
            if (lockTaken) Monitor.Exit(ScanLock);
          }
          // A null image from the scanner is answered as an empty 204.
          if (jpg == null) { Send(res, 204, "text/plain", ""); return; }
          // The image is written directly because Send only takes a string body.
          res.StatusCode = 200;
          res.ContentType = "image/jpeg";
          res.ContentLength64 = jpg.Length;
          res.OutputStream.Write(jpg, 0, jpg.Length);
          res.Close();
          return;
        }
        Send(res, 404, "application/json", json.Serialize(new System.Collections.Generic.Dictionary<string, object> { { "error", "not found" } }));
      } catch (ScanException se) {
        Send(res, se.Status, "application/json",
          json.Serialize(new System.Collections.Generic.Dictionary<string, object> { { "error", se.Message }, { "code", se.Code } }));
      } catch (Exception e) {
        Send(res, 500, "application/json",
          json.Serialize(new System.Collections.Generic.Dictionary<string, object> { { "error", "Scan failed: " + e.Message }, { "code", "failed" } }));
      }
    }

    static void Send(HttpListenerResponse res, int status, string type, string body) {
      var data = Encoding.UTF8.GetBytes(body ?? "");
      res.StatusCode = status;
      res.ContentType = type + (type.StartsWith("text") || type.EndsWith("json") ? "; charset=utf-8" : "");
      res.AddHeader("Cache-Control", "no-store");
      if (status != 204) { res.ContentLength64 = data.Length; res.OutputStream.Write(data, 0, data.Length); }
      res.Close();
    }

    /// <summary>
    /// Scans the default device (null id) at 200 dpi in colour from the flatbed on a pool thread,
    /// saves a timestamped JPEG in Pictures, and reports the path or the error in a tray balloon.
    /// </summary>
    public static void TestScan() {
      ThreadPool.QueueUserWorkItem(delegate {
        try {
          byte[] jpg;
          lock (ScanLock) { jpg = Scanner.ScanJpeg(null, 200, "color", false); }
          string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
          string file = System.IO.Path.Combine(dir, "pelveto-test-scan-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".jpg");
          System.IO.File.WriteAllBytes(file, jpg);
          tray.ShowBalloonTip(4000, "Test scan saved", file, ToolTipIcon.Info);
        } catch (Exception e) {
          tray.ShowBalloonTip(5000, "Test scan failed", e.Message, ToolTipIcon.Error);
        }
      });
    }

    // ---------------- window / tray ----------------

    public static void ShowWindow() {
      // A closed-and-disposed window is replaced; otherwise the same window is reused, restored
      // from minimised, brought forward and refreshed.
      if (window == null || window.IsDisposed) window = new StatusForm();
      window.Show();
      window.WindowState = FormWindowState.Normal;
      window.Activate();
      window.RefreshState();
    }

    public static void Quit() {
      // Order matters: Quitting must be set before Application.Exit closes the form, and stopping
      // the listener ends the Serve loop.
      Quitting = true;
      tray.Visible = false;
      try { listener.Stop(); } catch {}
      Application.Exit();
    }

    /// <summary>
    /// Draws a 32x32 violet rounded square with a centred white letter and turns it into an icon;
    /// each call makes a new icon from a new handle.
    /// </summary>
    public static Icon MakeIcon() {
      using (var bmp = new Bitmap(32, 32))
      using (var g = Graphics.FromImage(bmp)) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // rounded square, violet
        using (var path = new GraphicsPath()) {
          // Four 12-pixel corner arcs at offsets 0 and 19 reach pixel 31, the last column and row
          // of the 32-pixel bitmap.
          path.AddArc(0, 0, 12, 12, 180, 90);
          path.AddArc(19, 0, 12, 12, 270, 90);
          path.AddArc(19, 19, 12, 12, 0, 90);
          path.AddArc(0, 19, 12, 12, 90, 90);
          path.CloseFigure();
          using (var b = new SolidBrush(Color.FromArgb(124, 58, 237)))
            g.FillPath(b, path);
        }
        using (var f = new Font("Segoe UI", 15, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var w = new SolidBrush(Color.White))
          g.DrawString("P", f, w, new RectangleF(0, 4, 32, 26),
            new StringFormat { Alignment = StringAlignment.Center });
        return Icon.FromHandle(bmp.GetHicon());
      }
    }

    /// <summary>
    /// Logs version, packaging, a startup on/off round trip when packaged, and the scanner list; it
    /// scans only when PELVETO_SELFTEST_OUT is set and a scanner exists, and writes the log only
    /// when a path comes from the argument or PELVETO_SELFTEST_LOG.
    /// </summary>
    static void SelfTest(string logArg) {
      var log = new StringBuilder();
      log.AppendLine("version " + Version + "  packaged=" + Packaged.Is);
      if (Packaged.Is) {
        try {
          log.AppendLine("startup before: " + Startup.IsEnabled());
          string note = Startup.Set(true);
          log.AppendLine("startup on  -> enabled=" + Startup.IsEnabled() + " note=" + (note ?? "none"));
          // The round trip ends by switching startup off, whatever it was before.
          note = Startup.Set(false);
          log.AppendLine("startup off -> enabled=" + Startup.IsEnabled() + " note=" + (note ?? "none"));
        } catch (Exception e) { log.AppendLine("startup test ERROR: " + e.Message); }
      }
      try {
        var list = Scanner.List();
        log.AppendLine("scanners: " + list.Count);
        foreach (var s in list) log.AppendLine("  " + s.Name + "  feeder=" + s.Feeder + "  id=" + s.Id);
        string saveTo = Environment.GetEnvironmentVariable("PELVETO_SELFTEST_OUT");
        if (!string.IsNullOrEmpty(saveTo) && list.Count > 0) {
          var jpg = Scanner.ScanJpeg(null, 200, "color", false);
          System.IO.File.WriteAllBytes(saveTo, jpg);
          log.AppendLine("scanned " + jpg.Length + " bytes -> " + saveTo);
        }
      } catch (Exception e) { log.AppendLine("ERROR: " + e.Message); }
      string logTo = logArg ?? Environment.GetEnvironmentVariable("PELVETO_SELFTEST_LOG");
      if (!string.IsNullOrEmpty(logTo)) System.IO.File.WriteAllText(logTo, log.ToString());
    }
  }

  // True when running as a packaged (Microsoft Store) app.
  static class Packaged {
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int length, StringBuilder name);

    /// <summary>
    /// Computed on the first read of Is and reused after.
    /// </summary>
    static bool? cached;
    public static bool Is {
      get {
        if (cached == null) {
          int len = 0;
          // Called with zero length and no buffer; only the return code is used, and any result
          // other than 15700 counts as packaged.
          cached = GetCurrentPackageFullName(ref len, null) != 15700;
        }
        return cached.Value;
      }
    }
  }

  // The packaged app's startup task. Its calls are made on a worker thread and
  // only plain results come back.
  internal static class WinRtStartup {
    public const string TaskId = "WelsaBexStartup";

    static Windows.ApplicationModel.StartupTask GetTask() {
      // Blocks on the asynchronous lookup of the task named TaskId.
      return Windows.ApplicationModel.StartupTask.GetAsync(TaskId).AsTask().Result;
    }

    // Runs f on a worker and waits for its result.
    static T OnWorker<T>(Func<T> f) {
      // Blocks the caller until f finishes on a pool thread; an exception in f surfaces from
      // Result wrapped in an AggregateException.
      return System.Threading.Tasks.Task.Run(f).Result;
    }

    // 0 disabled, 1 disabled by the user, 2 enabled, 3 disabled by policy, 4 enabled by policy
    public static int State() {
      return OnWorker(() => (int)GetTask().State);
    }

    // Asks Windows to enable the task and returns the resulting state.
    public static int Enable() {
      // Returns the state reported after the request, which can still be a disabled value when
      // Windows or policy does not allow it.
      return OnWorker(() => (int)GetTask().RequestEnableAsync().AsTask().Result);
    }

    /// <summary>
    /// Wrapped to return a dummy 0 so it fits OnWorker's Func&lt;T&gt;.
    /// </summary>
    public static void Disable() { OnWorker(() => { GetTask().Disable(); return 0; }); }
  }

  static class Startup {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Any exception reads as disabled. Unpackaged, it is enabled when the per-user Run key has a
    /// value named "WelsaBex".
    /// </summary>
    public static bool IsEnabled() {
      try {
        if (Packaged.Is) {
          int s = WinRtStartup.State();
          return s == 2 /*Enabled*/ || s == 4 /*EnabledByPolicy*/;
        }
        using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
          return k != null && k.GetValue("WelsaBex") != null;
      } catch { return false; }
    }

    // Returns null, or words for the user.
    public static string Set(bool on) {
      try {
        if (Packaged.Is) {
          // Disabling reports nothing to the user.
          if (!on) { WinRtStartup.Disable(); return null; }
          int r = WinRtStartup.Enable();
          if (r == 2 || r == 4) return null;  // enabled, or enabled by policy
          // When enabling was not granted, the Startup settings page is opened; state 3 gets the
          // policy text, other states get the hint to switch it on in Settings.
          try { Process.Start("ms-settings:startupapps"); } catch { }
          return r == 3
            ? "Your organisation's policy prevents this app from starting with Windows."
            : "Windows has it switched off. Turn on WelsaBex in Settings > Apps > Startup.";
        }
        using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true)) {
          // The path is quoted so spaces survive, and "--quiet" makes Main skip showing the window
          // at autostart.
          if (on) k.SetValue("WelsaBex", '"' + Application.ExecutablePath + '"' + " --quiet");
          else k.DeleteValue("WelsaBex", false);
        }
        return null;
      } catch (Exception e) { return "Could not change this setting: " + e.Message; }
    }
  }

  /// <summary>
  /// Built and updated on the UI thread; RefreshState lists scanners on a pool thread and posts the
  /// result back with BeginInvoke.
  /// </summary>
  class StatusForm : Form {
    Label status, scanners, packageNote;
    CheckBox startup;
    /// <summary>
    /// True while code sets the checkbox, so CheckedChanged runs Startup.Set only for user clicks.
    /// </summary>
    bool updating;

    public StatusForm() {
      // Layout is written for 96 DPI and scaled by the system DPI.
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      Text = "WelsaBex"; Icon = Program.MakeIcon();
      FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(480, 360);
      this.Font = new Font("Segoe UI", 9.5f);
      this.BackColor = Color.White;

      var h = new Label { Text = "WelsaBex", Font = new Font("Segoe UI Semibold", 15), Left = 20, Top = 16, Width = 440, Height = 32 };
      var info = new Label { Text = "Lets the Scan button on invoices.example use your scanner. Keep this running while you scan; closing this window leaves it in the tray, next to the clock.", Left = 20, Top = 52, Width = 440, Height = 66, ForeColor = Color.FromArgb(75, 71, 102) };
      status = new Label { Text = "Checking…", Left = 20, Top = 126, Width = 440, Height = 24, Font = new Font("Segoe UI Semibold", 10) };
      scanners = new Label { Text = "", Left = 20, Top = 152, Width = 440, Height = 70, ForeColor = Color.FromArgb(75, 71, 102) };

      var open = new Button { Text = "Open invoice reader", Left = 20, Top = 230, Width = 170, Height = 34, FlatStyle = FlatStyle.System };
      open.Click += delegate { try { Process.Start(Program.SiteUrl); } catch {} };
      var test = new Button { Text = "Test scan", Left = 200, Top = 230, Width = 110, Height = 34, FlatStyle = FlatStyle.System };
      test.Click += delegate { Program.TestScan(); };
      var reload = new Button { Text = "Refresh", Left = 320, Top = 230, Width = 90, Height = 34, FlatStyle = FlatStyle.System };
      reload.Click += delegate { RefreshState(); };

      startup = new CheckBox { Text = "Start with Windows", Left = 20, Top = 278, Width = 220, Height = 24 };
      startup.CheckedChanged += delegate {
        if (updating) return;
        string note = Startup.Set(startup.Checked);
        // The box is reset to the real state, so if Windows or policy refuses, the tick goes back
        // off.
        updating = true; startup.Checked = Startup.IsEnabled(); updating = false;
        if (note != null) MessageBox.Show(this, note, "Start with Windows");
      };

      packageNote = new Label { Text = "Version " + Program.Version + (Packaged.Is ? "  ·  Microsoft Store" : ""), Left = 20, Top = 320, Width = 270, Height = 22, ForeColor = Color.Gray };
      var hide = new Button { Text = "Hide", Left = 300, Top = 312, Width = 80, Height = 30, FlatStyle = FlatStyle.System };
      hide.Click += delegate { this.Hide(); };
      var quit = new Button { Text = "Quit", Left = 390, Top = 312, Width = 70, Height = 30, FlatStyle = FlatStyle.System };
      quit.Click += delegate { Program.Quit(); };
      Controls.AddRange(new Control[] { h, info, status, scanners, open, test, reload, startup, packageNote, hide, quit });

      // Sets the initial tick without calling Startup.Set.
      updating = true; startup.Checked = Startup.IsEnabled(); updating = false;
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
      // A user close only hides the window; after Quit, or for other close reasons, it closes
      // normally.
      if (!Program.Quitting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; this.Hide(); return; }
      base.OnFormClosing(e);
    }

    public void RefreshState() {
      // The grey "Checking" text is shown at once on the UI thread, before the slow scanner query
      // starts.
      status.Text = "Checking scanners…"; status.ForeColor = Color.Gray;
      ThreadPool.QueueUserWorkItem(delegate {
        string line, detail; Color color;
        try {
          var list = Scanner.List();
          if (list.Count == 0) {
            line = "Running. No scanner found yet.";
            detail = "Switch the scanner on and make sure this PC can see it (try Windows Fax and Scan).";
            color = Color.FromArgb(180, 100, 0);
          } else {
            line = "Running and ready.";
            color = Color.FromArgb(15, 122, 79);
            var sb = new StringBuilder("Scanners: ");
            // Names after the first go on new lines padded to sit under the first name; e.g. two
            // scanners give "Scanners: A" and an indented "B (document feeder)".
            for (int i = 0; i < list.Count; i++) sb.Append(i == 0 ? "" : "\n          ").Append(list[i].Name).Append(list[i].Feeder ? "  (document feeder)" : "");
            detail = sb.ToString();
          }
        } catch (Exception e) { line = "Running, but Windows scanning did not answer."; detail = e.Message; color = Color.FromArgb(180, 100, 0); }
        // The form may be gone by the time the worker finishes; a failing BeginInvoke is then
        // ignored.
        try { this.BeginInvoke((Action)(() => { status.Text = line; status.ForeColor = color; scanners.Text = detail; })); } catch {}
      });
    }
  }

  /// <summary>
  /// Status becomes the HTTP status of the reply and Code the JSON "code" field in Handle.
  /// </summary>
  class ScanException : Exception {
    public int Status; public string Code;
    public ScanException(int status, string code, string msg) : base(msg) { Status = status; Code = code; }
  }
  /// <summary>
  /// Serialised by /status as id, name and feeder.
  /// </summary>
  class ScannerInfo { public string Id; public string Name; public bool Feeder; }
}
