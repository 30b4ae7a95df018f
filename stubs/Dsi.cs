// Stand-in for Meade's Dsi library and the DSI cameras it drives: no registry serves the library, and the
// cameras are devices. The attached cameras are the lines of the file that MEADE_CAMERAS names (unset: none),
// one camera a line, '#' lines are comments:
// kind,name,colour,ccd,family,model,temperature,rawWidth,rawHeight,imgWidth,imgHeight,offsetX,offsetY,bus
// A frame's pixels are computed from their position, the exposure, the gain and the offset.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Dsi
    {
    public enum DsiReadoutMode { Normal, HighPriority }
    public enum DsiBusSpeeds { Normal, High }
    public enum DsiReadoutSpeed { Normal, Fast }
    public enum DsiVddMode { Normal }
    public enum DsiFlushMode { Normal }

    public static class Util
        {
        static readonly Dictionary<string, int> turns = new Dictionary<string, int>();

        public static string[] GetDeviceNames()
            {
            return Cameras("DSI").Select(c => c[1]).ToArray();
            }

        // The attached cameras of one kind (DSI or LPI), each split into its fields
        internal static List<string[]> Cameras(string kind)
            {
            string file = Environment.GetEnvironmentVariable("MEADE_CAMERAS");
            if (string.IsNullOrEmpty(file))
                {
                return new List<string[]>();
                }
            return File.ReadAllLines(file)
                .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"))
                .Select(l => l.Split(',').Select(f => f.Trim()).ToArray())
                .Where(c => c[0] == kind).ToList();
            }

        // Opens the camera of that name; cameras that share a name are opened in turn
        internal static string[] Open(string kind, string name)
            {
            List<string[]> named = Cameras(kind).Where(c => c[1] == name).ToList();
            if (named.Count == 0)
                {
                throw new ArgumentException("No camera named " + name);
                }
            lock (turns)
                {
                int turn;
                turns.TryGetValue(kind + name, out turn);
                turns[kind + name] = turn + 1;
                return named[turn % named.Count];
                }
            }

        // What a pixel collects: more with its position, exposure (1/10000 s) and gain, above the offset
        internal static long Level(int x, int y, long exposure, long gain, long offset)
            {
            return offset + (x + y + 1) * exposure * (gain + 1) / 1000;
            }
        }

    public class DsiDevice
        {
        readonly string[] camera;
        readonly IntPtr rawBuffer, imgBuffer;

        public DsiDevice(string[] camera)
            {
            this.camera = camera;
            rawBuffer = Marshal.AllocHGlobal(RawWidth * RawHeight * 2);
            imgBuffer = Marshal.AllocHGlobal(ImgWidth * ImgHeight * 2);
            }

        int Field(int i)
            {
            return int.Parse(camera[i]);
            }

        public int ImagerFamily { get { return Field(4); } }
        public int ImagerModel { get { return Field(5); } }
        public double Temp { get { return double.Parse(camera[6], CultureInfo.InvariantCulture); } }
        public int RawWidth { get { return Field(7); } }
        public int RawHeight { get { return Field(8); } }
        public int ImgWidth { get { return Field(9); } }
        public int ImgHeight { get { return Field(10); } }
        public DsiBusSpeeds BusSpeed { get { return (DsiBusSpeeds)Enum.Parse(typeof(DsiBusSpeeds), camera[13]); } }

        public uint ExposureTime { get; set; }
        public DsiReadoutMode ReadoutMode { get; set; }
        public DsiReadoutSpeed ReadoutSpeed { get; set; }
        public uint Gain { get; set; }
        public uint Offset { get; set; }
        public int NormalModeReadoutDelay { get; set; }
        public DsiVddMode VddMode { get; set; }
        public DsiFlushMode FlushMode { get; set; }

        // Reads out one 16-bit frame into the raw buffer and copies its image area into the image buffer
        public void GetImage(out IntPtr rawImageData, out IntPtr imgBuffer, out int rawWidth, out int rawHeight, out int rawBufferByteCount, out int imgBufferByteCount, out int imgWidthWithPadding, out int imgWidth, out int imgHeight, out int imgOffsetX, out int imgOffsetY)
            {
            rawWidth = RawWidth;
            rawHeight = RawHeight;
            imgWidth = imgWidthWithPadding = ImgWidth;
            imgHeight = ImgHeight;
            imgOffsetX = Field(11);
            imgOffsetY = Field(12);
            short[] raw = new short[rawWidth * rawHeight];
            for (int y = 0; y < rawHeight; y++)
                {
                for (int x = 0; x < rawWidth; x++)
                    {
                    raw[y * rawWidth + x] = (short)Math.Min(65535, Util.Level(x, y, ExposureTime, Gain, Offset));
                    }
                }
            short[] img = new short[imgWidth * imgHeight];
            for (int y = 0; y < imgHeight; y++)
                {
                Array.Copy(raw, (y + imgOffsetY) * rawWidth + imgOffsetX, img, y * imgWidth, imgWidth);
                }
            Marshal.Copy(raw, 0, rawBuffer, raw.Length);
            Marshal.Copy(img, 0, this.imgBuffer, img.Length);
            rawImageData = rawBuffer;
            imgBuffer = this.imgBuffer;
            rawBufferByteCount = raw.Length * 2;
            imgBufferByteCount = img.Length * 2;
            }
        }
    }
