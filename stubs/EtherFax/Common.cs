// Stand-in for the etherFAX board library EtherFax.Common: the job and the codes that the board
// service uses, with no board behind them. See FaxServer.cs for the board itself.
namespace EtherFax.Common
{
	public enum FaxResult
	{
		OK, Unknown, System, NoDialTone, Busy, NoConnection, NetworkNotReady, NetworkReserved, NoAnswer,
		BadPhone, ChannelNotUsed, NoFreeChannel, ResourceReserved, Timeout, SessionTimeout,
		IncompatibleReceiver, BusinessPhone, NoScript, FileNotFound, UnmatchedImage, TiffError, Collision,
		JobTagMissing, Hardware, ResourceFailure, LocallyBlocked, RemotelyBlocked
	}

	public enum FaxResolution { Standard, Fine }

	public enum ChannelState { Initializing, Idle, Dialing, Sending, Disconnecting, Shutdown }

	public class FaxJob
	{
		public string DialNumber { get; set; }
		public string LocalId { get; set; }
		public string SendFile { get; set; }
		public FaxResolution FaxResolution { get; set; }
		public int TotalPages { get; set; }
		public object Tag { get; set; }
	}
}
