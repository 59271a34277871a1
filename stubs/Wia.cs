// Stand-in for Windows' WIA (Windows Image Acquisition) scripting objects, through which the
// program talks to scanners on Windows; these machines have neither WIA nor a scanner. Its
// scanners come from the folder that STUB_SCANNERS names, one subfolder a scanner, whose name is
// the device ID and the "Name":
//   page.png (any page.* image)  what lies on the glass
//   feeder/                      the document feeder, where present: its sheets are fed in name
//                                order, and each fed sheet is moved to output/; without it the
//                                scanner refuses the feeder select, as a flatbed's driver does
//   state                        "offline", "busy" or "cover-open" puts the scanner in that state
// Transfer renders the page at the requested resolution, scaled from the image's own resolution,
// in colour, greyscale or black and white, and hands it on as BMP.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace WIA
{
    public class DeviceManager
    {
        public IEnumerable<DeviceInfo> DeviceInfos
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("STUB_SCANNERS");
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return new DeviceInfo[0];
                // Real WIA gives DeviceInfos as a collection indexed from 1, as DeviceInfos[1];
                // this stub gives a plain list, which can be looped over but not indexed.
                return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal)
                    .Select(d => new DeviceInfo(d)).ToList();
            }
        }
    }

    public class DeviceInfo
    {
        private readonly string folder;

        internal DeviceInfo(string folder)
        {
            this.folder = folder;
            Properties = new List<Property> { new Property("Name", DeviceID) };
        }

        public int Type { get { return 1; } } // 1 = scanner

        public string DeviceID { get { return Path.GetFileName(folder); } }

        public List<Property> Properties { get; private set; }

        public Device Connect()
        {
            if (State(folder) == "offline") throw new COMException("The scanner is offline.", unchecked((int)0x80210005));
            return new Device(folder);
        }

        internal static string State(string folder)
        {
            string file = Path.Combine(folder, "state");
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        }
    }

    public class Device
    {
        internal readonly string Folder;

        internal Device(string folder)
        {
            Folder = folder;
            bool feeder = Directory.Exists(FeederFolder);
            // Document handling: 1 = feeder, 2 = flatbed.
            Properties = new List<Property>
            {
                new Property("Document Handling Capabilities", feeder ? 3 : 2),
                new Property("Document Handling Select", 2, v => feeder || Convert.ToInt32(v) != 1),
                new Property("Pages", 1)
            };
            Items = new Items(new Item(this));
        }

        internal string FeederFolder { get { return Path.Combine(Folder, "feeder"); } }

        public List<Property> Properties { get; private set; }

        public Items Items { get; private set; }
    }

    public class Items
    {
        private readonly Item[] items;

        internal Items(params Item[] items)
        {
            this.items = items;
        }

        // WIA collections are 1-based.
        public Item this[int index] { get { return items[index - 1]; } }
    }

    public class Item
    {
        private const string FormatBmp = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";
        private readonly Device device;

        internal Item(Device device)
        {
            this.device = device;
            Properties = new List<Property>
            {
                new Property("Horizontal Resolution", 100),
                new Property("Vertical Resolution", 100),
                new Property("Current Intent", 1) // 1 colour, 2 greyscale, 4 black and white
            };
        }

        public List<Property> Properties { get; private set; }

        public ImageFile Transfer(string formatId)
        {
            if (formatId != FormatBmp) throw new COMException("Only BMP is offered.", unchecked((int)0x80070057));
            string state = DeviceInfo.State(device.Folder);
            if (state == "busy") throw new COMException("The scanner is busy.", unchecked((int)0x80210006));
            if (state == "cover-open") throw new COMException("The scanner cover is open.", unchecked((int)0x80210016));

            string page;
            if (Property.Read(device.Properties, "Document Handling Select") == 1)
            {
                string[] sheets = Directory.Exists(device.FeederFolder) ? Directory.GetFiles(device.FeederFolder) : new string[0];
                if (sheets.Length == 0) throw new COMException("The feeder is empty.", unchecked((int)0x80210003));
                Array.Sort(sheets, StringComparer.Ordinal);
                string output = Directory.CreateDirectory(Path.Combine(device.Folder, "output")).FullName;
                page = Path.Combine(output, Path.GetFileName(sheets[0]));
                File.Delete(page);
                File.Move(sheets[0], page);
            }
            else
            {
                page = Directory.GetFiles(device.Folder, "page.*").OrderBy(f => f, StringComparer.Ordinal).First();
            }
            return new ImageFile(Render(page, Property.Read(Properties, "Horizontal Resolution"),
                Property.Read(Properties, "Vertical Resolution"), Property.Read(Properties, "Current Intent")));
        }

        private static Bitmap Render(string page, int dpiX, int dpiY, int intent)
        {
            using (var source = new Bitmap(page))
            {
                var scan = new Bitmap(
                    Math.Max(1, (int)Math.Round(source.Width * dpiX / source.HorizontalResolution)),
                    Math.Max(1, (int)Math.Round(source.Height * dpiY / source.VerticalResolution)),
                    PixelFormat.Format24bppRgb);
                scan.SetResolution(dpiX, dpiY);
                using (var g = Graphics.FromImage(scan))
                {
                    g.Clear(Color.White);
                    g.DrawImage(source, 0, 0, scan.Width, scan.Height);
                }
                if (intent == 2 || intent == 4)
                {
                    var area = new Rectangle(0, 0, scan.Width, scan.Height);
                    BitmapData data = scan.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                    var bytes = new byte[data.Stride * data.Height];
                    Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                    for (int y = 0; y < data.Height; y++)
                    {
                        for (int x = y * data.Stride; x < y * data.Stride + data.Width * 3; x += 3)
                        {
                            // Bytes run blue, green, red.
                            int grey = (bytes[x] * 114 + bytes[x + 1] * 587 + bytes[x + 2] * 299) / 1000;
                            if (intent == 4) grey = grey < 128 ? 0 : 255;
                            bytes[x] = bytes[x + 1] = bytes[x + 2] = (byte)grey;
                        }
                    }
                    Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
                    scan.UnlockBits(data);
                }
                return scan;
            }
        }
    }

    public class ImageFile
    {
        private readonly Bitmap image;

        internal ImageFile(Bitmap image)
        {
            this.image = image;
        }

        /// <summary>
        /// This stub overwrites an existing file, whereas WIA's SaveFile fails when the path
        /// already exists.
        /// </summary>
        public void SaveFile(string path)
        {
            image.Save(path, ImageFormat.Bmp);
        }
    }

    public class Property
    {
        private readonly Func<object, bool> takes;
        private object value;

        internal Property(string name, object value, Func<object, bool> takes = null)
        {
            Name = name;
            this.value = value;
            this.takes = takes;
        }

        public string Name { get; private set; }

        public object Value
        {
            get { return value; }
            set
            {
                // Only the feeder select checks its value here; the resolution and intent
                // properties take any number, whereas a real driver refuses values outside the
                // ranges it lists for them.
                if (takes != null && !takes(value)) throw new COMException("The driver refuses this value.", unchecked((int)0x80070057));
                this.value = value;
            }
        }

        internal static int Read(List<Property> properties, string name)
        {
            return Convert.ToInt32(properties.First(p => p.Name == name).Value);
        }
    }
}
