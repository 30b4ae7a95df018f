// The caller: lists the attached cameras, takes an image with each, and reads the first camera's facts
// and one raw frame from it.
using System;
using DSIIO;

class Program
    {
    static void Main()
        {
        DsiIO io = new DsiIO();
        Console.WriteLine("Cameras: " + io.ImagerCount());
        for (int i = 0; i < io.ImagerCount(); i++)
            {
            string name, colour, ccd;
            int address, width, height;
            io.ImagerName(out name, i);
            io.ImagerIsColor(out colour, i);
            io.ImagerCCDNumber(out ccd, i);
            // The exposure argument is 1000 here; the tests use 600000 for a long exposure. Width,
            // height and the pixel address are filled in by the call and printed whether or not it
            // succeeded.
            bool taken = io.TakeImage(i, 1000, out address, out width, out height, 20, 0);
            Console.WriteLine("{0}: {1}, colour {2}, CCD {3}; image taken {4}: {5} x {6} at 0x{7:X8}", i, name, colour, ccd, taken, width, height, address);
            }
        // With no cameras attached, ImagerCount is 0 and both blocks are skipped. The index-0
        // calls below would otherwise fail and fill in -99 or -1.
        if (io.ImagerCount() > 0)
            {
            double temperature;
            int rawWidth, rawHeight, imgWidth, imgHeight, buffer1, buffer2, offsetX, offsetY;
            io.ImagerTemperature(out temperature, 0);
            io.ImagerGetFrameSize(0, out rawWidth, out rawHeight, out imgWidth, out imgHeight);
            Console.WriteLine("0: family {0}, model {1}, {2} C, raw {3} x {4}, image {5} x {6}", io.ImagerFamily(0), io.ImagerModel(0), temperature, rawWidth, rawHeight, imgWidth, imgHeight);
            // This call overwrites rawWidth, which ImagerGetFrameSize filled in above.
            bool taken = io.TakeImageRaw(0, 1000, out buffer1, out buffer2, out rawWidth, out imgWidth, out imgHeight, out offsetX, out offsetY, true, 20, 0);
            Console.WriteLine("0: raw frame taken {0}: raw width {1}, image {2} x {3} at {4}, {5}; buffers 0x{6:X8}, 0x{7:X8}", taken, rawWidth, imgWidth, imgHeight, offsetX, offsetY, buffer1, buffer2);
            }
        }
    }
