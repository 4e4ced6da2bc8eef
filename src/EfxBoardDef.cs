namespace MimeTra
{
	/// <summary>
	/// OTIS status codes returned in place of a record handle; CheckStatus decides what the service
	/// does for each one.
	/// </summary>
	class PRIRIMEXFax
	{
		public const int ERRNONEWAITING	= -1423;	// no data available for request
		public const int ERRNOTSCHEDULED	= -1432;	// request is not scheduled
		public const int ERRNOTINUSE		= -1433;	// request is not busy
		public const int ERRNOSVRS		= -1453;	// no services exist in group
		public const int ERRBADSVRGROUP	= -1454;	// specified service group does not exist
		public const int ERRCHKSTATUS		= -1455;	// queue status shows FULL or INTERNAL
		public const int ERRCHKLOAD		= -1456;	// load factor count maxed
		public const int ERRNEWSERVERS	= -1457;	// new services added to group
		public const int ERRRESTART		= -1458;	// service must restart itself
		public const int ERRSHUTDOWN		= -1459;	// service can shutdown peacefully
		public const int ERRHARDSHUTDOWN	= -1460;	// shutdown immediately
	};
}
