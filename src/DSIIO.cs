/*
 * Lets a caller list the attached cameras, query their properties and per-camera display settings,
 * and capture frames by index. The constructor builds one array slot per device, with DSI devices
 * first and CMos devices after them. Stretch, gamma and auto-contrast settings live in parallel
 * arrays indexed the same way. TakeImage starts an exposure and polls a ready flag that
 * DsiIO_OnNewImage sets when a frame arrives; it can then derive stretch limits from the histogram
 * and copies the 24-bit bitmap into a reused unmanaged buffer whose address it returns as an
 * integer. TakeImageRaw drives the low-level device directly instead.
 */
using System;
using System.Runtime.InteropServices;

namespace DSIIO
    {
    [GuidAttribute("28E54F05-99D3-49de-AB3C-DD0B36D2EC0D")] // Guid does not use uppercase Aa because Visual Basic 6.0 ignores case when considering Guids.  Other languages, e.g. C/C++/CLI use case-sensitivity in Guid definitions.
    public interface IDsiIO
        {
        /// <summary>
        /// Index arguments are zero-based slots in the implementation's imager array, and buffer
        /// outputs are 32-bit integer addresses that the caller reads pixel memory through
        /// directly.
        /// </summary>
        bool TakeImageRaw(int dsiIndex, int iExposure, out Int32 lpBuf1, out Int32 lpBuf2, out Int32 rawWidth, out Int32 imgWidth, out Int32 imgHeight, out Int32 imgOffsetX, out Int32 imgOffsetY, Boolean fastMode, Int32 gain, Int32 offset);
        bool TakeImage(int dsiIndex, int iExposure, out Int32 lpBuf1, out Int32 imgWidth, out Int32 imgHeight, Int32 gain, Int32 offset);
        bool Abort(int dsiIndex);
        bool ImagerName(out string iList, int dsiIndex);
        bool ImagerIsColor(out string iColor, int dsiIndex);
        bool ImagerCCDNumber(out string iCCDNumber, int dsiIndex);
        int ImagerFamily(int dsiIndex);
        int ImagerModel(int dsiIndex);
        bool ImagerTemperature(out double dTemp, int dsiIndex);
        bool ImagerGetFrameSize(int dsiIndex, out int rawWidth, out int rawHeight, out int imgWidth, out int imgHeight);
        int ImagerCount();
        bool SetHighStretch(int dsiIndex, Int32 val);
        bool SetLowStretch(int dsiIndex, Int32 val);
        bool SetGamma(int dsiIndex, double val);
        bool SetAutoContrast(int dsiIndex, Int32 val);
        }

    [GuidAttribute("79E0C391-AD90-4f68-810B-61059DE9D4B4")]
    public class DsiIO : IDsiIO 
        {
        string[] imagerList;
        /// <summary>
        /// Sets the length of every per-imager array below, so any index from 0 to imagerCount - 1
        /// is valid in all of them.
        /// </summary>
        int imagerCount;
        /// <summary>
        /// DSI devices occupy the first slots and CMos devices follow, in the order their device
        /// lists returned them.
        /// </summary>
        Meade.Imager.AImager[] allImagers;
        Meade.Imaging.MeadeImage[] currentImage;
        /// <summary>
        /// TakeImage clears this flag before starting an exposure, and DsiIO_OnNewImage sets it
        /// once the frame is stored in currentImage.
        /// </summary>
        Boolean[] imageReady;

        /// <summary>
        /// Zero means the stored stretch limits are used as they are; 1 to 10 make TakeImage
        /// recompute them through AutoStretch on each capture.
        /// </summary>
        int[] autoContrast;
        int[] lowStretch;
        int[] highStretch;
        double[] gamma;

        // buffer for extracting image from bitmap
        IntPtr iBuf = IntPtr.Zero;
        /// <summary>
        /// Current capacity of iBuf in bytes. It only grows, and one buffer serves all imagers, so
        /// each TakeImage overwrites the data from the previous call.
        /// </summary>
        int iBufSize = 0;

        public DsiIO()
            {
            imagerList = Dsi.Util.GetDeviceNames();
            // These two temporary imagers only supply device lists and are disposed before the
            // real per-device imagers are created.
            Meade.Imager.AImager tmp1 = new Meade.Imager.DSI();
            string[] tmpDevList = tmp1.ImagerList();
            Meade.Imager.AImager tmp2 = new Meade.Imager.CMos();
            string[] tmpDevList2 = tmp2.ImagerList();
            tmp1.Dispose();
            tmp2.Dispose();

            // Calculate count of all imagers and make room for each
            imagerCount = tmpDevList.Length + tmpDevList2.Length;
            allImagers = new Meade.Imager.AImager[imagerCount];
            currentImage = new Meade.Imaging.MeadeImage[imagerCount];
            imageReady = new Boolean[imagerCount];
            autoContrast = new int[imagerCount];
            lowStretch = new int[imagerCount];
            highStretch = new int[imagerCount];
            gamma = new double[imagerCount];
            // create all DSI imagers
            for (int i = 0; i < tmpDevList.Length; i++)
                {
                // In this loop the slot index equals the position in the DSI device list.
                allImagers[i] = new Meade.Imager.DSI();
                allImagers[i].InitImager(tmpDevList[i]);
                allImagers[i].OnNewImage += new Meade.Imager.AImager.ImageHandler(DsiIO_OnNewImage);
                autoContrast[i] = 1; // Auto stretch on
                lowStretch[i] = 0;
                // The default high stretch is the top of a 16-bit range (65535), while CMos slots
                // below use 255.
                highStretch[i] = 65535;
                gamma[i] = 0.8;
                }
            // create all CMOS imagers
            for (int i = tmpDevList.Length; i < imagerCount; i++)
                {
                allImagers[i] = new Meade.Imager.CMos();
                // Shifts the index back into the CMos list: with 2 DSI and 1 CMos device,
                // imagerCount is 3 and slot 2 takes tmpDevList2[0].
                allImagers[i].InitImager(tmpDevList2[i-tmpDevList.Length]);
                // Every imager reports to the same handler, which tells them apart by comparing
                // the sender with each slot.
                allImagers[i].OnNewImage += new Meade.Imager.AImager.ImageHandler(DsiIO_OnNewImage);
                autoContrast[i] = 1; // Auto stretch on
                lowStretch[i] = 0;
                highStretch[i] = 255;
                gamma[i] = 0.8;
                }
            }

        public Boolean ImagerName(out string ilist, int num)
            {
            if (num >= 0 && num < imagerCount)
                {
                ilist = allImagers[num].Name;
                return true;
                }
            else
                {
                ilist = "";
                return false;
                }
            }

        public Boolean ImagerIsColor(out string ilist, int num)
            {
            if (num >= 0 && num < imagerCount)
                {
                if (allImagers[num].IsColor)
                    {
                    // The colour flag is returned as "C", and a monochrome imager as "M".
                    ilist = "C";
                    }
                else
                    {
                    ilist = "M";
                    }
                return true;
                }
            else
                {
                ilist = "";
                return false;
                }
            }

        public Boolean ImagerCCDNumber(out string ilist, int num)
            {
            if (num >= 0 && num < imagerCount)
                {
                ilist = allImagers[num].CCDNumber;
                return true;
                }
            else
                {
                ilist = "";
                return false;
                }
            }

        public int ImagerFamily(int dsiIndex)
            {
            if (dsiIndex < 0 || dsiIndex >= imagerCount)
                 {
                // -1000 is the result for an index outside the imager array.
                return -1000;
                }
            else
                {
                // Casts the slot to DSI to reach its low-level device object, which holds the
                // family and model values.
                Dsi.DsiDevice dsiTmp = ((Meade.Imager.DSI)allImagers[dsiIndex]).dsi;
                return dsiTmp.ImagerFamily;
                }
            }

        public int ImagerModel(int dsiIndex)
            {
            if (dsiIndex < 0 || dsiIndex >= imagerCount)
                {
                return -1000;
                }
            else
                {
                Dsi.DsiDevice dsiTmp = ((Meade.Imager.DSI)allImagers[dsiIndex]).dsi;
                return dsiTmp.ImagerModel;
                }
            }

        public bool ImagerTemperature(out double dtemp, int dsiIndex)
            {
                if (dsiIndex < 0 || dsiIndex >= imagerCount)
                {
                    // An out-of-range index gives -99.0 together with false.
                    dtemp = -99.0;
                    return false;
                }
                else
                {
                    Dsi.DsiDevice dsiTmp = ((Meade.Imager.DSI)allImagers[dsiIndex]).dsi;
                    dtemp = dsiTmp.Temp;
                    return true;
                }
            }

        public Boolean ImagerGetFrameSize(int dsiIndex, out int rawWidth, out int rawHeight, out int imgWidth, out int imgHeight)
            {
            if (dsiIndex < 0 || dsiIndex >= imagerCount)
                {
                rawWidth = -1;
                rawHeight = -1;
                imgWidth = -1;
                imgHeight = -1;
                return false;
                }
            else
                {
                Dsi.DsiDevice dsiTmp = ((Meade.Imager.DSI)allImagers[dsiIndex]).dsi;
                rawWidth = dsiTmp.RawWidth;
                rawHeight = dsiTmp.RawHeight;
                imgWidth = dsiTmp.ImgWidth;
                imgHeight = dsiTmp.ImgHeight;
                return true;
                }
            }

        public bool Abort(int dsiIndex)
            {
            if (dsiIndex >= 0 && dsiIndex < imagerCount)
                {
                allImagers[dsiIndex].AbortImaging();
                return true;
                }
            else
                {
                return false;
                }
            }

        public unsafe bool TakeImage(int dsiIndex, int iExposure, out Int32 lpBuf1, out int imgWidth, out int imgHeight, int gain, int offset)
            {
            // Initialize
            lpBuf1 = 0;
            imgWidth = 0;
            imgHeight = 0;
            if (dsiIndex < 0 || dsiIndex >= imagerCount)
                {
                return false;
                }
            // Outputs were zeroed first, so every early false return leaves width, height and
            // address at 0.
            Meade.Imager.AImager theImager = allImagers[dsiIndex];
            // An imager that is not Ready gets no new exposure, and the call returns false.
            if (theImager.ImagerStatus != Meade.Imager.AImager.ImagerStatusType.Ready)
                {
                return false;
                }
            // Configure the imager
            theImager.ExposureTime = ((double)iExposure) / 10000;
            theImager.Gain = ((double)gain) / 100;
            theImager.Offset = ((double)offset) / 100;
            // Take the image.  Convert the bitmap to an IntPtr, and make bitmap and IntPtr accessibe to calling function so the memory won't be garbage collected
            imageReady[dsiIndex] = false;
            theImager.BeginImaging(false);
            // Blocks the calling thread, checking every 100 ms, until DsiIO_OnNewImage marks this
            // index ready.
            while (! imageReady[dsiIndex])
                {
                System.Threading.Thread.Sleep(100);
                }
            theImager.ColorBalNextImage = true; // color balance the next frame
            theImager.Gamma = gamma[dsiIndex];
            // With autoContrast at 0 the stored stretch limits are applied to the frame; 1..10 first
            // sets them from the frame's histogram.
            if (autoContrast[dsiIndex] != 0)
                {
                AutoStretch(currentImage[dsiIndex], dsiIndex);
                }
            // Use supplied stretch
            currentImage[dsiIndex].HiStretch = highStretch[dsiIndex];
            currentImage[dsiIndex].LoStretch = lowStretch[dsiIndex];
            System.Drawing.Bitmap tmpFrame = currentImage[dsiIndex].TheBitmap;
            // Determine the width of the image (with padding)
            imgWidth = currentImage[dsiIndex].Width;
            imgHeight = currentImage[dsiIndex].Height;
            // Extract pointer to image data contained in bitmap
            System.Drawing.Imaging.BitmapData bitmapData = tmpFrame.LockBits(
                new System.Drawing.Rectangle(0, 0, currentImage[dsiIndex].Width, currentImage[dsiIndex].Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            // Scan0 is reinterpreted as int pointers so the copy moves four bytes per step.
            IntPtr ptr = bitmapData.Scan0;
            int* source = (int*)(ptr.ToPointer());
            // Allocate memory and copy source to threshold buffer
            if (iBufSize < imgWidth * imgHeight * 3)
                {
                Marshal.FreeHGlobal(iBuf);
                iBufSize = imgWidth * imgHeight * 3;
                iBuf = Marshal.AllocHGlobal(iBufSize);
                }
            int* dest = (int*)(iBuf.ToPointer());
            // Copy source into dest.  Reduce from Bytes to Integers using single loop (mult by 4).
            for (int i = 0; i < (imgWidth * imgHeight * 3 / 4); i++)
                {
                dest[i] = source[i];
                }
            // Unlock memory
            tmpFrame.UnlockBits(bitmapData);
            // Convert imgBuf to an integer address
            lpBuf1 = (Int32)dest;
            return true;
            }

        public Boolean TakeImageRaw(int dsiIndex, int iExposure, out Int32 lpBuf1, out Int32 lpBuf2, out Int32 rawWidth, out int imgWidth, out int imgHeight, out int imgOffsetX, out int imgOffsetY, Boolean fastMode, int gain, int offset)
            {
            // Initialize
            rawWidth = 0;
            lpBuf1 = 0;
            lpBuf2 = 0;
            imgOffsetX = 0;
            imgOffsetY = 0;
            imgWidth = 0;
            imgHeight = 0;
            if (dsiIndex < 0 || dsiIndex >= imagerCount)
            {
                return false;
            }
            // This path bypasses BeginImaging and the ready flag, and sets the low-level device up
            // directly.
            Dsi.DsiDevice dsiTmp = ((Meade.Imager.DSI)allImagers[dsiIndex]).dsi;
            try
            {
                // Setup the imager for the image then use low-level calls to capture the image and save the pointer
                dsiTmp.ExposureTime = (uint)iExposure;
                // Exposures of 10000 or more use the HighPriority readout mode, and shorter ones
                // use Normal.
                if (iExposure >= 10000)
                {
                    dsiTmp.ReadoutMode = Dsi.DsiReadoutMode.HighPriority;
                }
                else
                {
                    dsiTmp.ReadoutMode = Dsi.DsiReadoutMode.Normal;
                }
                // Fast readout is chosen only when the caller asks for fastMode and the bus
                // reports High speed.
                if (dsiTmp.BusSpeed == Dsi.DsiBusSpeeds.High && fastMode)
                {
                    dsiTmp.ReadoutSpeed = Dsi.DsiReadoutSpeed.Fast;
                }
                else
                {
                    dsiTmp.ReadoutSpeed = Dsi.DsiReadoutSpeed.Normal;
                }
                dsiTmp.Gain = (uint)gain;
                dsiTmp.Offset = (uint)offset;
                dsiTmp.NormalModeReadoutDelay = 20;
                dsiTmp.VddMode = Dsi.DsiVddMode.Normal;
                dsiTmp.FlushMode = Dsi.DsiFlushMode.Normal;
                int imgBufferByteCount; // Not used. 
                int rawHeight, rawBufferByteCount, imgWidthWithPadding;
                IntPtr rawImageData, imgBuffer;
                // GetImage fills the raw and processed buffer pointers and the frame geometry. The
                // byte counts, padded width and raw height are not passed back to the caller.
                dsiTmp.GetImage(out rawImageData, out imgBuffer, out rawWidth, out rawHeight, out rawBufferByteCount, out imgBufferByteCount, out imgWidthWithPadding, out imgWidth, out imgHeight, out imgOffsetX, out imgOffsetY);
                // Both returned addresses are the buffer pointers plus one, whichever bus speed
                // branch below runs.
                lpBuf1 = (Int32)rawImageData + 1;
                if (dsiTmp.BusSpeed == Dsi.DsiBusSpeeds.Normal)
                {
                    lpBuf2 = (Int32)imgBuffer + 1;
                    lpBuf1 = (Int32)rawImageData + 1;
                }
                else
                {
                    lpBuf2 = (Int32)imgBuffer + 1;
                    lpBuf1 = (Int32)rawImageData + 1;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return true;
            }

        public int ImagerCount()
            {
            return imagerCount;
            }

        /// <summary>
        /// The stored value takes effect on the next TakeImage. While auto contrast is nonzero,
        /// AutoStretch can overwrite it during that capture.
        /// </summary>
        public bool SetHighStretch(int dsiIndex, Int32 val)
            {
                if (dsiIndex >= 0 && dsiIndex < imagerCount) {
                    highStretch[dsiIndex] = val;
                    return true;
                }
                return false;
            }

        public bool SetLowStretch(int dsiIndex, Int32 val)
            {
                if (dsiIndex >= 0 && dsiIndex < imagerCount)
                {
                    lowStretch[dsiIndex] = val;
                    return true;
                }
                return false;
            }

        /// <summary>
        /// The gamma is copied onto the imager during the next TakeImage.
        /// </summary>
        public Boolean SetGamma(int dsiIndex, double val)
            {
                if (dsiIndex >= 0 && dsiIndex < imagerCount)
                {
                    gamma[dsiIndex] = val;
                    return true;
                }
                return false;
            }

        /// <summary>
        /// Values other than 0 through 10 still call AutoStretch, but no case matches, so both
        /// pixel-count thresholds stay 0.
        /// </summary>
        public Boolean SetAutoContrast(int dsiIndex, Int32 val)
            {
                if (dsiIndex >= 0 && dsiIndex < imagerCount)
                {
                    autoContrast[dsiIndex] = val;
                    return true;
                }
                return false;
            }

        /// <summary>
        /// Runs when a frame arrives and finds the sender's slot by reference comparison against
        /// allImagers.
        /// </summary>
        private void DsiIO_OnNewImage(object Imager, Meade.Imager.ImageEventArgs imageRef)
            {
            // Get index of current imager
            Int32 tmpIndex = 0;
            for (Int32 i = 0; i < allImagers.Length; i++)
                {
                // When nothing matches, index 0 receives the frame.
                if (allImagers[i] == Imager)
                    {
                    tmpIndex = i;
                    break;
                    }
                }
            // Make the image available
            currentImage[tmpIndex] = imageRef.theImage;
            imageReady[tmpIndex] = true;
            }

        /// <summary>
        /// Builds a mono histogram of the frame and sets lowStretch and highStretch to the bins
        /// where the cumulative pixel count from each end first exceeds a threshold chosen by the
        /// auto-contrast level.
        /// </summary>
        protected void AutoStretch(Meade.Imaging.MeadeImage image, Int32 dsiIndex)
            {
            Int32 ll = 0;
            Int32 hl = 0;
            // Generate histogram
            Meade.Imaging.Histogram histogram = new Meade.Imaging.Histogram();
            histogram.InitProcess();
            histogram.ProcessImage(ref image, null);
            // Levels 5 to 10 scale the low threshold with frame size, at 5% of all pixels; levels
            // 1 to 4 use fixed counts. For 640x480 (307200 pixels), level 10 gives ll = hl =
            // 15360, and level 6 gives ll = 15360 and hl = 3840.
            Int32 totalPixels = (image.Width * image.Height);
            // Assign left (low) limit based on user selection
            switch (autoContrast[dsiIndex])
                {
                case 10:
                    ll = totalPixels / 20;
                    hl = totalPixels / 20;
                    break;
                case 9:
                    ll = totalPixels / 20;
                    hl = totalPixels / 30;
                    break;
                case 8:
                    ll = totalPixels / 20;
                    hl = totalPixels / 40;
                    break;
                case 7:
                    ll = totalPixels / 20;
                    hl = totalPixels / 60;
                    break;
                case 6:
                    ll = totalPixels / 20;
                    hl = totalPixels / 80;
                    break;
                case 5:
                    ll = totalPixels / 20;
                    hl = 1600;
                    break;
                case 4:
                    ll = 100;
                    hl = 800;
                    break;
                case 3:
                    ll = 100;
                    hl = 400;
                    break;
                case 2:
                    ll = 100;
                    hl = 200;
                    break;
                case 1:
                    ll = 100;
                    hl = 100;
                    break;
                }
            // Running total of pixels counted so far from the current end of the histogram.
            Int32 cp = 0;

            // Process low level
            for (int i = 1; i < histogram.MonoTable.Length; i++)
                {
                cp = cp + histogram.MonoTable[i];
                if (cp > ll)
                    {
                    lowStretch[dsiIndex] = i;
                    break;
                    }
                }
            // The running total is reset so the high limit counts only from the top bin downward.
            cp = 0;
            // Process high level
            for (int i=histogram.MonoTable.Length - 1; i > 0; i--)
                {
                cp = cp + histogram.MonoTable[i];
                if (cp > hl)
                    {
                    highStretch[dsiIndex] = i;
                    break;
                    }
                }
            }
        }
    }
