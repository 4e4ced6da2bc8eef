/*
 * Prepares bitmaps for faxing. ConvertImage rescales an image to the 1728-pixel fax width at
 * 204x196 dpi, or to a requested dpi. It draws into a 24-bit intermediate and then passes that to
 * ConvertPixelFormat, which reduces it to a paletted 1-bit or 8-bit bitmap by blitting through a
 * GDI DIB section. Other methods check image files for low resolution, multiple strips and page
 * count, and JoinImageFiles writes every page of several files into one multipage TIFF. The
 * methods keep no state between calls, and most of them catch exceptions and answer null, false or
 * 0.
 */
using System;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;




using System.Runtime.InteropServices;

namespace MimeTra
{
    public class ImageUtils
    {
        // Constants
        public const int FaxPixelWidth = 1728;

        // Custom Encoders
        private const int DitherImage = 4096; // 1024*4
        private const int InvertImage = 8192; // 1024*8

        #region DLL Wrappers
        /// <summary>
        /// Frees the GDI bitmaps made by GetHbitmap and CreateDIBSection once the managed copy
        /// exists.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll")]
        static extern int InvalidateRect(IntPtr hwnd, IntPtr rect, int bErase);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("gdi32.dll")]
        private static extern int DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
        /// <summary>
        /// When the destination DC holds a paletted DIB, GDI maps each source colour to a palette
        /// entry during the copy, and that is how the pixel depth is reduced.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern int BitBlt(IntPtr hdcDst, int xDst, int yDst, int w, int h, IntPtr hdcSrc, int xSrc, int ySrc, int rop);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint Usage, out IntPtr bits, IntPtr hSection, uint dwOffset);
        #endregion

        #region Constants
        private static int SRCCOPY = 0x00CC0020; /* dest = source                   */
        #endregion

