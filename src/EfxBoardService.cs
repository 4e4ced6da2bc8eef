using System;
using System.Threading;
using System.Drawing.Imaging;
using System.ServiceProcess;
using System.IO;
using System.ComponentModel;

using OTISApp;
using EtherFax.Common;
using EtherFax.FaxServer;

namespace MimeTra
{
	/// <summary>
	/// Windows service that bridges the etherFAX board to the OTIS task queues: a worker thread
	/// pulls outbound requests from the SEND queue, board events fill and close queue records, and
	/// channel state is written to the resource symbols.
	/// </summary>
	public class EfxBoardService : ServiceBase
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			// 
			// EfxBoardService
			// 
			this.ServiceName = "Service1";
		}

		#endregion

		public bool Stopped
		{
			get
			{
				// Counts as stopped only once the stop event is set and the worker is not inside
				// CheckQueue, so OnStop does not tear down the board mid-send.
				return _stop.WaitOne(0) && !_busy;
			}
		}

		public EfxBoardService()
		{
			InitializeComponent();
		}

		protected override void OnStart(string[] args)
		{
			_stop = new ManualResetEvent(false);
			_busy = false;
			_shutdown = false;

			// The service name comes from the executable file name, so renaming the exe changes
			// the OTIS identity and the queue names derived from it.
			_serviceName = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location);
			_serviceGroup = "FAX";

			// Connect must run before the board starts, because ConfigureChannels and the event
			// handlers all return early while _otis is null.
			Connect();

			PutLog(LogLevel.Debug, "Service started: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

			_fax = new FaxServer();
			_fax.FaxSendEvent += new FaxSendEvent(SendEventHandler);
			_fax.FaxReceiveEvent += new FaxReceiveEvent(ReceiveEventHandler);
			_fax.ChannelStatusEvent += new ChannelStatusEvent(ChannelStatusEventHandler);

			_fax.LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "etherFAX\\mimetra.log");
			_fax.LogLevel = "INFO";

			_fax.Start();
			// Channel settings are applied only after Start, since they are written onto the
			// channel list the running server exposes.
			ConfigureChannels();

			try
			{
				// Falls back to 1 when the stored EventNumber symbol is missing or not numeric,
				// because Parse then throws and the catch keeps the default.
				_eventNumber = 1;
				_eventNumber = Int64.Parse(_otis.GetSymbol(_res + (int)GID.GID_RES, "EventNumber"));
			}
			catch {}

			// create and start a worker thread that periodically checks the OTIS queues for work to do
			Thread th = new Thread(new ThreadStart(this.ServiceThread));
			th.Start();
		}

		public void OnStartConsole(string[] args)
		{
			OnStart(args);
		}

		protected override void OnStop()
		{
			PutLog(LogLevel.Debug, "Service stop requested");

			// signal the worker thread to shutdown
			_stop.Set();

			// don't exit until the worker thread, or 'timeout' occurs
			int wait = 0;
			// Waits at most 60 one-second polls (about a minute) for the worker, then stops the
			// board whether or not it has finished.
			while (wait++ < 60 && !Stopped)
				Thread.Sleep(1000);

			if (_fax != null)
				_fax.Stop();

			ShutdownChannels();

			PutLog(LogLevel.Debug, "Service stopped");
			// Disconnect runs last because ShutdownChannels and the log calls above still need the
			// OTIS connection.
			Disconnect(0);
		}

		// Connect to OTIS task queue
		private int Connect()
		{
			int result = 0;

			try
			{
				if (_otis == null)
					_otis = new OTISApp.Client();

				if (_otis != null)
					result = _otis.OpenConnection("", _serviceName, _serviceGroup, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), "", "");
				else
					result = -2203;   // OTIS client not available

				if (result >= 1)
				{
					string qName = "";
					int instance = 0;

					// Drops the first two characters of the service name; a name shorter than two
					// characters throws here and the catch reports -1.
					string deviceName = _serviceName.Substring(2);  // remove the object type prefix

					_send = _otis.Open("Rule", deviceName + ":SEND", "", ref instance, ref qName);
					_receive = _otis.Open("Rule", deviceName + ":RECV", "", ref instance, ref qName);

					PutLog(LogLevel.Info, "Outbound queue: " + deviceName + ":SEND, handle: " + _send);
					PutLog(LogLevel.Info, "Inbound queue: " + deviceName + ":RECV, handle: " + _receive);

					// A negative SEND handle is an OTIS error code, so the connection is dropped
					// and passed along with that code.
					if (_send < 0)
						Disconnect(_send);

					else
					{
						// A positive resource handle is offset by GID_RES before use, so later
						// reads of _res + GID_RES add the offset on top of an already offset
						// handle.
						_res = Utility.IntVal(_otis.GetProperty((int)GID.GID_RES, "RscHandle"));
						if (_res > 0)
							_res += (int)GID.GID_RES;
						else if (_res == 0)
							Disconnect(-1451);   // no resource
					}
				}
			}
			catch
			{
				result = -1;   // PRIRIMEX is not installed
			}

			return result;
		}

		private void Disconnect(int result)
		{
			try
			{
				if (_otis != null)
				{
					PutStatus("Shutting Down", "");

					if (_receive > 0)
					{
						_otis.Close(_receive, "");
						_receive = 0;
					}
					if (_send > 0)
					{
						_otis.Close(_send, "");
						_send = 0;
					}
					_otis.CloseConnection(0);
					_otis = null;
				}
			}
			catch {}
		}

		private void ChannelStatusEventHandler(ChannelStatusEventArgs e)
		{
			UpdateChannelStatus(e.Channel, e.State);
		}

		private void SendEventHandler(FaxSendEventArgs e)
		{
			PutLog(LogLevel.Debug, String.Format("[{0}] Send event: {1}", e.Channel, e.FaxResult.ToString()));

			// Board events can arrive before connecting or after disconnecting, and with any
			// channel number, so they are ignored unless the connection is up and the index is in
			// range.
			if (_otis == null || e.Channel < 0 || e.Channel >= _fax.FaxChannels.Count)
				return;

			try
			{
				if (_fax.FaxChannels[e.Channel].Tag != null)
				{
					FaxJobInfo jobInfo = (FaxJobInfo)_fax.FaxChannels[e.Channel].Tag;

					// Only files this service created by joining several TIFFs are deleted; a
					// single caller-supplied file is left alone.
					if (jobInfo.DeleteWhenDone)
					{
						try { File.Delete(jobInfo.Job.SendFile); }
						catch {}
					}

					UpdateFaxStatus(jobInfo.Id, e.FaxResult, e);
					// The finished job leaves the channel, so later states and events don't show it.
					_fax.FaxChannels[e.Channel].Tag = null;
				}
			}
			catch {}
		}

		private bool ReceiveEventHandler(FaxReceiveEventArgs e)
		{
			PutLog(LogLevel.Debug, String.Format("[{0}] Receive event: {1}", e.Channel, e.FaxResult.ToString()));

			if (_otis == null || e.Channel < 0 || e.Channel >= _fax.FaxChannels.Count)
				return false;

			try
			{
				// A positive Next value is a new record handle taken from the RECV queue; zero or
				// a negative status code means the fax is not filed and false goes back to the
				// board.
				int dcf = Utility.IntVal(_otis.GetSymbol(_receive, "Next"));
				if (dcf > 0)
				{
					// The board thread and the worker both take numbers, so each takes its own
					// atomically.
					long eventNumber = Interlocked.Increment(ref _eventNumber);
					_otis.PutSymbol(dcf, "Event", (eventNumber - 1).ToString(), "");
					// The event counter is persisted after every use so numbering continues after
					// a restart.
					_otis.PutSymbol(_res + (int)GID.GID_RES, "EventNumber", eventNumber.ToString(), "");

					_otis.PutSymbol(dcf, "ServerName", _serviceName.Substring(2), "");
					_otis.PutSymbol(dcf, "Channel", e.Channel.ToString(), "");
					string timeStamp = _otis.GetSymbol(_res + (int)GID.GID_RES, "TimeStamp");
					_otis.PutSymbol(dcf, "DateTime", timeStamp, "");

					_otis.AddSymbol(dcf, "Files", e.ReceiveFile, "");
					_otis.PutSymbol(dcf, "DID", e.RoutingInfo, "");
					_otis.PutSymbol(dcf, "ToFaxNum", e.CalledNumber, "");
					_otis.PutSymbol(dcf, "FromFaxNum", e.CallingNumber, "");
					_otis.PutSymbol(dcf, "CSID", e.RemoteId, "");

					UpdateFaxStatus(dcf, e.FaxResult, e);
					// The received image is deleted right after its path is added to Files, so the
					// queue side must have consumed or copied it by then.
					try { File.Delete(e.ReceiveFile); }
					catch {}
					return true;
				}
			}
			catch {}

			return false;
		}

		// Worker thread function
		private void ServiceThread()
		{
			PutLog(LogLevel.Debug, "Service thread started");
			PutStatus("Checking Queues", "");
			_otis.PutSymbol(_res + (int)GID.GID_RES, "Status", "OK");

			// loop until the 'stop' event is signaled, or 2 seconds pass
			while (true)
			{
				// Each pass waits two seconds on the stop event; a signal ends the loop at once
				// instead of after the full wait.
				if (_stop.WaitOne(2000))
					break;

				// _busy tells OnStop that a queue pass is in progress and the board is still
				// needed.
				_busy = true;
				try
				{
					// A stop asked for just after the wait is seen here, before the board is used.
					if (!_stop.WaitOne(0))
						CheckQueue();
				}
				catch {}
				_busy = false;
			}

			PutLog(LogLevel.Debug, "Service thread shutdown");

			// When the loop ends from ERRSHUTDOWN, the worker runs the stop sequence itself and
			// then asks the service controller to stop; a stop that came through OnStop is left
			// to it.
			if (_shutdown)
			{
				OnStop();
				Stop();
			}
		}

		// Get records from the request queue and process them
		private void CheckQueue()
		{
			// Requests are taken only while at least one channel is inactive, so a fully busy
			// board leaves work in the queue.
			while (_fax.ActiveChannels < _fax.FaxChannels.Count)
			{
				int status = Utility.IntVal(_otis.GetSymbol(_send, "Next", ""));
				// OTIS returns a record handle when positive, and a status code from PRIRIMEXFax
				// when zero or negative, which ends the pass.
				if (status > 0)
				{
					string actions = _otis.GetSymbol(status, "Actions");
					if (!String.IsNullOrEmpty(actions))
					{
						switch (actions)
						{
							case "SendImage":
								SendFax(status);
								break;
						 
							default:
								// Any action other than SendImage goes back to OTIS for
								// processing, keyed by FaxKey.
								_otis.Process(status, "Actions", actions, "", "FaxKey");
								break;
						}
					}
				}
				else
				{
					CheckStatus(status);
					break;
				}

				// small delay before resuming check of queues
				Thread.Sleep(100);
			}
		}

		// Respond to queue status values
		private void CheckStatus(int status)
		{
			switch (status)
			{
				case PRIRIMEXFax.ERRRESTART:  // Queues Reinitializing
					Disconnect(0);
					// On ERRRESTART the connection is rebuilt, which gives new SEND, RECV and
					// resource handles.
					Connect();
					break;

				case PRIRIMEXFax.ERRSHUTDOWN:  // Application Shutdown
					_shutdown = true;
					_stop.Set();  // signal the worker thread to shutdown
					break;

				case PRIRIMEXFax.ERRNEWSERVERS:  // Resource Changed
					_res = Utility.IntVal(_otis.GetProperty((int)GID.GID_RES, "RscHandle"));
					if (_res > 0)
						_res += (int)GID.GID_RES;
					break;

				case PRIRIMEXFax.ERRCHKLOAD:  // Load Factor
					_otis.GetSymbol(_send, "Count", "");
					break;

				case PRIRIMEXFax.ERRCHKSTATUS:
				case PRIRIMEXFax.ERRNOTINUSE:
				case PRIRIMEXFax.ERRNOTSCHEDULED:
				case PRIRIMEXFax.ERRNONEWAITING:
					PutStatus(_fax.ActiveChannels > 0 ? "Running" : "Idle", "");
					break;
			}
		}

		// Send a fax
		private bool SendFax(int dcf)
		{
			// Stays Unknown if no channel is enabled, send-capable and idle, so the request is
			// then closed as failed with status HangUp.
			FaxResult result = FaxResult.Unknown;
			FaxJob faxJob = null;

			try
			{
				long eventNumber = Interlocked.Increment(ref _eventNumber);
				_otis.PutSymbol(dcf, "Event", (eventNumber - 1).ToString(), "");
				_otis.PutSymbol(_res + (int)GID.GID_RES, "EventNumber", eventNumber.ToString(), "");
				string timeStamp = _otis.GetSymbol(_res + (int)GID.GID_RES, "TimeStamp");
				_otis.PutSymbol(dcf, "DateTime", timeStamp, "");

				// find an available channel
				for (int channel = 0; channel < _fax.FaxChannels.Count; channel++)
				{
					if (_fax.FaxChannels[channel].Enabled &&
						_fax.FaxChannels[channel].SendEnabled &&
						_fax.FaxChannels[channel].State == ChannelState.Idle)
					{
						faxJob = new FaxJob();
						faxJob.DialNumber = _otis.GetSymbol(dcf, "ToFaxNum");
						faxJob.LocalId = _otis.GetSymbol(dcf, "FromCSID");
						if (String.IsNullOrEmpty(faxJob.LocalId))
							faxJob.LocalId = _fax.FaxChannels[channel].LocalId;
						string mode = _otis.GetSymbol(dcf, "FaxMode");
						// Any FaxMode other than exactly "Fine", case-sensitive, falls back to
						// Standard resolution.
						faxJob.FaxResolution = (mode.Equals("Fine") ? FaxResolution.Fine : FaxResolution.Standard);
						faxJob.TotalPages = Utility.IntVal(_otis.GetSymbol(dcf, "TotalPages"));
						faxJob.Tag = _otis.GetSymbol(dcf, "FaxKey");  // used for logging purposes
						PutLog(LogLevel.Info, "Sending fax to: " + faxJob.DialNumber + " on channel " + channel);
						FaxJobInfo jobInfo = new FaxJobInfo(dcf);
						jobInfo.Job = faxJob;

						try
						{
							// get file name(s) from dcf structure
							string[] files = _otis.GetSymbol(dcf, "%Files", "").Split(',');

							// if we are sending multiple tif files, join them into a single tif file
							if (files.Length > 1)
							{
								// Several comma-separated files are merged into one CCITT G4 temp
								// TIFF, because each job carries a single SendFile; a merge that
								// fails (0 pages) fails the request rather than send part of it.
								faxJob.SendFile = Path.GetTempFileName();
								jobInfo.DeleteWhenDone = true;
								if (ImageUtils.JoinImageFiles(files, faxJob.SendFile, EncoderValue.CompressionCCITT4) == 0)
									throw new IOException("Could not join " + String.Join(",", files));
							}
							else
								faxJob.SendFile = files[0];

							result = _fax.SendFax(ref faxJob, channel);
						}
						catch (Exception ex)
						{
							result = FaxResult.FileNotFound;
							PutLog(LogLevel.Error, "Error procesing file(s): " + ex.Message);
						}

						// if OK, save the job entry to the current channel
						if (result == FaxResult.OK)
						{
							// The job is stored on the channel so the later send event can find
							// the record, the dial number and the temp file.
							_fax.FaxChannels[channel].Tag = jobInfo;
							_otis.PutSymbol(dcf, "Channel", channel.ToString(), "");
							break;
						}
						else
						{
							if (jobInfo.DeleteWhenDone)
							{
								try { File.Delete(faxJob.SendFile); }
								catch {}
							}
							// Leaves the loop after the first suitable channel even on failure;
							// the request is not retried on another channel.
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				result = FaxResult.System;
				PutLog(LogLevel.Error, "Send fax: " + ex.Message);
			}

			if (result != FaxResult.OK)
			{
				// Fax send failed
				UpdateFaxStatus(dcf, result, null);
				PutLog(LogLevel.Debug, "Send fax failed: " + result.ToString());
			}

			return result == FaxResult.OK;
		}

		private void UpdateFaxStatus(int dcf, FaxResult result, object obj)
		{
			// Results not listed below keep the HangUp status.
			string status = "HangUp";
			switch (result)
			{ 
				case FaxResult.OK:                        // Success
					status = "OK";                        // OK
					break;

				case FaxResult.System:                    // System error
				case FaxResult.NoDialTone:                // Could not detect dial tone
					status = "Unknown";
					break;

				case FaxResult.Busy:                      // Receiver busy
					status = "Busy";                      // Busy
					break;

				case FaxResult.NoConnection:              // No connection
				case FaxResult.NetworkNotReady:           // Not enough free channels on blocked network
				case FaxResult.NetworkReserved:           // Not enough free channels on blocked network
					status = "NoDialTone";                // No Dial Tone
					break;

				case FaxResult.NoAnswer:                  // Call placed, but no answer
					status = "NoAnswer";                  // No Answer
					break;

				case FaxResult.BadPhone:                  // Unobtainable phone number
					status = "BadPhone";                  // Bad Phone Number
					break;

				case FaxResult.ChannelNotUsed:            // Resource not available
				case FaxResult.NoFreeChannel:             // Resource not available
				case FaxResult.ResourceReserved:          // Resource not available
					status = "NoChannel";                 // No Channel
					break;

				case FaxResult.Timeout:                   // Exceeded timeout
				case FaxResult.SessionTimeout:            // Exceeded session timeout
					status = "Timeout";                   // Process Timeout
					break;

				case FaxResult.IncompatibleReceiver:      // Not a facsimile device
				case FaxResult.BusinessPhone:             // Not a facsimile device
					status = "NotAFax";                   // Not a fax I know
					break;

				case FaxResult.NoScript:                  // Could not find AT script action in configuration
				case FaxResult.FileNotFound:              // Cannot find or open the fax document file
				case FaxResult.UnmatchedImage:            // Invalid file format
				case FaxResult.TiffError:                 // Error in TIFF file handling
					status = "BadDocFile";                // Bad Document File
					break;

				case FaxResult.Collision:                 // Fax collision
					status = "Collision";                 // Fax Collision
					break;

				case FaxResult.JobTagMissing:             // Error programming channel profile
				case FaxResult.Hardware:                  // Hardware error
				case FaxResult.ResourceFailure:           // Blocked network device failure
					status = "Unknown";
					break;

				case FaxResult.LocallyBlocked:			  // Denied, as per local blocking list
				case FaxResult.RemotelyBlocked:			  // Rejected, as per remote blocking list
					status = "Rejected";
					break;
			}

			if (obj != null)
			{
				// Exact type checks pick the send or the receive event; any other non-null object
				// writes zero pages and zero duration instead.
				if (obj.GetType() == typeof(FaxSendEventArgs))
				{
					FaxSendEventArgs sendEventArgs = (FaxSendEventArgs)obj;
					string durationField = GetCallDuration(sendEventArgs.ConnectTime);
					_otis.PutSymbol(dcf, "Duration", durationField, "");
					_otis.PutSymbol(dcf, "ActualPages", sendEventArgs.PagesDelivered.ToString(), "");
					_otis.PutSymbol(dcf, "Baud", sendEventArgs.ConnectSpeed.ToString(), "");

					// Needs the Tag set by SendFax; without it the null reference throws and the
					// caller's catch skips closing the record.
					FaxJobInfo jobInfo = (FaxJobInfo)_fax.FaxChannels[sendEventArgs.Channel].Tag;
					PutLog(String.Format("SendChan{0} {1}:{2}:{3}:{4}:{5}:{6}:{7}",
							sendEventArgs.Channel, dcf, jobInfo.Job.Tag,
							jobInfo.Job.DialNumber, sendEventArgs.RemoteId, sendEventArgs.PagesDelivered, durationField, status) );
				}
				else if (obj.GetType() == typeof(FaxReceiveEventArgs))
				{
					FaxReceiveEventArgs receiveEventArgs = (FaxReceiveEventArgs)obj;
					string durationField = GetCallDuration(receiveEventArgs.ConnectTime);
					_otis.PutSymbol(dcf, "Duration", durationField, "");
					_otis.PutSymbol(dcf, "ActualPages", receiveEventArgs.PagesReceived.ToString(), "");
					_otis.PutSymbol(dcf, "TotalPages", receiveEventArgs.PagesReceived.ToString(), "");
					_otis.PutSymbol(dcf, "Baud", receiveEventArgs.ConnectSpeed.ToString(), "");

					string jobTag = _otis.GetSymbol(dcf, "FaxKey");
					string calling = String.IsNullOrEmpty(receiveEventArgs.CallingNumber) ? receiveEventArgs.RemoteId : receiveEventArgs.CallingNumber;
					PutLog(String.Format("RecvChan{0} {1}:{2}:{3}:{4}:{5}:{6}:{7}",
							receiveEventArgs.Channel, dcf, jobTag,
							receiveEventArgs.CalledNumber, calling, receiveEventArgs.PagesReceived, durationField, status) );
				}
				else
				{
					_otis.PutSymbol(dcf, "ActualPages", "0", "");
					_otis.PutSymbol(dcf, "Duration", "0", "");
				}
			}

			int val = (int)result;
			// The raw FaxResult number is written to both ActualStatus and ActualError for every
			// outcome.
			_otis.PutSymbol(dcf, "ActualStatus", val.ToString());
			_otis.PutSymbol(dcf, "ActualError", val.ToString());

			if (result == FaxResult.OK)
			{
				_otis.PutSymbol(dcf, "Status", "OK", "");
				_otis.PutSymbol(dcf, "LastError", "", "");
			}
			else
				_otis.PutSymbol(dcf, "Status", "", status);
			// Closing hands the finished record back to OTIS, so no field can be written to it
			// after this.
			_otis.Close(dcf, "");
		}

		private string GetCallDuration(int duration)
		{
			// Seconds become mm:ss, for example 125 gives "02:05"; zero gives "0", not "00:00".
			return duration == 0 ? "0" : String.Format("{0:d2}:{1:d2}", duration / 60, duration % 60);
		}

		private void UpdateChannelStatus(int channel, ChannelState state)
		{
			if (_otis == null || channel < 0 || channel >= _fax.FaxChannels.Count)
				return;

			// N means the channel is disabled; B, S or R mean both directions, send only or
			// receive only.
			char dir = 'N';
			if (_fax.FaxChannels[channel].Enabled)
			{
				if (_fax.FaxChannels[channel].SendEnabled && _fax.FaxChannels[channel].ReceiveEnabled)
					dir = 'B';
				else if (_fax.FaxChannels[channel].SendEnabled)
					dir = 'S';
				else if (_fax.FaxChannels[channel].ReceiveEnabled)
					dir = 'R';
			}

			string status = null;
			if (state == ChannelState.Shutdown)
				status = ",Shutdown";

			else if (state == ChannelState.Idle)
				status = dir + ",Idle";
			else
			{
				switch (state)
				{
					case ChannelState.Initializing:
						status = dir + ",Initializing";
						break;

					case ChannelState.Dialing:
						status = dir + ",Dialing";
						break;

					case ChannelState.Sending:
						status = dir + ",Sending";
						break;

					case ChannelState.Disconnecting:
						status = dir + ",Disconnecting";
						break;
				}

				if (status != null)
				{
					FaxJobInfo jobInfo = (FaxJobInfo)_fax.FaxChannels[channel].Tag;

					try
					{
						int page = _fax.FaxChannels[channel].CurrentPage;

						// current page is not selected until after entering Sending state
						if (page == 0 && state == ChannelState.Sending)
							page = 1;

						// Adds the number, mm:ss connect time, remote id, current and total pages,
						// speed, encoding and job tag; with no job the number and tag are empty
						// and the total is 0.
						status += String.Format(",\"{0}\",{1}:{2:d2},\"{3}\",{4},{5},{6},{7},{8}",
							jobInfo != null ? jobInfo.Job.DialNumber : "",
							_fax.FaxChannels[channel].ConnectTime / 60, _fax.FaxChannels[channel].ConnectTime % 60,
							_fax.FaxChannels[channel].RemoteId, page,
							jobInfo != null ? jobInfo.Job.TotalPages : 0,
							_fax.FaxChannels[channel].ConnectSpeed, "MR",
							jobInfo != null ? jobInfo.Job.Tag : "");
					}
					catch {}
				}
			}

			if (status != null)
				_otis.PutSymbol(_res + (int)GID.GID_RES, "Channel" + channel, status);
		}

		private void ConfigureChannels()
		{
			if (_otis == null)
				return;

			try
			{
				int configuredChannelCount = Utility.IntVal(_otis.GetSymbol(_res, "ChannelCount"));
				// The smaller of the OTIS channel count and the etherFAX profile count is used;
				// channels beyond the OTIS count keep their profile settings.
				if (configuredChannelCount != _fax.FaxChannels.Count)
				{
					PutLog(LogLevel.Warn, string.Format("Configuration mismatch: {0} has {1} channels configured, etherFAX profile has {2}", _serviceName.Substring(2), configuredChannelCount, _fax.FaxChannels.Count));
					if (configuredChannelCount > _fax.FaxChannels.Count)
						configuredChannelCount = _fax.FaxChannels.Count;
				}

				string csid = _otis.GetSymbol(_res, "FromCSID");
				int toneDetectDigits = Utility.IntVal(_otis.GetSymbol(_res, "DIDDigits"));
				for (int channel = 0; channel < configuredChannelCount; channel++)
				{
					int use = Utility.IntVal(_otis.GetSymbol(_res, "Channel" + channel + "Use"));
					switch (use)
					{
						// Use 0 disables the channel. Use 1 and 2 enable it for one direction
						// only; any other value changes nothing.
						case 0:
							_fax.FaxChannels[channel].Enabled = false;
							_fax.FaxChannels[channel].SendEnabled = false;
							break;

						case 1:
							_fax.FaxChannels[channel].Enabled = true;
							_fax.FaxChannels[channel].SendEnabled = true;
							_fax.FaxChannels[channel].ReceiveEnabled = false;
							break;

						case 2:
							_fax.FaxChannels[channel].Enabled = true;
							_fax.FaxChannels[channel].SendEnabled = false;
							_fax.FaxChannels[channel].ReceiveEnabled = true;
							break;

						case 3:
							_fax.FaxChannels[channel].Enabled = true;
							_fax.FaxChannels[channel].SendEnabled = true;
							_fax.FaxChannels[channel].ReceiveEnabled = true;
							break;
					}
					_fax.FaxChannels[channel].LocalId = csid;
					_fax.FaxChannels[channel].ToneDetectDigits = toneDetectDigits;

					string chanProp = _otis.GetSymbol(_res, "Channel" + channel);
					if (!string.IsNullOrEmpty(chanProp))
					{
						string[] chanState = chanProp.Split(',');
						// The second comma field of a stored ChannelN value, when present,
						// overrides the resource-wide CSID for that channel.
						if (chanState != null && chanState.Length > 1 && !string.IsNullOrEmpty(chanState[1]))
							_fax.FaxChannels[channel].LocalId = chanState[1];
					}
					UpdateChannelStatus(channel, ChannelState.Idle);
				}
			}
			catch (Exception ex)
			{
				PutLog(LogLevel.Error, "Configure channels: " + ex.Message);
			}

			// apply the configuration changes
			_fax.Commit();
		}

		private void ShutdownChannels()
		{
			if (_otis != null)
			{
				for (int channel = 0; channel < _fax.FaxChannels.Count; channel++)
					UpdateChannelStatus(channel, ChannelState.Shutdown);
			}
		}

		private void PutStatus(string status, string status2)
		{
			if (_otis != null)
				_otis.PutSymbol((int)GID.GID_STATUS, "Status", status, status2);
		}

		private void PutLog(LogLevel level, string text)
		{
			if (_otis != null)
				_otis.PutLog(text, (int)level);
		}

		private void PutLog(string text)
		{
			PutLog(LogLevel.Info, text);
		}

		private string GetDigits(string number)
		{
			if (String.IsNullOrEmpty(number))
				return "";

			System.Text.StringBuilder digits = new System.Text.StringBuilder();
			foreach (char c in number)
			{
				// Keeps digits and '+', so "+1 (555) 010" gives "+1555010".
				if (Char.IsDigit(c) || c == '+')
					digits.Append(c);
			}

			return digits.ToString();
		}

		private FaxServer _fax;          // internal fax server
		private Client _otis;            // OTIS task queue client
		private ManualResetEvent _stop;  // Worker thread signal
		private bool _busy;              // worker thread working
		private bool _shutdown;          // OTIS asked the service to shut down
		string _serviceName;             // name of this service
		string _serviceGroup;            // OTIS subsystem
		int _send;                       // send requests
		int _receive;                    // receive results (received faxes)
		int _res;                        // resource

		long _eventNumber;				 // counter used for 'Event' field
	}
}
