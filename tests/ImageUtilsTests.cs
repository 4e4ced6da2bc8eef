/*
 * Checks ImageUtils against known pages. It covers converting a drawn page to a 1-bit fax image,
 * and the file checks for page count, low resolution, strips and joining. The test pages come from
 * Board.Page and from a TIFF written by hand.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace MimeTra.Tests
{
	public class ImageUtilsTests
	{
		[Fact]
		public void ConvertImageMakesAOneBitFaxPage()
		{
			using (Bitmap page = new Bitmap(1700, 2200, PixelFormat.Format24bppRgb))
			{
				page.SetResolution(200, 200);
				using (Graphics g = Graphics.FromImage(page))
				{
					g.Clear(Color.White);
					g.FillRectangle(Brushes.Black, 0, 0, 850, 1100);
					g.FillEllipse(Brushes.Black, 1000, 1400, 400, 400);
				}

				// Default conversion is expected to give a 1-bit page 1728 wide at 204 by 196 dpi
				// from a 200 dpi source.
				Bitmap fax = ImageUtils.ConvertImage(page);
				Assert.Equal(1728, fax.Width);
				Assert.Equal(2236, fax.Height);
				Assert.Equal(PixelFormat.Format1bppIndexed, fax.PixelFormat);
				Assert.Equal(204, fax.HorizontalResolution);
				Assert.Equal(196, fax.VerticalResolution);
				// the block and the circle's centre are black, the rest white
				Assert.Equal(Color.Black.ToArgb(), fax.GetPixel(400, 500).ToArgb());
				// The circle's centre, 1200,1600 in the source, is looked for at 1220,1626, so the
				// drawing is expected to scale with the page.
				Assert.Equal(Color.Black.ToArgb(), fax.GetPixel(1220, 1626).ToArgb());
				Assert.Equal(Color.White.ToArgb(), fax.GetPixel(1500, 500).ToArgb());
				Assert.Equal(Color.White.ToArgb(), fax.GetPixel(400, 2000).ToArgb());
				// 1050,1450 lies inside the circle's bounding square but outside the circle, so
				// the shape must stay round.
				Assert.Equal(Color.White.ToArgb(), fax.GetPixel(1050, 1450).ToArgb());

				// At 100 dpi the page keeps its size in inches: 1700 × 100 / 200 = 850 and 2200 ×
				// 100 / 200 = 1100.
				Bitmap rescaled = ImageUtils.ConvertImage(page, 100);
				Assert.Equal(new Size(850, 1100), rescaled.Size);
				Assert.Equal(100, rescaled.VerticalResolution);
				Assert.Equal(Color.Black.ToArgb(), rescaled.GetPixel(200, 200).ToArgb());
				Assert.Equal(Color.White.ToArgb(), rescaled.GetPixel(600, 200).ToArgb());
			}
		}

		[Fact]
		public void InspectsAndJoinsImageFiles()
		{
			string folder = Path.Combine(Path.GetTempPath(), "mimetra-" + Guid.NewGuid().ToString("N"));
			string page = Board.Page(Path.Combine(folder, "page.tif"));
			string fine = Tiff(Path.Combine(folder, "fine.tif"), 196);
			string standard = Tiff(Path.Combine(folder, "standard.tif"), 98);
			string wide = Board.Page(Path.Combine(folder, "wide.tif"), 2000, 8);
			string text = Path.Combine(folder, "text.tif");
			File.WriteAllText(text, "not an image");
			try
			{
				Assert.Equal(1, ImageUtils.GetPageCount(page));
				// A file that isn't an image is expected to give 0 pages and not to count as
				// low-res.
				Assert.Equal(0, ImageUtils.GetPageCount(text));

				Assert.False(ImageUtils.IsLowRes(fine));
				Assert.True(ImageUtils.IsLowRes(standard));
				Assert.True(ImageUtils.IsLowRes(wide));
				Assert.False(ImageUtils.IsLowRes(text));

				Assert.True(ImageUtils.IsMultiStrip(page));
				Assert.False(ImageUtils.IsMultiStrip(fine));

				string joined = Path.Combine(folder, "joined.tif");
				// Joining a single file is expected to copy it byte for byte.
				Assert.Equal(1, ImageUtils.JoinImageFiles(new[] { page }, joined, EncoderValue.CompressionCCITT4));
				Assert.Equal(File.ReadAllBytes(page), File.ReadAllBytes(joined));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		// A white 1728x8 1-bit page in one strip at 204 dpi across, written by hand as libgdiplus
		// saves no resolution.
		static string Tiff(string file, int dpiY)
		{
			// The offsets in this table follow from the writes below. 4 + 4 + 2 + 11 × 12 bytes
			// end at 142, and the five ints then fill 142 to 162. So 146 and 154 point at the two
			// resolution pairs and 162 at the pixel rows, 216 bytes each for 1728 bits.
			int[,] tags = { { 256, 3, 1728 }, { 257, 3, 8 }, { 258, 3, 1 }, { 259, 3, 1 }, { 262, 3, 0 }, { 273, 4, 162 },
				{ 278, 3, 8 }, { 279, 4, 216 * 8 }, { 282, 5, 146 }, { 283, 5, 154 }, { 296, 3, 2 } };
			using (BinaryWriter w = new BinaryWriter(File.Create(file)))
			{
				w.Write(0x002A4949);
				w.Write(8);
				w.Write((short)11);
				for (int i = 0; i < 11; i++)
				{
					w.Write((short)tags[i, 0]);
					w.Write((short)tags[i, 1]);
					w.Write(1);
					w.Write(tags[i, 2]);
				}
				foreach (int value in new[] { 0, 204, 1, dpiY, 1 })
					w.Write(value);
				w.Write(new byte[216 * 8]);
			}
			return file;
		}
	}
}
