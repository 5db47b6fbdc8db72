// STAND-IN: a scanner device for the WIA automation types (namespace WIA) and NAPS2.Wia, which
// talk to a real scanner on Windows. Its pages are the image files of the folder named by the
// environment variable EDOC_SCANNER_PAGES, in name order; a page is rendered at the resolution set
// on the item, from a base of 100 dpi.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace WIA
{
    internal static class StandInScanner
    {
        public const string DeviceId = "{6BDD1FC6-810F-11D0-BEC7-08002BE2092F}\\0000";
        public const string DeviceName = "Stand-in scanner";
        public const string PageFolderSetting = "EDOC_SCANNER_PAGES";
        public const int BaseDpi = 100;
        public const int PaperEmpty = unchecked((int)0x80210003);

        private static readonly string[] PageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif" };

        public static bool IsConnected
        {
            get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(PageFolderSetting)); }
        }

        /// <summary>
        /// The pages loaded in the feeder at connection time.
        /// </summary>
        public static Queue<string> LoadPages()
        {
            string folder = Environment.GetEnvironmentVariable(PageFolderSetting);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return new Queue<string>();
            return new Queue<string>(Directory.GetFiles(folder)
                .Where(f => PageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal));
        }

        /// <summary>
        /// The page scaled from the base resolution to dpi, encoded in the given WIA format.
        /// </summary>
        public static byte[] Render(string pageFile, int dpi, string formatId)
        {
            using (Image page = Image.FromFile(pageFile))
            using (Bitmap scanned = new Bitmap(Math.Max(1, page.Width * dpi / BaseDpi), Math.Max(1, page.Height * dpi / BaseDpi), PixelFormat.Format24bppRgb))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(scanned))
                {
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.DrawImage(page, 0, 0, scanned.Width, scanned.Height);
                }
                scanned.Save(ms, ToImageFormat(formatId));
                return ms.ToArray();
            }
        }

        private static ImageFormat ToImageFormat(string formatId)
        {
            switch ((formatId ?? "").ToUpperInvariant())
            {
                case "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}": return ImageFormat.Jpeg;
                case "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}": return ImageFormat.Png;
                case "{B96B3CB1-0728-11D3-9D7B-0000F81EF32E}": return ImageFormat.Tiff;
                default: return ImageFormat.Bmp;
            }
        }
    }
}
