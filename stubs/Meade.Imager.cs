// Stand-in for Meade's imager library (Meade.Imager): the DSI (CCD) and LPI (CMOS) imagers, on the cameras
// that Dsi.cs attaches. An exposure waits its time on a background thread, then reads one frame.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Meade.Imaging;

namespace Meade.Imager
    {
    public class ImageEventArgs : EventArgs
        {
        public MeadeImage theImage;
        }

    public abstract class AImager : IDisposable
        {
        public delegate void ImageHandler(object sender, ImageEventArgs e);
        public enum ImagerStatusType { Ready, Exposing }
        public event ImageHandler OnNewImage;

        readonly string kind;
        protected string[] camera;
        ManualResetEvent abort;

        protected AImager(string kind)
            {
            this.kind = kind;
            Gamma = 1;
            }

        public string Name { get { return camera[1]; } }
        public bool IsColor { get { return camera[2] == "C"; } }
        public string CCDNumber { get { return camera[3]; } }
        public ImagerStatusType ImagerStatus { get; private set; }
        public double ExposureTime { get; set; } // seconds
        public double Gain { get; set; }
        public double Offset { get; set; }
        public double Gamma { get; set; }
        public bool ColorBalNextImage { get; set; }

        public string[] ImagerList()
            {
            return Dsi.Util.Cameras(kind).Select(c => c[1]).ToArray();
            }

        public virtual void InitImager(string name)
            {
            camera = Dsi.Util.Open(kind, name);
            }

        // Reads one frame from the camera at the set exposure, gain and offset
        protected abstract MeadeImage ReadFrame();

        // Exposes for ExposureTime, then hands one frame to OnNewImage, unless aborted first
        public void BeginImaging(bool continuous)
            {
            ManualResetEvent aborted = new ManualResetEvent(false);
            abort = aborted;
            ImagerStatus = ImagerStatusType.Exposing;
            new Thread(() =>
                {
                if (aborted.WaitOne(TimeSpan.FromSeconds(ExposureTime)))
                    {
                    return;
                    }
                MeadeImage image = ReadFrame();
                image.Gamma = Gamma;
                ImagerStatus = ImagerStatusType.Ready;
                if (OnNewImage != null)
                    {
                    OnNewImage(this, new ImageEventArgs { theImage = image });
                    }
                }) { IsBackground = true }.Start();
            }

        public void AbortImaging()
            {
            if (abort != null)
                {
                abort.Set();
                }
            ImagerStatus = ImagerStatusType.Ready;
            }

        public void Dispose()
            {
            AbortImaging();
            }
        }

    public class DSI : AImager
        {
        public Dsi.DsiDevice dsi;

        public DSI() : base("DSI") { }

        public override void InitImager(string name)
            {
            base.InitImager(name);
            dsi = new Dsi.DsiDevice(camera);
            }

        protected override MeadeImage ReadFrame()
            {
            dsi.ExposureTime = (uint)Math.Round(ExposureTime * 10000);
            dsi.Gain = (uint)Math.Round(Gain * 100);
            dsi.Offset = (uint)Math.Round(Offset * 100);
            IntPtr raw, img;
            int rawWidth, rawHeight, rawBytes, imgBytes, paddedWidth, width, height, offsetX, offsetY;
            dsi.GetImage(out raw, out img, out rawWidth, out rawHeight, out rawBytes, out imgBytes, out paddedWidth, out width, out height, out offsetX, out offsetY);
            short[] pixels = new short[width * height];
            Marshal.Copy(img, pixels, 0, pixels.Length);
            return new MeadeImage(width, height, pixels.Select(p => (int)(ushort)p).ToArray(), 65535);
            }
        }

    // The LPI cameras give 8-bit frames: the high byte of what a 16-bit pixel would collect
    public class CMos : AImager
        {
        public CMos() : base("LPI") { }

        protected override MeadeImage ReadFrame()
            {
            int width = int.Parse(camera[9]), height = int.Parse(camera[10]);
            int[] pixels = new int[width * height];
            for (int y = 0; y < height; y++)
                {
                for (int x = 0; x < width; x++)
                    {
                    pixels[y * width + x] = (int)Math.Min(255, Dsi.Util.Level(x, y, (long)Math.Round(ExposureTime * 10000), (long)Math.Round(Gain * 100), (long)Math.Round(Offset * 100)) / 256);
                    }
                }
            return new MeadeImage(width, height, pixels, 255);
            }
        }
    }
