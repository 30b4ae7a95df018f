using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DSIIO;
using Xunit;

// Every test sets MEADE_CAMERAS, so they all stand in this one class and never run in parallel.
public class DsiIOTests
    {
    /// <summary>
    /// Asks glibc how many bytes a block from malloc holds. Take uses it to check that iBuf can
    /// hold the whole 24-bit image.
    /// </summary>
    [DllImport("libc")]
    static extern UIntPtr malloc_usable_size(IntPtr block);

    // A DsiIO on the cameras of stubs/cameras.txt, or of a camera file the test writes
    static DsiIO Attach(string[] cameras = null, [CallerFilePath] string here = "")
        {
        // CallerFilePath is the path of this source file when it was compiled. So
        // stubs/cameras.txt must be present beside the source tree when the tests run.
        string file = Path.Combine(Path.GetDirectoryName(here), "..", "stubs", "cameras.txt");
        if (cameras != null)
            {
            file = Path.GetTempFileName();
            File.WriteAllLines(file, cameras);
            }
        // DsiIO reads MEADE_CAMERAS when it is constructed, so the variable has to be set before
        // the new.
        Environment.SetEnvironmentVariable("MEADE_CAMERAS", file);
        return new DsiIO();
        }

    static object Private(DsiIO io, string name)
        {
        // Reads DsiIO's private fields by name. If allImagers or iBuf is renamed, GetField returns
        // null and the tests throw at run time.
        return typeof(DsiIO).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(io);
        }

    static Meade.Imager.AImager Imager(DsiIO io, int index)
        {
        return ((Meade.Imager.AImager[])Private(io, "allImagers"))[index];
        }

    // TakeImage, given 10 s to return; the image's 24-bit pixels, read through iBuf
    static byte[] Take(DsiIO io, int index, out int width, out int height)
        {
        int address = 0, w = 0, h = 0;
        // The out arguments cannot be used inside the lambda, so they go through the locals w and
        // h. A TakeImage that hangs fails the test after 10 s instead of stalling the run.
        Task<bool> take = Task.Run(() => io.TakeImage(index, 1000, out address, out w, out h, 20, 0));
        Assert.True(take.Wait(10000) && take.Result);
        IntPtr buffer = (IntPtr)Private(io, "iBuf");
        // The address is an int, so the explicit cast truncates the pointer and only its low 32
        // bits are compared.
        Assert.Equal(address, (int)buffer.ToInt64());
        // For a 508 x 489 frame this is 248,412 pixels, so at least 745,236 bytes.
        Assert.True((long)malloc_usable_size(buffer) >= w * h * 3);
        byte[] pixels = new byte[w * h * 3];
        Marshal.Copy(buffer, pixels, 0, pixels.Length);
        width = w;
        height = h;
        return pixels;
        }

    [Fact]
    public void FindsTheAttachedCameras()
        {
        Environment.SetEnvironmentVariable("MEADE_CAMERAS", null);
        Assert.Equal(0, new DsiIO().ImagerCount());
        Assert.Equal(3, Attach().ImagerCount());
        }

    [Fact]
    public void SaysWhoEachCameraIsDsiFirst()
        {
        DsiIO io = Attach();
        string name, colour, ccd;
        // Uses & rather than && so that all three calls run and every out string is filled in.
        Assert.True(io.ImagerName(out name, 0) & io.ImagerIsColor(out colour, 0) & io.ImagerCCDNumber(out ccd, 0));
        Assert.Equal(new[] { "DSI Color", "C", "ICX254AK" }, new[] { name, colour, ccd });
        // Colour comes from index 1 and name and CCD from index 2, so two different cameras are
        // checked in one line.
        Assert.True(io.ImagerName(out name, 2) & io.ImagerIsColor(out colour, 1) & io.ImagerCCDNumber(out ccd, 2));
        Assert.Equal(new[] { "LPI", "M", "MT9V011" }, new[] { name, colour, ccd });
        foreach (int index in new[] { 3, -1 })
            {
            // Uses | so every getter runs on the bad index and each must return false and leave
            // its string empty.
            Assert.False(io.ImagerName(out name, index) | io.ImagerIsColor(out colour, index) | io.ImagerCCDNumber(out ccd, index));
            Assert.Equal("", name + colour + ccd);
            }
        }

    [Fact]
    public void ReadsADsiCamerasFacts()
        {
        DsiIO io = Attach();
        double temperature;
        int rawWidth, rawHeight, imgWidth, imgHeight;
        Assert.Equal(new[] { 2, 3 }, new[] { io.ImagerFamily(1), io.ImagerModel(1) });
        Assert.True(io.ImagerTemperature(out temperature, 1));
        Assert.Equal(-4.0, temperature);
        Assert.True(io.ImagerGetFrameSize(0, out rawWidth, out rawHeight, out imgWidth, out imgHeight));
        Assert.Equal(new[] { 537, 505, 508, 489 }, new[] { rawWidth, rawHeight, imgWidth, imgHeight });
        foreach (int index in new[] { 3, -1 })
            {
            Assert.Equal(new[] { -1000, -1000 }, new[] { io.ImagerFamily(index), io.ImagerModel(index) });
            Assert.False(io.ImagerTemperature(out temperature, index));
            // -99 is what a failed temperature read reports.
            Assert.Equal(-99.0, temperature);
            Assert.False(io.ImagerGetFrameSize(index, out rawWidth, out rawHeight, out imgWidth, out imgHeight));
            Assert.Equal(new[] { -1, -1, -1, -1 }, new[] { rawWidth, rawHeight, imgWidth, imgHeight });
            }
        }

    [Fact]
    public void TakeImageGivesTheStretchedFrame()
        {
        DsiIO io = Attach();
        io.SetAutoContrast(0, 0);
        io.SetHighStretch(0, 20000);
        io.SetGamma(0, 1);
        int width, height, rawWidth, rawHeight, rawBytes, imgBytes, paddedWidth, w, h, offsetX, offsetY;
        // The first frame is thrown away and only the second is checked, since a setting shows on
        // the frames after it.
        Take(io, 0, out width, out height);
        byte[] pixels = Take(io, 0, out width, out height);
        // the frame the camera reads out at the exposure, gain and offset TakeImage set
        IntPtr raw, img;
        ((Meade.Imager.DSI)Imager(io, 0)).dsi.GetImage(out raw, out img, out rawWidth, out rawHeight, out rawBytes, out imgBytes, out paddedWidth, out w, out h, out offsetX, out offsetY);
        Assert.Equal(new[] { 508, 489 }, new[] { width, height });
        for (int i = 0; i < width * height; i++)
            {
            // The expected level is the unsigned 16-bit value over the high stretch of 20000,
            // capped at 1. For example, 10000 gives 0.5, which is 127.5, so 127 or 128 pass.
            double level = Math.Min(1, (ushort)Marshal.ReadInt16(img, 2 * i) / 20000.0);
            Assert.InRange(pixels[3 * i], 255 * level - 1, 255 * level + 1);
            Assert.True(pixels[3 * i] == pixels[3 * i + 1] && pixels[3 * i] == pixels[3 * i + 2]);
            }
        int address;
        Assert.False(io.TakeImage(3, 1000, out address, out width, out height, 20, 0));
        Assert.False(io.TakeImage(-1, 1000, out address, out width, out height, 20, 0));
        }

    [Fact]
    public void TakeImageOnEachCameraReturnsItsWholeFrame()
        {
        // the smaller DSI, then the larger, then the LPI
        DsiIO io = Attach();
        int width, height;
        Take(io, 0, out width, out height);
        Take(io, 1, out width, out height);
        Assert.Equal(new[] { 752, 582 }, new[] { width, height });
        Take(io, 2, out width, out height);
        Assert.Equal(new[] { 640, 480 }, new[] { width, height });
        }

    [Fact]
    public void TwoCamerasOfOneNameEachGiveTheirOwnFrame()
        {
        // Both lines have the same kind and name and differ only in the CCD field and sizes. A
        // lookup by name alone would hand the second camera the first one's frame.
        DsiIO io = Attach(new[] { "DSI,DSI,M,A,1,1,20,537,505,508,489,22,12,Normal", "DSI,DSI,M,B,1,1,20,796,596,752,582,30,10,High" });
        int rawWidth, rawHeight, imgWidth, imgHeight, width, height;
        for (int index = 0; index < 2; index++)
            {
            io.ImagerGetFrameSize(index, out rawWidth, out rawHeight, out imgWidth, out imgHeight);
            Take(io, index, out width, out height);
            Assert.Equal(new[] { imgWidth, imgHeight }, new[] { width, height });
            }
        }

    [Fact]
    public void TakeImageRawSetsUpTheDeviceAndReadsItOut()
        {
        DsiIO io = Attach();
        int buffer1, buffer2, rawWidth, imgWidth, imgHeight, offsetX, offsetY;
        Assert.True(io.TakeImageRaw(0, 9999, out buffer1, out buffer2, out rawWidth, out imgWidth, out imgHeight, out offsetX, out offsetY, true, 20, 0));
        Assert.Equal(new[] { 537, 508, 489, 22, 12 }, new[] { rawWidth, imgWidth, imgHeight, offsetX, offsetY });
        Dsi.DsiDevice dsi = ((Meade.Imager.DSI)Imager(io, 0)).dsi;
        IntPtr raw, img;
        int rawHeight, rawBytes, imgBytes, paddedWidth;
        dsi.GetImage(out raw, out img, out rawWidth, out rawHeight, out rawBytes, out imgBytes, out paddedWidth, out imgWidth, out imgHeight, out offsetX, out offsetY);
        // Each buffer is reported as the device's pointer plus one, truncated to int.
        Assert.Equal(new[] { (int)raw.ToInt64() + 1, (int)img.ToInt64() + 1 }, new[] { buffer1, buffer2 });
        // a Normal bus reads out at Normal speed, fastMode or not
        Assert.Equal(Dsi.DsiReadoutMode.Normal, dsi.ReadoutMode);
        Assert.Equal(Dsi.DsiReadoutSpeed.Normal, dsi.ReadoutSpeed);
        dsi = ((Meade.Imager.DSI)Imager(io, 1)).dsi;
        // On index 1 fastMode true gives HighPriority mode and Fast speed. With fastMode false
        // below, speed falls back to Normal.
        io.TakeImageRaw(1, 10000, out buffer1, out buffer2, out rawWidth, out imgWidth, out imgHeight, out offsetX, out offsetY, true, 20, 0);
        Assert.Equal(Dsi.DsiReadoutMode.HighPriority, dsi.ReadoutMode);
        Assert.Equal(Dsi.DsiReadoutSpeed.Fast, dsi.ReadoutSpeed);
        io.TakeImageRaw(1, 10000, out buffer1, out buffer2, out rawWidth, out imgWidth, out imgHeight, out offsetX, out offsetY, false, 20, 0);
        Assert.Equal(Dsi.DsiReadoutSpeed.Normal, dsi.ReadoutSpeed);
        Assert.False(io.TakeImageRaw(3, 1000, out buffer1, out buffer2, out rawWidth, out imgWidth, out imgHeight, out offsetX, out offsetY, true, 20, 0));
        }

    [Fact]
    public void AbortEndsALongExposureOfABusyCamera()
        {
        DsiIO io = Attach();
        int address, width, height;
        Take(io, 0, out width, out height);
        Task.Run(() => io.TakeImage(0, 600000, out address, out width, out height, 20, 0));
        // Waits until the exposure has really started, so the next TakeImage meets a busy camera.
        Assert.True(SpinWait.SpinUntil(() => Imager(io, 0).ImagerStatus != Meade.Imager.AImager.ImagerStatusType.Ready, 5000));
        // A camera still exposing refuses a second TakeImage.
        Assert.False(io.TakeImage(0, 1000, out address, out width, out height, 20, 0));
        Assert.True(io.Abort(0));
        // After the abort, a new exposure must complete within Take's 10 s.
        Take(io, 0, out width, out height);
        Assert.False(io.Abort(3) || io.Abort(-1));
        }

    [Fact]
    public void AutoContrastAndGammaSetHowFramesLook()
        {
        DsiIO io = Attach();
        int width, height;
        // autoContrast 1..10 stretches by the frame's histogram: level 10 blackens its darkest twentieth
        Func<byte[], int> black = pixels => pixels.Count(p => p == 0) / 3;
        int level1 = black(Take(io, 0, out width, out height));
        io.SetAutoContrast(0, 10);
        byte[] level10 = Take(io, 0, out width, out height);
        // This reads as level1 ≤ N/20 < black(level10). For 508 x 489 that is 12,420 pixels.
        Assert.InRange(width * height / 20, level1, black(level10) - 1);
        // a gamma set shows on the frames after it
        io.SetGamma(0, 2);
        Take(io, 0, out width, out height);
        // The byte offset of pixel N/2 + width/2. For 508 x 489 that is 3 x (124,206 + 254) =
        // 373,380.
        int middle = 3 * (width * height / 2 + width / 2);
        Assert.True(Take(io, 0, out width, out height)[middle] > level10[middle]);
        // || stops at the first setter that accepts its index, and any accepted one fails the
        // test.
        Assert.False(io.SetAutoContrast(-1, 0) || io.SetGamma(-1, 1) || io.SetLowStretch(-1, 0) || io.SetHighStretch(3, 0));
        }
    }
