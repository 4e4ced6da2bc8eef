// Runs EfxBoardService as "-console" starts it, against the OTISApp and EtherFax stand-ins in a
// temporary folder, and reads back what they keep there.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MimeTra.Tests
{
	public sealed class Board : IDisposable
	{
		public readonly string Root = Path.Combine(Path.GetTempPath(), "mimetra-" + Guid.NewGuid().ToString("N"));
		public EfxBoardService Service;

		public Board(string settings = "", int channels = 2)
		{
			Directory.CreateDirectory(Otis("meTra:SEND"));
			File.WriteAllText(Otis("resource.ini"), ("ChannelCount=2;Channel0Use=3;Channel1Use=3;" + settings).Replace(';', '\n'));
			Environment.SetEnvironmentVariable("OTIS_ROOT", Otis());
			Environment.SetEnvironmentVariable("ETHERFAX_ROOT", Path.Combine(Root, "etherfax"));
			Environment.SetEnvironmentVariable("ETHERFAX_CHANNELS", channels.ToString());
		}

		public string Otis(params string[] parts)
		{
			return Path.Combine(new[] { Root, "otis" }.Concat(parts).ToArray());
		}

		public void Start(EfxBoardService service = null)
		{
			Service = service ?? new EfxBoardService();
			Service.OnStartConsole(new string[0]);
			WaitFor(() => State().Contains("Status=OK"));
		}

		public void Stop()
		{
			Service.Stop();
			// time for the worker thread to end, and to show a second stop sequence if it ran one
			Thread.Sleep(500);
		}

		public void Dispose()
		{
			if (Service != null)
				Stop();
			try { Directory.Delete(Root, true); }
			catch {}
		}

		// Drops a request into the SEND queue; fields are given as "Name=Value;Name=Value".
		public void Request(string name, string fields)
		{
			File.WriteAllText(Otis("meTra:SEND", name + ".tmp"), fields.Replace(';', '\n'));
			File.Move(Otis("meTra:SEND", name + ".tmp"), Otis("meTra:SEND", name + ".new"));
		}

		// The symbols of a finished record, once it is finished.
		public Dictionary<string, string> Finished(string file)
		{
			WaitFor(() => File.Exists(file));
			return File.ReadAllLines(file).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
		}

		// The first record finished in the RECV queue.
		public Dictionary<string, string> Received()
		{
			WaitFor(() => Directory.Exists(Otis("meTra:RECV")) && Directory.GetFiles(Otis("meTra:RECV"), "*.done").Any());
			return Finished(Directory.GetFiles(Otis("meTra:RECV"), "*.done")[0]);
		}

		public string State()
		{
			return Read(Otis("resource.state"));
		}

		public string Log()
		{
			return Read(Otis("otis.log"));
		}

		public static string Read(string file)
		{
			try { return File.ReadAllText(file); }
			catch (IOException) { return ""; }
		}

		public static void WaitFor(Func<bool> condition, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				Assert.True(DateTime.Now < end, "timed out");
				Thread.Sleep(50);
			}
		}

		// A TIFF page of the given size and resolution, white with a black block.
		public static string Page(string file, int width = 400, int height = 300, float dpiX = 204, float dpiY = 196)
		{
			using (Bitmap page = new Bitmap(width, height, PixelFormat.Format24bppRgb))
			{
				page.SetResolution(dpiX, dpiY);
				using (Graphics g = Graphics.FromImage(page))
				{
					g.Clear(Color.White);
					g.FillRectangle(Brushes.Black, 0, 0, width / 2, height / 2);
				}
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				page.Save(file, ImageFormat.Tiff);
			}
			return file;
		}
	}
}
