using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace MimeTra.Tests
{
	public class BoardTests
	{
		[Fact]
		public void StartsAndStopsAsTheConsoleDoes()
		{
			using (Board board = new Board())
			{
				// Counts OnStop calls so the test can tell whether Board.Stop, after its
				// half-second wait, ran the stop sequence more than once.
				CountedStops service = new CountedStops();
				board.Start(service);
				// The letter after each channel reflects its use; Board's resource.ini gives both
				// channels Use=3, shown as B.
				Assert.Contains("Channel0=B,Idle", board.State());
				Assert.Contains("Channel1=B,Idle", board.State());
				Assert.Contains("Status=Checking Queues", Board.Read(board.Otis("status.txt")));
				Assert.Contains("Service thread started", board.Log());

				board.Stop();
				Assert.Contains("Channel0=,Shutdown", board.State());
				Assert.Contains("Channel1=,Shutdown", board.State());
				Assert.Contains("Status=Shutting Down", Board.Read(board.Otis("status.txt")));
				Assert.Contains("Service stopped", board.Log());
				Assert.Contains("Connection closed", board.Log());
				Assert.Equal(1, service.Stops);
			}
		}

		// The stop sequence runs once for a stop the service controller asks for.
		class CountedStops : EfxBoardService
		{
			public int Stops;

			protected override void OnStop()
			{
				Interlocked.Increment(ref Stops);
				base.OnStop();
			}
		}

		[Fact]
		public void SendsRequestsOnFreeChannelsAndKeepsTheRestWaiting()
		{
			using (Board board = new Board("FromCSID=ACME"))
			{
				string page = Board.Page(Path.Combine(board.Root, "page.tif"));
				// Three requests for two channels, so the third has to wait as a .new file until a
				// channel is free.
				for (int i = 1; i <= 3; i++)
					board.Request("req" + i, "Actions=SendImage;ToFaxNum=555-010" + i + ";FaxMode=Fine;TotalPages=1;FaxKey=K" + i + ";Files=" + page);
				board.Start();

				Board.WaitFor(() => !File.Exists(board.Otis("meTra:SEND", "req2.new")));
				string states = "";
				// Sending lasts a single 250 ms step, so every read of resource.state is appended
				// and all of them are searched. The pattern holds the dialled number as written,
				// the number with digits only, page 1 of 1, 14400 and key K2.
				Board.WaitFor(() => Regex.IsMatch(states += board.State(), "Channel1=B,Sending,\"555-0102\",0:0\\d,\"5550102\",1,1,14400,MR,K2"));
				Assert.Contains("Channel0=B,Dialing,\"555-0101\"", states);
				Assert.True(File.Exists(board.Otis("meTra:SEND", "req3.new")));

				for (int i = 1; i <= 3; i++)
				{
					var record = board.Finished(board.Otis("meTra:SEND", "req" + i + ".done"));
					Assert.Equal("OK", record["Status"]);
					// Event is expected to count finished sends, so here it equals the request's
					// number.
					Assert.Equal(i.ToString(), record["Event"]);
					Assert.Matches("^00:0\\d$", record["Duration"]);
					Assert.Equal("1", record["ActualPages"]);
					Assert.Equal("14400", record["Baud"]);
					Assert.Equal("0", record["ActualStatus"]);
					Assert.Equal("0", record["ActualError"]);
					Assert.NotEmpty(record["DateTime"]);
				}
				Assert.Equal("1", board.Finished(board.Otis("meTra:SEND", "req2.done"))["Channel"]);
				Assert.Equal(3, Directory.GetFiles(Path.Combine(board.Root, "etherfax", "sent"), "555010?-ACME-*.tif").Length);
			}
		}

		[Fact]
		public void FailedSendsAndOtherActionsAreFinished()
		{
			using (Board board = new Board())
			{
				board.Request("missing", "Actions=SendImage;ToFaxNum=5550100;FaxKey=M;Files=" + Path.Combine(board.Root, "none.tif"));
				board.Request("other", "Actions=Forward;FaxKey=F");
				board.Request("partial", "Actions=SendImage;ToFaxNum=5550100;FaxKey=P;Files=" + Board.Page(Path.Combine(board.Root, "page.tif")) + "," + Path.Combine(board.Root, "none.tif"));
				board.Start();

				var failed = board.Finished(board.Otis("meTra:SEND", "missing.done"));
				// A failed send is finished with an empty Status, the reason in Status.Text and no
				// Duration.
				Assert.Equal("", failed["Status"]);
				Assert.Equal("BadDocFile", failed["Status.Text"]);
				Assert.False(failed.ContainsKey("Duration"));
				Assert.Equal("BadDocFile", board.Finished(board.Otis("meTra:SEND", "partial.done"))["Status.Text"]);
				// Process files a record of another action in a folder named after that action, as
				// <FaxKey>-<record name>.done.
				Assert.Equal("Forward", board.Finished(board.Otis("Forward", "F-other.done"))["Actions"]);
			}
		}

		[Fact]
		public void ReceivesAFaxFromTheInbox()
		{
			using (Board board = new Board("DIDDigits=4"))
			{
				board.Start();
				string fax = Board.Page(Path.Combine(board.Root, "etherfax", "inbox", "5551234_18005550199.tif"));

				var record = board.Received();
				Assert.Equal("OK", record["Status"]);
				Assert.Equal("1", record["Event"]);
				Assert.Equal("meTra", record["ServerName"]);
				Assert.Equal("0", record["Channel"]);
				// DIDDigits=4 keeps the last four digits of the called number: 18005550199 gives
				// 0199.
				Assert.Equal("0199", record["DID"]);
				Assert.Equal("18005550199", record["ToFaxNum"]);
				Assert.Equal("5551234", record["FromFaxNum"]);
				Assert.Equal("5551234", record["CSID"]);
				Assert.Equal("1", record["ActualPages"]);
				Assert.Equal("1", record["TotalPages"]);
				Assert.NotEmpty(record["DateTime"]);
				Assert.Equal(1, ImageUtils.GetPageCount(record["Files"]));
				// The inbox file is deleted only when the receive handler returns true, so its
				// absence shows the record was filed.
				Assert.False(File.Exists(fax));
			}
		}

		[Fact]
		public void ChannelSettingsReachTheBoard()
		{
			// Use codes 1, 0, 2 and 3 are expected to show as S, N, R and B; Channel0=S,CSID0
			// gives channel 0 its own local id.
			using (Board board = new Board("ChannelCount=4;FromCSID=ACME;DIDDigits=3;Channel0Use=1;Channel0=S,CSID0;Channel1Use=0;Channel2Use=2;Channel3Use=3", 4))
			{
				string page = Board.Page(Path.Combine(board.Root, "page.tif"));
				board.Request("a", "Actions=SendImage;ToFaxNum=5550101;FaxKey=A;Files=" + page);
				board.Request("b", "Actions=SendImage;ToFaxNum=5550102;FaxKey=B;Files=" + page);
				board.Start();
				Assert.Contains("Channel0=S,Idle", board.State());
				Assert.Contains("Channel1=N,Idle", board.State());
				Assert.Contains("Channel2=R,Idle", board.State());
				Assert.Contains("Channel3=B,Idle", board.State());
				Assert.Equal("0", board.Finished(board.Otis("meTra:SEND", "a.done"))["Channel"]);
				// While a holds channel 0, channel 3 is the only other channel that can send.
				Assert.Equal("3", board.Finished(board.Otis("meTra:SEND", "b.done"))["Channel"]);
				string sent = Path.Combine(board.Root, "etherfax", "sent");
				Assert.Single(Directory.GetFiles(sent, "5550101-CSID0-*.tif"));
				Assert.Single(Directory.GetFiles(sent, "5550102-ACME-*.tif"));

				Board.Page(Path.Combine(board.Root, "etherfax", "inbox", "5551234_18005550199.tif"));
				var record = board.Received();
				// Channel 2 is the first idle channel that receives, and DIDDigits=3 leaves 199.
				Assert.Equal("2", record["Channel"]);
				Assert.Equal("199", record["DID"]);
			}
		}

		[Fact]
		public void QueueControlCodesRestartAndShutDownTheService()
		{
			using (Board board = new Board())
			{
				string page = Board.Page(Path.Combine(board.Root, "page.tif"));
				board.Start();
				// The next Next on the SEND queue answers this code once; -1458 is expected to
				// restart the service, shown by a second Connection opened.
				File.WriteAllText(board.Otis("meTra:SEND", "control"), "-1458");
				Board.WaitFor(() => board.Log().Split('\n').Count(l => l.Contains("Connection opened")) == 2);
				board.Request("after", "Actions=SendImage;ToFaxNum=5550100;FaxKey=R;Files=" + page);
				Assert.Equal("OK", board.Finished(board.Otis("meTra:SEND", "after.done"))["Status"]);

				// -1459 is expected to shut the service down: the log must end with the closed
				// connection and the channels stay Shutdown.
				File.WriteAllText(board.Otis("meTra:SEND", "control"), "-1459");
				Board.WaitFor(() => board.Log().Contains("Service stopped"));
				Board.WaitFor(() => board.Log().TrimEnd().EndsWith("Connection closed: 0"));
				Assert.Contains("Service thread shutdown", board.Log());
				Assert.Contains("Channel0=,Shutdown", board.State());
				Assert.Contains("Channel1=,Shutdown", board.State());
			}
		}

		[Fact]
		public void EventNumberCarriesOnAcrossARestart()
		{
			using (Board board = new Board())
			{
				string page = Board.Page(Path.Combine(board.Root, "page.tif"));
				// Each Start builds a new service object, so Event 2 in the second run has to come
				// from what was kept in the OTIS folder.
				for (int run = 1; run <= 2; run++)
				{
					board.Start();
					board.Request("run" + run, "Actions=SendImage;ToFaxNum=5550100;FaxKey=E;Files=" + page);
					Assert.Equal(run.ToString(), board.Finished(board.Otis("meTra:SEND", "run" + run + ".done"))["Event"]);
					board.Stop();
				}
			}
		}
	}
}
