// Stand-in for the etherFAX board library EtherFax.FaxServer: there is no fax board or phone line
// here, so the board's channels play out each call in short steps from a folder ($ETHERFAX_ROOT,
// else "etherfax" under the working directory) with $ETHERFAX_CHANNELS channels, else 2. A sent
// document is delivered by copying it into sent/ as <number>-<local id>-<time>.tif; a TIFF dropped
// into inbox/ as <calling>_<called>.tif is received on the first idle receive channel.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using EtherFax.Common;

namespace EtherFax.FaxServer
{
	public delegate void FaxSendEvent(FaxSendEventArgs e);
	public delegate bool FaxReceiveEvent(FaxReceiveEventArgs e);
	public delegate void ChannelStatusEvent(ChannelStatusEventArgs e);

	public class ChannelStatusEventArgs
	{
		public int Channel { get; set; }
		public ChannelState State { get; set; }
	}

	public class FaxSendEventArgs
	{
		public int Channel { get; set; }
		public FaxResult FaxResult { get; set; }
		public int PagesDelivered { get; set; }
		public int ConnectTime { get; set; }
		public int ConnectSpeed { get; set; }
		public string RemoteId { get; set; }
	}

	public class FaxReceiveEventArgs
	{
		public int Channel { get; set; }
		public FaxResult FaxResult { get; set; }
		public string ReceiveFile { get; set; }
		public string CallingNumber { get; set; }
		public string CalledNumber { get; set; }
		public string RoutingInfo { get; set; }
		public string RemoteId { get; set; }
		public int PagesReceived { get; set; }
		public int ConnectTime { get; set; }
		public int ConnectSpeed { get; set; }
	}

	public class FaxChannel
	{
		public object Tag { get; set; }
		public bool Enabled { get; set; }
		public bool SendEnabled { get; set; }
		public bool ReceiveEnabled { get; set; }
		public string LocalId { get; set; }
		public int ToneDetectDigits { get; set; }
		public ChannelState State { get; internal set; }
		public int CurrentPage { get; internal set; }
		public int ConnectTime { get; internal set; }
		public int ConnectSpeed { get; internal set; }
		public string RemoteId { get; internal set; }

		// The settings the board runs with, taken from the ones above by Commit.
		internal bool CanSend, CanReceive;
		internal int Digits;
	}

	public class FaxServer
	{
		const int Step = 250;     // milliseconds a step of a call takes
		const int Speed = 14400;

		public event FaxSendEvent FaxSendEvent;
		public event FaxReceiveEvent FaxReceiveEvent;
		public event ChannelStatusEvent ChannelStatusEvent;

		public string LogFile { get; set; }
		public string LogLevel { get; set; }
		public List<FaxChannel> FaxChannels { get; private set; }

		// Channels busy with a call.
		public int ActiveChannels
		{
			get { return FaxChannels.Count(c => c.State > ChannelState.Idle && c.State < ChannelState.Shutdown); }
		}

		readonly string _root;
		volatile bool _running;

		public FaxServer()
		{
			_root = Environment.GetEnvironmentVariable("ETHERFAX_ROOT");
			if (String.IsNullOrEmpty(_root))
				_root = Path.Combine(Directory.GetCurrentDirectory(), "etherfax");
			int count;
			if (!Int32.TryParse(Environment.GetEnvironmentVariable("ETHERFAX_CHANNELS"), out count))
				count = 2;
			FaxChannels = Enumerable.Range(0, count).Select(i => new FaxChannel { Enabled = true, SendEnabled = true, ReceiveEnabled = true, LocalId = "" }).ToList();
		}

		public void Start()
		{
			Directory.CreateDirectory(Path.Combine(_root, "inbox"));
			Directory.CreateDirectory(Path.Combine(_root, "sent"));
			for (int channel = 0; channel < FaxChannels.Count; channel++)
				SetState(channel, ChannelState.Initializing);
			Commit();
			for (int channel = 0; channel < FaxChannels.Count; channel++)
				SetState(channel, ChannelState.Idle);

			_running = true;
			new Thread(Answer) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			_running = false;
			for (int channel = 0; channel < FaxChannels.Count; channel++)
				SetState(channel, ChannelState.Shutdown);
		}

		public void Commit()
		{
			foreach (FaxChannel c in FaxChannels)
			{
				c.CanSend = c.Enabled && c.SendEnabled;
				c.CanReceive = c.Enabled && c.ReceiveEnabled;
				c.Digits = c.ToneDetectDigits;
			}
		}

		// Checks the job and takes the channel; the call then goes on on its own thread.
		public FaxResult SendFax(ref FaxJob job, int channel)
		{
			try { File.OpenRead(job.SendFile).Dispose(); }
			catch { return FaxResult.FileNotFound; }
			int pages = TiffPages(job.SendFile);
			if (pages == 0)
				return FaxResult.TiffError;
			if (job.DialNumber == null || !job.DialNumber.Any(Char.IsDigit))
				return FaxResult.BadPhone;

			lock (FaxChannels)
			{
				if (channel < 0 || channel >= FaxChannels.Count || !FaxChannels[channel].CanSend || FaxChannels[channel].State != ChannelState.Idle)
					return FaxResult.NoFreeChannel;
				FaxChannels[channel].State = ChannelState.Dialing;
			}

			FaxJob call = job;
			new Thread(() => Send(channel, call, pages)) { IsBackground = true }.Start();
			return FaxResult.OK;
		}

