using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace WelsaBex.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// The main window's title, also used in the tray icon's name.
        /// </summary>
        const string Window = "WelsaBex";

        [Fact]
        public void WindowHidesAndComesBackFromTheTrayAndQuitEndsTheProgram()
        {
            using (var app = new App().Start().Serving()) {
                // Each text is the name of a control's window, so finding it means that control is
                // visible.
                foreach (var name in new[] { Window, "Version 1.1.0", "Open invoice reader", "Test scan", "Refresh", "Hide", "Quit", "Start with Windows", Window + " is running" })
                    App.Until(() => App.Shows(name), name + " is shown");

                // Closing through the window manager only hides the window; the Hide button stops
                // being visible.
                App.CloseWindow(Window);
                App.Until(() => !App.Shows("Hide"), "closing hides the window");
                App.Tray("Open window");
                App.Until(() => App.Shows("Hide"), "the tray's Open window shows it");
                App.Click("Hide");
                App.Until(() => !App.Shows("Hide"), "Hide hides the window");
                App.DoubleClickTray();
                App.Until(() => App.Shows("Hide"), "a double-click on the tray icon shows it");
                // Hiding the window in these ways leaves the program running.
                Assert.True(app.Running);

                App.Click("Quit");
                app.WaitForExit();
                // After Quit nothing listens on the port, so the request fails with no response at
                // all.
                Assert.Throws<WebException>(() => App.Send("GET", "/status"));
            }
        }

        [Fact]
        public void QuietStartShowsNoWindowAndTheTrayQuitEndsTheProgram()
        {
            using (var app = new App().Start("--quiet").Serving()) {
                App.Until(() => App.Shows(Window + " is running"), "the tray icon is shown");
                // A quiet start shows the tray icon but no window, so Hide is not visible.
                Assert.False(App.Shows("Hide"));
                App.Tray("Quit");
                app.WaitForExit();
            }
        }

        [Fact]
        public void StartWithWindowsWritesTheRunValueThatTheBoxAndTrayReadBack()
        {
            using (var app = new App()) {
                // The Run key under Mono's file registry: one lower-case folder for each key
                // level, with the values in values.xml.
                string key = Path.Combine(app.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run");
                // The Run value holds the quoted program path followed by "--quiet".
                string expected = "\"" + App.Exe + "\" --quiet";
                Directory.CreateDirectory(key);
                // The value is written before the program starts, so the box starts ticked.
                new XElement("values", new XElement("value", new XAttribute("name", "WelsaBex"), new XAttribute("type", "string"), expected)).Save(Path.Combine(key, "values.xml"));
                app.Start().Serving();
                // Gives the text of the WelsaBex value, or null when there is no such value.
                System.Func<string> runValue = () => (string)XElement.Load(Path.Combine(key, "values.xml")).Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == "WelsaBex");

                // The box starts ticked from the registry, so the first click unticks it.
                App.Click("Start with Windows");
                App.Until(() => runValue() == null, "unticking removes the Run value");
                App.Click("Start with Windows");
                App.Until(() => runValue() == expected, "ticking writes the Run value");
                // The tray item switches the setting, here from on back to off.
                App.Tray("Start with Windows");
                App.Until(() => runValue() == null, "the tray item turns it off");
            }
        }

        [Fact]
        public void PackagedStartWithWindowsGoesThroughTheStartupTask()
        {
            using (var app = new App()) {
                app.Env["STUB_PACKAGED"] = "1";
                app.Start().Serving();
                string task = Path.Combine(app.Home, ".local", "share", "WindowsStubs", "startup-task-WelsaBexStartup");
                // ".*" matches the rest of the version text between the number and the package
                // name.
                App.Until(() => App.Shows("Version 1.1.0 .* Microsoft Store"), "the window tells the Store package");
                App.Click("Start with Windows");
                App.Until(() => File.Exists(task) && File.ReadAllText(task) == "Enabled", "ticking enables the startup task");
                App.Tray("Start with Windows");
                App.Until(() => File.ReadAllText(task) == "Disabled", "the tray item disables it");
            }
        }

        [Fact]
        public void StartupTaskSwitchedOffByTheUserTellsTheUser()
        {
            using (var app = new App()) {
                app.Env["STUB_PACKAGED"] = "1";
                app.Env["STUB_STARTUP_STATE"] = "DisabledByUser";
                app.Start().Serving();
                App.Click("Start with Windows");
                // The message box is a second window named "Start with Windows" beside the check
                // box, with an OK button.
                App.Until(() => App.Windows("Start with Windows").Length == 2 && App.Shows("OK"), "a message box answers");
            }
        }

        [Fact]
        public void StatusWindowListsScannersAndRefreshShowsAChange()
        {
            using (var app = new App()) {
                app.Scanner("Flatbed", Color.Red);
                app.Scanner("Office", Color.Red, Color.Yellow);
                app.Start().Serving();
                App.Until(() => App.Shows("Running and ready."), "the window is ready");
                // In the pattern, "\n +" matches the line break and spaces before the second
                // scanner, and the escaped parentheses match literal ones.
                Assert.True(App.Shows("Scanners: Flatbed\n +Office  \\(document feeder\\)"));

                // Removing the folder takes away every scanner, and the window changes only after
                // Refresh is clicked.
                Directory.Delete(app.Scanners, true);
                App.Click("Refresh");
                App.Until(() => App.Shows("Running. No scanner found yet."), "Refresh shows that no scanner is left");
            }
        }

        [Fact]
        public void TestScanSavesToPicturesAndTellsTheFile()
        {
            using (var app = new App()) {
                app.Scanner("Flatbed", Color.Red);
                app.Start().Serving();
                string pictures = Path.Combine(app.Home, "Pictures");
                // Test scans are looked for in Pictures under the test's home folder.
                System.Func<string[]> saved = () => Directory.GetFiles(pictures, "pelveto-test-scan-*.jpg");

                App.Click("Test scan");
                // The balloon text contains the saved file's path, used as a pattern.
                App.Until(() => saved().Length == 1 && App.Shows(saved()[0]), "the scan is saved and the balloon names it");
                // 200 x 300 is the 1 x 1.5 inch page at 200 dpi.
                using (var image = new Bitmap(saved()[0])) Assert.Equal(new Size(200, 300), image.Size);

                File.Delete(saved()[0]);
                Directory.Delete(app.Scanners, true);
                App.Tray("Test scan");
                // With no scanner folders left, the scan fails, and the balloon says why.
                App.Until(() => App.Shows("No scanner was found.*"), "the failure balloon tells why");
                // A failed scan saves no file.
                Assert.Empty(saved());
            }
        }
    }
}
