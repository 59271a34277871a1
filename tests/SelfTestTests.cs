using System.Drawing;
using System.IO;
using Xunit;

namespace WelsaBex.Tests
{
    public class SelfTestTests
    {
        [Fact]
        public void SelfTestLogsTheScannersAndScansToTheGivenFile()
        {
            using (var app = new App()) {
                app.Scanner("Flatbed", Color.Red);
                app.Scanner("Office", Color.Red, Color.Yellow);
                string log = Path.Combine(app.Home, "selftest.log"), jpg = Path.Combine(app.Home, "scan.jpg");
                app.Env["PELVETO_SELFTEST_OUT"] = jpg;
                app.Start("--selftest", log).WaitForExit();
                // The expected scan line uses the size of the file the program wrote, so it checks
                // that the log reports the exact byte count and the path.
                Assert.Equal(new[] {
                    "version 1.1.0  packaged=False", "scanners: 2",
                    "  Flatbed  feeder=False  id=Flatbed", "  Office  feeder=True  id=Office",
                    "scanned " + new FileInfo(jpg).Length + " bytes -> " + jpg }, File.ReadAllLines(log));
                // 200 x 300 is the 1 x 1.5 inch glass page at 200 dpi, so the self-test scans at
                // that resolution.
                using (var image = new Bitmap(jpg)) Assert.Equal(new Size(200, 300), image.Size);
            }
        }

        [Theory]
        [InlineData("", "enabled=True note=none")]
        [InlineData("DisabledByUser", "enabled=False note=Windows has it switched off. Turn on WelsaBex in Settings > Apps > Startup.")]
        [InlineData("DisabledByPolicy", "enabled=False note=Your organisation's policy prevents this app from starting with Windows.")]
        public void PackagedSelfTestTriesTheStartupTask(string state, string afterOn)
        {
            using (var app = new App()) {
                string log = Path.Combine(app.Home, "selftest.log");
                app.Env["STUB_PACKAGED"] = "1";
                app.Env["STUB_STARTUP_STATE"] = state;
                app.Start("--selftest", log).WaitForExit();
                Assert.Equal(new[] {
                    "version 1.1.0  packaged=True", "startup before: False", "startup on  -> " + afterOn,
                    "startup off -> enabled=False note=none", "scanners: 0" }, File.ReadAllLines(log));
            }
        }
    }
}
