/*
 * Each App gets a fresh home folder with a scanners folder under it, runs the built program there
 * through start.sh, and reaches it over HTTP on a fixed loopback port or through the shared test
 * desktop. The static constructor starts one X display, window manager and tray for the whole test
 * run, and every instance uses that display. All programs use the same port and desktop, which is
 * why the assembly turns off parallel tests. The order of calls is: set up scanners and Env, then
 * Start, then Serving before any request. Dispose then frees the port for the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelsaBex.Tests
{
    /// <summary>
    /// Starts the built program as the README does (stubs/start.sh), in a home folder of its own,
    /// and uses it as a person would: over HTTP, and through its window and tray icon on a desktop
    /// of the tests' own (Xvfb with openbox and trayer, whose tray sits at the top left).
    /// </summary>
    sealed class App : IDisposable
    {
        /// <summary>
        /// The Origin that Send adds by default; the server tests expect the program to accept it.
        /// </summary>
        public const string Allowed = "https://invoices.example";
        /// <summary>
        /// Held for the whole run: while the shell's input stays open it keeps Xvfb alive, and so
        /// the desktop.
        /// </summary>
        static Process xvfb;
        /// <summary>
        /// Set once by StartDesktop, for example ":0", and passed to the program and to every tool
        /// run.
        /// </summary>
        static string Display;
        static readonly string Root = FindRoot();
        // Where each tray menu item stands once the menu is opened at (12, 12).
        static readonly Dictionary<string, int> trayItems = new Dictionary<string, int> {
            { "Open window", 24 }, { "Open invoice reader", 46 }, { "Start with Windows", 68 },
            { "Test scan", 90 }, { "Quit", 119 } };

        /// <summary>
        /// A GUID in the name keeps each test's settings, registry files and scans apart from those
        /// of other tests.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "welsabex-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Copied into the program's environment after HOME and DISPLAY, so an entry here can also
        /// replace those two.
        /// </summary>
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        Process process;

        /// <summary>
        /// Runs once, before the first App is made, so all tests share one desktop.
        /// </summary>
        static App() { StartDesktop(); }

        /// <summary>
        /// The scanners folder exists even when a test adds no scanner.
        /// </summary>
        public App() { Directory.CreateDirectory(Scanners); }

        public string Scanners { get { return Path.Combine(Home, "scanners"); } }
        public static string Exe { get { return Path.Combine(Root, "src", "bin", "Debug", "net48", "WelsaBex.exe"); } }
        public bool Running { get { return process != null && !process.HasExited; } }

        /// <summary>A scanner folder of the WIA stand-in, with a 1 x 1.5 inch page on its glass (a PNG
        /// that names no resolution is read at 96 dpi).</summary>
        public string Scanner(string name, Color page, params Color[] feeder)
        {
            string dir = Path.Combine(Scanners, name);
            Image(Path.Combine(dir, "page.png"), page);
            for (int i = 0; i < feeder.Length; i++) Image(Path.Combine(dir, "feeder", "sheet" + i + ".png"), feeder[i]);
            return dir;
        }

        /// <summary>
        /// 96 x 144 pixels read at 96 dpi is 1 x 1.5 inches; at 200 dpi this gives the 200 x 300
        /// scans the tests expect.
        /// </summary>
        static void Image(string file, Color color)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var b = new Bitmap(96, 144))
            using (var g = Graphics.FromImage(b)) {
                g.Clear(color);
                b.Save(file, ImageFormat.Png);
            }
        }

        public App Start(params string[] args)
        {
            // The script path is quoted, but the arguments are joined with plain spaces, so an
            // argument that contains a space reaches the program as several.
            var psi = new ProcessStartInfo("sh", "\"" + Path.Combine(Root, "stubs", "start.sh") + "\" " + string.Join(" ", args)) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["DISPLAY"] = Display;
            foreach (var e in Env) psi.EnvironmentVariables[e.Key] = e.Value;
            // Returns this so a test can chain Start and Serving.
            process = Process.Start(psi);
            return this;
        }

        public App Serving()
        {
            // A refused connection is a WebException with no response, so it counts as not ready
            // yet; Until fails the test after 30 seconds.
            Until(() => { try { return Send("GET", "/status").Status == 200; } catch (WebException) { return false; } }, "the server answers");
            return this;
        }

        public void WaitForExit() { Assert.True(process.WaitForExit(60000), "the program ends"); }

        public class Answer
        {
            public int Status; public string Type; public WebHeaderCollection Headers; public byte[] Body;
            public string Text { get { return System.Text.Encoding.UTF8.GetString(Body); } }
            /// <summary>
            /// JavaScriptSerializer turns JSON arrays into ArrayList, which is why the tests cast
            /// scanner lists to that type.
            /// </summary>
            public Dictionary<string, object> Json { get { return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Text); } }
            public Bitmap Image { get { return new Bitmap(new MemoryStream(Body)); } }
        }

        public static Answer Send(string method, string pathAndQuery, string origin = Allowed, string host = null)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:47831" + pathAndQuery);
            req.Method = method;
            req.Timeout = 30000;
            // With a null origin the request carries no Origin header at all.
            if (origin != null) req.Headers["Origin"] = origin;
            if (host != null) req.Host = host;
            // Declares the empty body so the POST is sent with a length and without writing a
            // request stream.
            if (method == "POST") req.ContentLength = 0;
            HttpWebResponse res;
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
            using (res)
            using (var ms = new MemoryStream()) {
                res.GetResponseStream().CopyTo(ms);
                return new Answer { Status = (int)res.StatusCode, Type = res.ContentType, Headers = res.Headers, Body = ms.ToArray() };
            }
        }

        // ---------------- the desktop ----------------

        static string Run(string file, string args)
        {
            // DISPLAY points the desktop tools at the test display; only standard output is
            // returned, trimmed.
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["DISPLAY"] = Display;
            using (var p = Process.Start(psi)) {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>The visible windows whose whole name matches this pattern: Mono names each control's window with its text.</summary>
        public static string[] Windows(string name)
        {
            // The name is a regular expression anchored at both ends, so callers escape
            // parentheses and may use ".*"; xdotool prints one window id per line.
            return Run("xdotool", "search --onlyvisible --name \"^" + name + "$\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static bool Shows(string name) { return Windows(name).Length > 0; }

        public static void Click(string name)
        {
            Until(() => Shows(name), name + " is shown");
            // Clicks 8 pixels inside the first matching window, after waiting up to 30 seconds for
            // it.
            Run("xdotool", "mousemove --window " + Windows(name)[0] + " 8 8 click 1");
        }

        public static void Tray(string item)
        {
            // Right-clicks the tray icon, which trayer places at the top left; the pause lets the
            // menu open before the item is clicked at x 100 and the y taken from trayItems.
            Run("xdotool", "mousemove 12 12 click 3");
            Thread.Sleep(700);
            Run("xdotool", "mousemove 100 " + trayItems[item] + " click 1");
        }

        /// <summary>
        /// Two left clicks 80 ms apart, close enough to count as a double-click.
        /// </summary>
        public static void DoubleClickTray() { Run("xdotool", "mousemove 12 12 click --repeat 2 --delay 80 1"); }

        /// <summary>Closes the window as its close box does, through the window manager.</summary>
        public static void CloseWindow(string title) { Run("wmctrl", "-F -c " + title); }

        /// <summary>
        /// The condition is checked before the first wait, then every 200 ms, and the assertion
        /// fails the test after 30 seconds.
        /// </summary>
        public static void Until(Func<bool> condition, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!condition()) {
                Assert.True(clock.Elapsed.TotalSeconds < 30, "timed out waiting until " + what);
                Thread.Sleep(200);
            }
        }

        static void StartDesktop()
        {
            // The shell ends Xvfb, and so openbox and trayer, once the tests' end of its input closes.
            var psi = new ProcessStartInfo("sh", "-c \"Xvfb -displayfd 1 -screen 0 1024x768x24 -nolisten tcp & read line; kill $!\"") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            xvfb = Process.Start(psi);
            // "-displayfd 1" makes Xvfb write the display number it chose to standard output once
            // it is ready, so this read waits for the server and gives, for example, "0" for ":0".
            Display = ":" + xvfb.StandardOutput.ReadLine();
            foreach (var command in new[] { "openbox --sm-disable",
                "trayer --edge top --align left --widthtype pixel --width 100 --heighttype pixel --height 32" }) {
                // Splits each command into the program and the rest of its arguments at the first
                // space.
                string[] words = command.Split(new[] { ' ' }, 2);
                psi = new ProcessStartInfo(words[0], words[1]) { UseShellExecute = false, RedirectStandardError = true };
                psi.EnvironmentVariables["DISPLAY"] = Display;
                Process.Start(psi);
                // Gives each program a second to start before the next one and before any test
                // runs.
                Thread.Sleep(1000);
            }
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "start.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public void Dispose()
        {
            // Kills the program only when it is still running; tests that ended it themselves skip
            // this step.
            if (Running) { process.Kill(); process.WaitForExit(); }
            // The next program waits for this one's port.
            Until(() => { try { Send("GET", "/status"); return false; } catch (WebException) { return true; } }, "the port is free");
            // A home folder that cannot be deleted is left behind and does not fail the test.
            try { Directory.Delete(Home, true); } catch { }
        }
    }
}