		void Send(int channel, FaxJob job, int pages)
		{
			FaxChannel c = FaxChannels[channel];
			string number = new string(job.DialNumber.Where(Char.IsDigit).ToArray());
			Stopwatch call = Stopwatch.StartNew();
			c.CurrentPage = 0;
			c.RemoteId = number;
			c.ConnectSpeed = Speed;

			Thread.Sleep(Step);
			SetState(channel, ChannelState.Dialing);
			for (int page = 1; page <= pages; page++)
			{
				Thread.Sleep(Step);
				c.CurrentPage = page;
				c.ConnectTime = Seconds(call);
				SetState(channel, ChannelState.Sending);
			}
			Thread.Sleep(Step);
			SetState(channel, ChannelState.Disconnecting);

			FaxSendEventArgs e = new FaxSendEventArgs { Channel = channel, FaxResult = FaxResult.OK, PagesDelivered = pages, ConnectTime = Seconds(call), ConnectSpeed = Speed, RemoteId = number };
			try { File.Copy(job.SendFile, Path.Combine(_root, "sent", number + "-" + job.LocalId + DateTime.Now.ToString("-yyyyMMdd-HHmmss-fff") + ".tif")); }
			catch
			{
				e.FaxResult = FaxResult.FileNotFound;
				e.PagesDelivered = 0;
			}
			// The send event comes before Idle, while the channel still holds the job.
			Raise(() => FaxSendEvent(e));
			c.CurrentPage = 0;
			SetState(channel, ChannelState.Idle);
		}

		// Receives the inbox's faxes while the board runs; a file that can't be read is tried again later.
		void Answer()
		{
			while (_running)
			{
				Thread.Sleep(2 * Step);
				try
				{
					foreach (string file in Directory.GetFiles(Path.Combine(_root, "inbox"), "*.tif").OrderBy(f => f))
					{
						int channel;
						lock (FaxChannels)
						{
							channel = FaxChannels.FindIndex(c => c.CanReceive && c.State == ChannelState.Idle);
							if (channel < 0 || !_running)
								break;
							FaxChannels[channel].State = ChannelState.Disconnecting;
						}
						try { Receive(channel, file); }
						finally { SetState(channel, ChannelState.Idle); }
					}
				}
				catch {}
			}
		}

		void Receive(int channel, string file)
		{
			FaxChannel c = FaxChannels[channel];
			string[] numbers = Path.GetFileNameWithoutExtension(file).Split('_');
			string calling = numbers[0];
			string called = numbers.Length > 1 ? numbers[1] : "";
			Stopwatch call = Stopwatch.StartNew();
			c.RemoteId = calling;
			c.ConnectSpeed = Speed;
			SetState(channel, ChannelState.Disconnecting);

			string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tif");
			File.Copy(file, copy);
			int pages = TiffPages(copy);
			Thread.Sleep(Step * Math.Max(pages, 1));
			FaxReceiveEventArgs e = new FaxReceiveEventArgs
			{
				Channel = channel, FaxResult = pages > 0 ? FaxResult.OK : FaxResult.TiffError, ReceiveFile = copy,
				CallingNumber = calling, CalledNumber = called, RemoteId = calling, PagesReceived = pages,
				RoutingInfo = c.Digits > 0 && called.Length > c.Digits ? called.Substring(called.Length - c.Digits) : called,
				ConnectTime = Seconds(call), ConnectSpeed = Speed
			};
			bool filed = false;
			Raise(() => filed = FaxReceiveEvent(e));
			if (filed)
				File.Delete(file);
			File.Delete(copy);
		}

		// A channel that is shut down stays so until the board starts again.
		void SetState(int channel, ChannelState state)
		{
			lock (FaxChannels)
			{
				if (FaxChannels[channel].State == ChannelState.Shutdown && state != ChannelState.Initializing)
					return;
				FaxChannels[channel].State = state;
			}
			Raise(() => ChannelStatusEvent(new ChannelStatusEventArgs { Channel = channel, State = state }));
		}

		// A handler's fault, or no handler, must not stop the board's threads.
		static void Raise(Action handler)
		{
			try { handler(); }
			catch {}
		}

		static int Seconds(Stopwatch call)
		{
			return (int)Math.Ceiling(call.Elapsed.TotalSeconds);
		}

		// The page count of a TIFF file, 0 for anything else.
		static int TiffPages(string file)
		{
			try
			{
				using (Image image = Image.FromFile(file))
					return image.RawFormat.Equals(ImageFormat.Tiff) ? image.GetFrameCount(FrameDimension.Page) : 0;
			}
			catch { return 0; }
		}
	}
}
