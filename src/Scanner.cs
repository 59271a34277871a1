/*
 * Finds WIA scanning devices and scans one page at a time, returning JPEG bytes. List and ScanJpeg
 * each create a fresh device manager through NewManager and walk its DeviceInfos, keeping only
 * entries whose Type is 1. Prop and SetProp look up properties by name on any property collection.
 * ScanJpeg connects, sets resolution, intent and optional feeder properties on the first item,
 * saves a BMP transfer to a temp file, re-encodes it as JPEG and deletes the file in a finally
 * block. Connect and transfer errors pass through HResult and MapError to become a ScanException
 * with a status, a short code and a message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace WelsaBex
{
    /// <summary>
    /// Talks to the scanner through Windows' WIA service (built into Windows).
    /// We use late binding (dynamic) so the PC needs nothing installed.
    /// Pages are transferred as BMP and handed back as JPEG bytes.
    /// </summary>
    internal static class Scanner
    {
        private const string FormatJpeg = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
        private const string FormatBmp = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";

        // Scanner's "paper empty" code often comes wrapped, so we check both ways.
        private const int PaperEmpty = unchecked((int)0x80210003);

        private const int WIA_ERROR_OFFLINE = unchecked((int)0x80210005);
        private const int WIA_ERROR_BUSY = unchecked((int)0x80210006);
        private const int WIA_ERROR_COVER_OPEN = unchecked((int)0x80210016);

        /// <summary>
        /// Type.GetType is called with throwOnError true, so a name that does not resolve throws
        /// here rather than handing null to CreateInstance.
        /// </summary>
        private static object NewManager()
        {
            // PELVETO_WIA_MANAGER names a stand-in for WIA's device manager by assembly-qualified name.
            string standIn = Environment.GetEnvironmentVariable("PELVETO_WIA_MANAGER");
            return Activator.CreateInstance(string.IsNullOrEmpty(standIn)
                ? Type.GetTypeFromProgID("WIA.DeviceManager") : Type.GetType(standIn, true));
        }

        /// <summary>
        /// Linear search that returns the first matching property's Value, or null when no name
        /// matches; Convert.ToInt32(null) gives 0, so a missing capability property reads as no
        /// feeder.
        /// </summary>
        private static object Prop(dynamic props, string name)
        {
            foreach (dynamic p in props)
            {
                if ((string)p.Name == name) return p.Value;
            }
            return null;
        }

        /// <summary>
        /// Only the first property with a matching name is written; a missing name is ignored and a
        /// rejected write is swallowed, so the scan goes on with the driver's current setting.
        /// </summary>
        private static void SetProp(dynamic props, string name, object value)
        {
            foreach (dynamic p in props)
            {
                if ((string)p.Name == name)
                {
                    try { p.Value = value; } catch { /* some drivers are read-only; skip */ }
                    return;
                }
            }
        }

        public static List<ScannerInfo> List()
        {
            var list = new List<ScannerInfo>();
            dynamic mgr = NewManager();
            foreach (dynamic info in mgr.DeviceInfos)
            {
                // 1 = scanner (we only want scanners)
                if ((int)info.Type != 1) continue;
                var s = new ScannerInfo();
                s.Id = (string)info.DeviceID;
                s.Name = Convert.ToString(Prop(info.Properties, "Name"));
                try
                {
                    dynamic dev = info.Connect();
                    // Feeder is set from bit 0 of the capabilities value: 5 gives 5 & 1 = 1, so
                    // true, while 4 gives false. If Connect or the read throws, Feeder is left
                    // unset and the device is still listed.
                    s.Feeder = (Convert.ToInt32(Prop(dev.Properties, "Document Handling Capabilities")) & 1) != 0;
                }
                catch { /* no feeder */ }
                list.Add(s);
            }
            return list;
        }

        /// <summary>Scan a single page to a temp file, return it as JPEG bytes (null when the feeder is empty).</summary>
        public static byte[] ScanJpeg(string deviceId, int dpi, string mode, bool feeder)
        {
            dynamic mgr = NewManager();
            dynamic chosen = null;

            // With a deviceId, only an exact ID match is chosen and the loop stops there. With a
            // null deviceId, the first scanner is kept and later ones are skipped by the chosen ==
            // null check. An ID that matches nothing leaves chosen null and leads to the 404
            // below.
            foreach (dynamic info in mgr.DeviceInfos)
            {
                if ((int)info.Type != 1) continue;
                if (deviceId != null && (string)info.DeviceID == deviceId)
                {
                    chosen = info;
                    break;
                }
                if (deviceId == null && chosen == null)
                {
                    chosen = info;
                }
            }
            if (chosen == null)
            {
                throw new ScanException(404, "no_scanner",
                    "No scanner was found. Check that it is switched on and on the same network or cable.");
            }

            // A GUID gives each scan its own file name, so concurrent scans never share a temp
            // file.
            string file = Path.Combine(Path.GetTempPath(), "pdf2scan-" + Guid.NewGuid().ToString("N") + ".img");
            try
            {
                dynamic dev;
                try { dev = chosen.Connect(); }
                catch (Exception e) { throw MapError(e); }

                // WIA item collections are indexed from 1, so this is the first item.
                dynamic item = dev.Items[1];

                SetProp(item.Properties, "Horizontal Resolution", dpi);
                SetProp(item.Properties, "Vertical Resolution", dpi);
                // "bw" maps to 4 and "gray" to 2. Any other mode, null included, maps to 1.
                SetProp(item.Properties, "Current Intent", mode == "bw" ? 4 : mode == "gray" ? 2 : 1);
                if (feeder)
                {
                    SetProp(dev.Properties, "Document Handling Select", 1); // 1 = feeder
                    // This requests one page per transfer.
                    SetProp(dev.Properties, "Pages", 1);
                }

                dynamic img;
                try
                {
                    img = item.Transfer(FormatBmp);
                }
                catch (Exception e)
                {
                    // An empty feeder ends the call with null rather than an exception. The
                    // finally block still runs, but no file exists yet.
                    if (HResult(e) == PaperEmpty) return null;
                    throw MapError(e);
                }

                img.SaveFile(file);
                // Bitmap keeps its file open until it is disposed. Both using blocks close before
                // the finally block deletes the file.
                using (var b = new Bitmap(file))
                using (var ms = new MemoryStream())
                {
                    ImageCodecInfo jpg = FindEncoder("image/jpeg");
                    var ep = new EncoderParameters(1);
                    // Encoder.Quality takes a long, hence 85L.
                    ep.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
                    b.Save(ms, jpg, ep);
                    return ms.ToArray();
                }
            }
            finally
            {
                try { if (File.Exists(file)) File.Delete(file); } catch { }
            }
        }

        private static ImageCodecInfo FindEncoder(string mime)
        {
            // The first encoder with a matching MIME type is used. If none matches, a plain
            // Exception is thrown, not a ScanException.
            foreach (var c in ImageCodecInfo.GetImageEncoders()) if (c.MimeType == mime) return c;
            throw new Exception("JPEG encoder missing");
        }

        /// <summary>
        /// The exception itself is checked, then one level of InnerException, which covers wrapped
        /// COM errors. The result is 0 when neither is a COMException, so no named code matches.
        /// </summary>
        private static int HResult(Exception e)
        {
            COMException com = e as COMException;
            if (com == null) com = e.InnerException as COMException;
            return com == null ? 0 : com.ErrorCode;
        }

        /// <summary>
        /// Offline maps to 503, busy and cover-open to 409, and any other error to 500, with the
        /// trimmed exception message in parentheses.
        /// </summary>
        private static ScanException MapError(Exception e)
        {
            int code = HResult(e);
            if (code == WIA_ERROR_OFFLINE)
                return new ScanException(503, "offline", "The scanner is offline. Switch it on and check the network or cable.");
            if (code == WIA_ERROR_BUSY)
                return new ScanException(409, "busy", "The scanner is busy. Wait a moment and try again.");
            if (code == WIA_ERROR_COVER_OPEN)
                return new ScanException(409, "cover_open", "The scanner cover is open.");
            return new ScanException(500, "failed",
                "The scanner did not respond (" + e.Message.Trim() + ").");
        }
    }
}
