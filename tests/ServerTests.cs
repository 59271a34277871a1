using System.Drawing;
using System.Linq;
using Xunit;

namespace WelsaBex.Tests
{
    public class ServerTests
    {
        [Fact]
        public void GuardAnswersOnlyLoopbackHostsAndAllowedOrigins()
        {
            using (var app = new App().Start("--quiet").Serving()) {
                // A host name that no prefix names is refused by the listener itself (400).
                Assert.Contains(App.Send("GET", "/status", host: "evil.example:47831").Status, new[] { 400, 403 });
                // The right host on the wrong port passes the listener but is refused by the
                // program's own check.
                Assert.Equal(403, App.Send("GET", "/status", host: "127.0.0.1:80").Status);
                Assert.Equal(200, App.Send("GET", "/status", host: "localhost:47831").Status);
                Assert.Equal(403, App.Send("GET", "/status", origin: "https://evil.example").Status);
                // A request with no Origin is refused, so even a local client must name an allowed
                // origin.
                Assert.Equal(403, App.Send("GET", "/status", origin: null).Status);
                Assert.Equal(403, App.Send("OPTIONS", "/scan", origin: "https://evil.example").Status);

                // A localhost origin on another port is also allowed, and the preflight sends that
                // origin back rather than a wildcard.
                var preflight = App.Send("OPTIONS", "/scan", origin: "http://localhost:3000");
                Assert.Equal(204, preflight.Status);
                Assert.Empty(preflight.Body);
                Assert.Equal("http://localhost:3000", preflight.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("true", preflight.Headers["Access-Control-Allow-Private-Network"]);
                Assert.Equal("600", preflight.Headers["Access-Control-Max-Age"]);

                var unknown = App.Send("GET", "/nothing");
                Assert.Equal(404, unknown.Status);
                Assert.Equal("not found", unknown.Json["error"]);
                // The root path is not a route either.
                Assert.Equal(404, App.Send("GET", "/").Status);

                // A trailing slash still reaches /status.
                var status = App.Send("GET", "/status/").Json;
                Assert.Equal("welsabex", status["app"]);
                Assert.Equal("1.1.0", status["version"]);
                // This test makes no scanner, yet the status is still a normal answer with an
                // empty list and no error field.
                Assert.Empty((System.Collections.ArrayList)status["scanners"]);
                Assert.False(status.ContainsKey("error"));
            }
        }

        [Fact]
        public void StatusListsEveryScannerWithItsFeeder()
        {
            using (var app = new App()) {
                app.Scanner("Flatbed", Color.Red);
                app.Scanner("Office", Color.Blue, Color.Yellow);
                app.Start("--quiet").Serving();
                var scanners = ((System.Collections.ArrayList)App.Send("GET", "/status").Json["scanners"]).Cast<System.Collections.Generic.Dictionary<string, object>>().ToList();
                Assert.Equal(new[] { "Flatbed:Flatbed:False", "Office:Office:True" },
                    scanners.Select(s => s["id"] + ":" + s["name"] + ":" + s["feeder"]));
            }
        }

        [Fact]
        public void ScanGivesTheChosenPageAtTheAskedResolutionAndMode()
        {
            using (var app = new App()) {
                app.Scanner("A-first", Color.Red);
                app.Scanner("B-second", Color.Blue);
                app.Start("--quiet").Serving();

                // With no device asked for, the first listed scanner is used: "A-first" sorts
                // before "B-second".
                var page = App.Send("POST", "/scan");
                Assert.Equal(200, page.Status);
                Assert.Equal("image/jpeg", page.Type);
                using (var image = page.Image) {
                    // The 1 x 1.5 inch page at the default 200 dpi, from the first scanner.
                    Assert.Equal(new Size(200, 300), image.Size);
                    // The centre of the 200 x 300 scan shows the red page.
                    Assert.True(Near(image.GetPixel(100, 150), 255, 0, 0));
                }
                // A width of 75 on a one-inch page means 75 dpi, so an asked 50 dpi is raised to
                // 75.
                using (var image = App.Send("POST", "/scan?dpi=50&device=B-second").Image) {
                    Assert.Equal(75, image.Width);
                    Assert.True(Near(image.GetPixel(30, 50), 0, 0, 255));
                }
                // 600 pixels across one inch means 600 dpi, so 1200 is lowered to 600.
                using (var image = App.Send("POST", "/scan?dpi=1200").Image) Assert.Equal(600, image.Width);
                // Red is dark grey (76), and black in black and white.
                using (var image = App.Send("POST", "/scan?mode=gray").Image) Assert.True(Near(image.GetPixel(100, 150), 76, 76, 76));
                using (var image = App.Send("POST", "/scan?mode=bw").Image) Assert.True(Near(image.GetPixel(100, 150), 0, 0, 0));
            }
        }

        [Fact]
        public void FeederGivesItsSheetsInTurnThenNoContentAndAFlatbedItsGlass()
        {
            using (var app = new App()) {
                app.Scanner("Office", Color.White, Color.Yellow, Color.Lime);
                app.Scanner("Plain", Color.Red);
                app.Start("--quiet").Serving();
                // Sheets are fed in name order: sheet0 (yellow), then sheet1 (lime); each fed
                // sheet is moved to output, so the next request gets the next one and the glass
                // page is never used.
                using (var image = App.Send("POST", "/scan?feeder=1").Image) Assert.True(Near(image.GetPixel(50, 50), 255, 255, 0));
                using (var image = App.Send("POST", "/scan?feeder=1").Image) Assert.True(Near(image.GetPixel(50, 50), 0, 255, 0));
                // Once the feeder is empty the answer is 204 with no body, not an error.
                var empty = App.Send("POST", "/scan?feeder=1");
                Assert.Equal(204, empty.Status);
                Assert.Empty(empty.Body);
                // A scanner without a feeder refuses the feeder select and scans its glass.
                var glass = App.Send("POST", "/scan?feeder=1&device=Plain");
                Assert.Equal("image/jpeg", glass.Type);
                using (var image = glass.Image) Assert.True(Near(image.GetPixel(50, 50), 255, 0, 0));
            }
        }

        [Fact]
        public void ScanErrorsAnswerWithTheirCodes()
        {
            using (var app = new App()) {
                string dir = app.Scanner("Flatbed", Color.Red);
                app.Start("--quiet").Serving();
                // An unknown device id gives 404 with code no_scanner.
                var missing = App.Send("POST", "/scan?device=Nowhere");
                Assert.Equal(404, missing.Status);
                Assert.Equal("no_scanner", missing.Json["code"]);
                // Each pass overwrites the state file, so only one state holds at a time: offline
                // fails at Connect and gives 503, busy and cover-open fail at Transfer and give
                // 409.
                foreach (var state in new[] { "offline:503:offline", "busy:409:busy", "cover-open:409:cover_open" }) {
                    string[] s = state.Split(':');
                    System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "state"), s[0]);
                    var answer = App.Send("POST", "/scan");
                    Assert.Equal(int.Parse(s[1]), answer.Status);
                    Assert.Equal(s[2], answer.Json["code"]);
                }
            }
        }

        /// <summary>
        /// Each channel may differ by up to 23 from the expected value, enough to allow for JPEG
        /// loss.
        /// </summary>
        static bool Near(Color c, int r, int g, int b)
        {
            return System.Math.Abs(c.R - r) < 24 && System.Math.Abs(c.G - g) < 24 && System.Math.Abs(c.B - b) < 24;
        }
    }
}