        #region Structures
        /// <summary>
        /// Header fields follow the Win32 BITMAPINFOHEADER order, with a fixed 256-entry colour
        /// table inline, so one struct serves both the 2-colour and the 256-colour palettes.
        /// </summary>
        private struct BITMAPINFO
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public uint[] cols;
        }

        /// <summary>
        /// Uncompressed DIB; the colour table holds literal RGB values rather than palette indices.
        /// </summary>
        private static uint BI_RGB = 0;
        private static uint DIB_RGB_COLORS = 0;

        #endregion


        /// <summary>
        /// A dpi of 0 selects fax mode in the overload below.
        /// </summary>
        public static Bitmap ConvertImage(Bitmap bitmap)
        {
            return ConvertImage(bitmap, 0);
        }

        #region FUNCTION: GetEncoderInfo(string mimeType)
        /// <summary>
        /// Scans the installed GDI+ encoders for an exact MIME string match, for example
        /// "image/tiff", and returns null when none matches.
        /// </summary>
        public static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            int j;
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();

            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                {
                    return encoders[j];
                }
            }
            return null;
        }
        #endregion

        #region FUNCTION: ConvertImage
        /// <summary>
        /// A dpi of 0 or less means fax mode: width 1728, height scaled to keep the page's physical
        /// aspect ratio, and resolution 204x196. A positive dpi scales both axes to that dpi. When
        /// the input already qualifies it is returned as the same object, so disposing one disposes
        /// the other.
        /// </summary>
        public static Bitmap ConvertImage(Bitmap bitmap, int dpi)
        {
            if (dpi <= 0)
            {
                // The input already counts as fax-ready when it is exactly 1728 wide, 1bpp, and
                // its vertical resolution exceeds half the horizontal: 204x196 passes, 204x98
                // fails.
                if ((bitmap.Width == FaxPixelWidth) && (bitmap.VerticalResolution > (bitmap.HorizontalResolution / 2)) && (bitmap.PixelFormat == PixelFormat.Format1bppIndexed))
                {
                    return bitmap;
                }
            }
            else if ((bitmap.VerticalResolution == dpi) && (bitmap.HorizontalResolution == dpi))
            {
                return bitmap;
            }

            try
            {
                Rectangle rectSrc = new Rectangle();
                Rectangle rectDst = new Rectangle();

                rectDst.X = 0;
                rectDst.Y = 0;

                if (dpi <= 0)
                {
                    rectDst.Width = FaxPixelWidth;
                    // Physical height divided by physical width, times 1728. A 2550x3300 page at
                    // 300 dpi is 8.5 by 11 inches, so 11*1728/8.5 gives 2236 rows after
                    // truncation.
                    rectDst.Height = (int)(((bitmap.Height / bitmap.VerticalResolution) * FaxPixelWidth) / ((bitmap.Width / bitmap.HorizontalResolution)));
                }
                else
                {
                    // Resolutions are floats, so this is float arithmetic: 1000 pixels at 200 dpi
                    // rescaled to 100 dpi gives 500.
                    rectDst.Width = (int)(bitmap.Width * dpi / bitmap.HorizontalResolution);
                    rectDst.Height = (int)(bitmap.Height * dpi / bitmap.VerticalResolution);
                }

                rectSrc.X = 0;
                rectSrc.Y = 0;
                rectSrc.Width = bitmap.Width;
                rectSrc.Height = bitmap.Height;

                // A 24-bit target is needed because Graphics.FromImage rejects indexed formats,
                // and bicubic scaling needs intermediate colours to blend.
                Bitmap newImage = new Bitmap(rectDst.Width, rectDst.Height, PixelFormat.Format24bppRgb);
                if (dpi <= 0)
                {
                    // 204x196 is the fine-mode fax resolution that the fax-ready check above
                    // accepts.
                    newImage.SetResolution(204, 196);
                }
                else
                {
                    newImage.SetResolution(dpi, dpi);
                }


                Graphics dest = Graphics.FromImage(newImage);
                dest.InterpolationMode = InterpolationMode.HighQualityBicubic;
                dest.DrawImage(bitmap, rectDst, rectSrc, GraphicsUnit.Pixel);
                dest.Dispose();

                // The 1bpp result is built from a GDI handle rather than from newImage, so the
                // chosen resolution is copied onto it explicitly.
                Bitmap faxImage = ConvertPixelFormat(newImage, 1);
                faxImage.SetResolution(newImage.HorizontalResolution, newImage.VerticalResolution);
                newImage.Dispose();

                return faxImage;
            }
            catch
            {
                // Any failure while scaling or converting yields null instead of an exception.
                return null;
            }
        }
        #endregion

        #region FUNCTION: IsLowRes
        /// <summary>
        /// True when the image is wider than 1728 or its vertical resolution is under half the
        /// horizontal: at 204x98, 98 is less than 102, so true. An unreadable file gives false.
        /// </summary>
        public static bool IsLowRes(string imageFile)
        {
            bool isLowRes = false;


            try
            {
                using (Image im = Image.FromFile(imageFile))
                {
                    if ((im.Width > FaxPixelWidth) || (im.VerticalResolution < (im.HorizontalResolution / 2)))
                    {
                        isLowRes = true;
                    }
                }
            }
            catch
            {
            }
            return isLowRes;
        }
        #endregion

        #region FUNCTION: IsMultiStrip
        public static bool IsMultiStrip(string imageFile)
        {
            bool isMultiStrip = false;


            try
            {
                using (Image im = Image.FromFile(imageFile))
                {
                    int rowsInStrip = im.Height;
                    try
                    {
                        // Tag 278 is TIFF RowsPerStrip, read from its first two bytes as a
                        // little-endian 16-bit value, so bytes 0x64,0x00 give 100. If the tag is
                        // absent, GetPropertyItem throws and rowsInStrip stays at the full height,
                        // which means a single strip.
                        PropertyItem pi = im.GetPropertyItem(278);
                        rowsInStrip = ((pi.Value[1] << 8) | pi.Value[0]);
                    }
                    catch
                    {
                    }
                    isMultiStrip = (rowsInStrip < im.Height);
                }
            }
            catch
            {
            }
            return isMultiStrip;
        }
        #endregion

        #region FUNCTION: GetPageCount
        /// <summary>
        /// Counts frames along the page dimension; an unreadable file yields 0.
        /// </summary>
        public static int GetPageCount(string imageFile)
        {
            int count = 0;

            try
            {
                using (Bitmap b = new Bitmap(imageFile))
                {
                    count = b.GetFrameCount(FrameDimension.Page);
                }
            }
            catch
            {
                count = 0;
            }

            return count;
        }
        #endregion

        #region FUNCTION: JoinImageFiles
        /// <summary>
        /// Returns the number of pages written. A single file is copied as-is, overwriting
        /// outputFile and ignoring encoderValue. Otherwise every page of every file is appended, so
        /// inputs of 2 and 3 pages return 5. Null input, an empty array or any error returns 0.
        /// </summary>
        public static int JoinImageFiles(string[] imageFiles, string outputFile, EncoderValue encoderValue)
        {
            try
            {
                if (imageFiles.Length == 1)
                {
                    File.Copy(imageFiles[0], outputFile, true);
                    return GetPageCount(imageFiles[0]);
                }
                else
                {
                    // The TIFF encoder is the one that supports multiframe saves.
                    ImageCodecInfo ici = ImageUtils.GetEncoderInfo("image/tiff");

                    // b holds the first file's first page and anchors the output; the loop reloads
                    // file 0 as b2, so that file's later pages are still appended.
                    Bitmap b = (Bitmap)System.Drawing.Image.FromFile(imageFiles[0]);
                    System.Drawing.Imaging.EncoderParameters ep;

                    int numAlreadyMerged = 0;
                    ep = new EncoderParameters(2); 
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (int)EncoderValue.MultiFrame);
                    ep.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (int)(encoderValue));
                    for (int iterFilesIndex = 0; iterFilesIndex < imageFiles.Length; iterFilesIndex++)
                    {
                        Bitmap b2 = (Bitmap)System.Drawing.Image.FromFile(imageFiles[iterFilesIndex]);
                        for (int iterFrameIndex = 0; iterFrameIndex < b2.GetFrameCount(FrameDimension.Page); iterFrameIndex++)
                        {
                            b2.SelectActiveFrame(FrameDimension.Page, iterFrameIndex);

                            // The first page must go through Save with MultiFrame to create the
                            // file; every later page is appended with SaveAdd and
                            // FrameDimensionPage.
                            if (numAlreadyMerged == 0)
                            {
                                b.Save(outputFile, ici, ep);
                            }
                            else
                            {
                                ep = new EncoderParameters(2);
                                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (int)EncoderValue.FrameDimensionPage);
                                ep.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (int)(encoderValue));

                                b.SaveAdd(b2, ep);
                            }

                            numAlreadyMerged++;
                        }
                        b2.Dispose();
                    }

                    // Close out the file
                    ep = new EncoderParameters(1);
                    // Flush finalizes the multipage file and must come after the last SaveAdd and
                    // before b is disposed.
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (int)EncoderValue.Flush);
                    b.SaveAdd(ep);

                    b.Dispose();
                    return numAlreadyMerged;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }
        #endregion

        #region FUNCTION: ConvertPixelFormat
        /// <summary>
        /// Only 1 and 8 are handled; any other depth returns null. It copies the source to an
        /// HBITMAP, creates a paletted DIB section, blits between two memory DCs so that GDI maps
        /// the colours, and then builds a managed bitmap from the DIB.
        /// </summary>
        public static Bitmap ConvertPixelFormat(Bitmap b, int bpp)
        {
            switch (bpp)
            {
                case 1:
                case 8:
                    int width = b.Width;
                    int height = b.Height;
           
                    IntPtr hbitmap = b.GetHbitmap();

                    BITMAPINFO bi = new BITMAPINFO();
                    bi.biSize = 40;
                    bi.biWidth = width;
                    // A positive height makes a bottom-up DIB.
                    bi.biHeight = height;
                    bi.biPlanes = 1;
                    bi.biBitCount = (short)bpp;
                    bi.biCompression = BI_RGB;
                    // Rounds the width up to a multiple of 8 and divides by 8 to get bytes per
                    // 1-bit row: a width of 1730 becomes 1736, which is 217 bytes per row.
                    bi.biSizeImage = (uint)(((((width + 7) & 0xFFFFFFF8) * height) / 8));
                    bi.biXPelsPerMeter = 1000000;
                    bi.biYPelsPerMeter = 1000000;
                   

                    // Gives 2 palette entries for 1bpp and 256 for 8bpp.
                    uint ncols = (uint)1 << bpp;
                    bi.biClrUsed = ncols;
                    bi.biClrImportant = ncols;
                    // The array must be exactly 256 long, because ByValArray marshalling with
                    // SizeConst 256 fails on any other length.
                    bi.cols = new uint[256];

                    if (bpp == 1)
                    {
                        // Index 0 is black and index 1 is white; the blit sends each pixel to
                        // whichever of the two it matches more closely.
                        bi.cols[0] = MAKERGB(0, 0, 0);
                        bi.cols[1] = MAKERGB(255, 255, 255);
                    }
                    else
                    {
                        for (int i = 0; i < ncols; i++)
                        {
                            // A linear grey ramp from entry 0 (black) to entry 255 (white).
                            bi.cols[i] = MAKERGB(i, i, i);
                        }
                    }

                    IntPtr bits;
                    IntPtr hbm = CreateDIBSection(IntPtr.Zero, ref bi, DIB_RGB_COLORS, out bits, IntPtr.Zero, 0);
                    // The screen DC serves only as the reference for creating the two compatible
                    // memory DCs.
                    IntPtr hDCSrc = GetDC(IntPtr.Zero);
                    IntPtr bmDC = CreateCompatibleDC(hDCSrc);
                    SelectObject(bmDC, hbitmap);
                    IntPtr memDC = CreateCompatibleDC(hDCSrc);
                    SelectObject(memDC, hbm);
                    BitBlt(memDC, 0, 0, width, height, bmDC, 0, 0, SRCCOPY);
                    
                    // Once the managed bitmap exists, both DCs and both GDI bitmaps are released.
                    Bitmap dest = Bitmap.FromHbitmap(hbm);
                    DeleteDC(bmDC);
                    DeleteDC(memDC);
                    ReleaseDC(IntPtr.Zero, hDCSrc);
                    DeleteObject(hbitmap);
                    DeleteObject(hbm);
                    return dest;

                default:
                    break;
            }
            return null;
        }
        #endregion

        #region FUNCTION: MAKERGB
        /// <summary>
        /// Masks each component to 8 bits, then places b in bits 0-7, r in bits 8-15 and g in bits
        /// 16-23. For example, 255,255,255 gives 0x00FFFFFF, and r=300 becomes 44, shifted to
        /// 0x2C00.
        /// </summary>
        private static uint MAKERGB(int r, int g, int b)
        {
            return (uint)((((b) & 0xff) | (((r) & 0xff) << 8) | (((g) & 0xff) << 16)));
        }
        #endregion
    }
}
