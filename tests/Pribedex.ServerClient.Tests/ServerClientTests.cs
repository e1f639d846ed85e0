using System.Net;
using System.Net.Sockets;
using System.Threading;
using JobServerStandIn;
using Xunit;

namespace Pribedex.ServerClient.Tests
{
	// Runs the job server stand-in on a free port of 127.0.0.1 for the tests of one class.
	public class StandInServer : System.IDisposable
	{
		/// <summary>
		/// Port 0 lets the operating system choose a free port, and Port reads the chosen one only
		/// after Start has bound it.
		/// </summary>
		readonly JobServer server = new JobServer( 0 );

		public StandInServer()
		{
			this.server.Start();
			// Run blocks in AcceptTcpClient, so it gets a background thread. Dispose calls Stop,
			// which makes the accept throw, and Run then returns.
			new Thread( this.server.Run ) { IsBackground = true }.Start();
		}

		public int Port
		{
			get { return this.server.Port; }
		}

		public void Dispose()
		{
			this.server.Stop();
		}

		// A port of 127.0.0.1 that nothing listens on.
		public static int ClosedPort()
		{
			// The port is bound and released at once, so a connect to it right after is refused.
			TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}

	public class ServerClientTests : IClassFixture<StandInServer>
	{
		readonly int port;

		public ServerClientTests( StandInServer server )
		{
			this.port = server.Port;
		}

		ServerJob NewJob( string queue = null )
		{
			ServerJob job = new ServerJob( "127.0.0.1", this.port );
			job.SetJobVariable( "ProjectName", "Brochure" );
			job.SetJobVariable( "JobName", "Spring" );
			if ( queue != null ) job.SetJobVariable( "_sys_QueueName", queue );
			return job;
		}

		string Submit( ServerJob job )
		{
			string transactionId = job.SubmitJob();
			// If the submit fails, the client's ErrorMessage becomes the failure text, so the test
			// shows why.
			Assert.True( transactionId != null, job.ErrorMessage );
			return transactionId;
		}

		ServerHelpers Helpers()
		{
			return new ServerHelpers( "127.0.0.1", this.port );
		}

		[Fact]
		public void SubmitJob_ReturnsTransactionIdAndLogOfTheSentVariables()
		{
			ServerJob job = NewJob( "print" );
			job.SetDocumentVariable( "Customer", "Miller" );
			job.SetDocumentVariable( "Region", "North" );

			string transactionId = Submit( job );

			// The server numbers jobs from 1 upward, so any id it returns parses to a number above
			// 0.
			Assert.True( int.Parse( transactionId ) > 0 );
			Assert.Contains( "Job Spring of project Brochure queued in print", job.JobLog );
			Assert.Contains( "Customer = Miller", job.JobLog );
			Assert.Contains( "Region = North", job.JobLog );
			// A successful submit leaves ErrorMessage empty, not null.
			Assert.Equal( "", job.ErrorMessage );
		}

		[Fact]
		public void GetJobStatus_AndCancelJob_FollowTheJob()
		{
			string transactionId = Submit( NewJob() );
			ServerHelpers helpers = Helpers();

			Assert.Equal( "Queued", helpers.GetJobStatus( transactionId ) );
			Assert.True( helpers.CancelJob( transactionId ), helpers.ErrorMessage );
			Assert.Equal( "Cancelled", helpers.GetJobStatus( transactionId ) );
		}

		[Fact]
		public void ServerVersion_ReturnsTheBuildString()
		{
			Assert.StartsWith( "JobServer stand-in 1.0", Helpers().ServerVersion );
		}

		[Fact]
		public void RestartServer_MakesTheServerForgetItsJobs()
		{
			string transactionId = Submit( NewJob() );
			ServerHelpers helpers = Helpers();

			Assert.True( helpers.RestartServer(), helpers.ErrorMessage );
			// Restart clears the server's job table, so the old id now gets an error reply, which
			// gives null.
			Assert.Null( helpers.GetJobStatus( transactionId ) );
		}

		[Fact]
		public void GetQueueLength_CountsANamedQueueOrAllQueues()
		{
			// The queue name is used by no other test, so exactly these two jobs count. With null,
			// every queue counts, including jobs left by other tests, so only a lower bound of 3
			// holds.
			Submit( NewJob( "queue-length" ) );
			Submit( NewJob( "queue-length" ) );
			Submit( NewJob( "other" ) );
			ServerHelpers helpers = Helpers();

			Assert.Equal( 2, helpers.GetQueueLength( "queue-length" ) );
			Assert.True( helpers.GetQueueLength( null ) >= 3 );
		}

		[Fact]
		public void SubmitCommandPacket_SendsTheCallersPacketAndReturnsTheRawReply()
		{
			// The caller supplies the whole packet. The root's name attribute picks the command,
			// and the namespace matches the one the server reads variables from.
			string packet = "<?xml version=\"1.0\" encoding=\"utf-16\"?>"
				+ "<pfjob:job_command xmlns:pfjob=\"http://www.vendor.example/schemas\" name=\"GetBuildString\" />";
			ServerHelpers helpers = Helpers();

			string serverResponse;
			Assert.True( helpers.SubmitCommandPacket( packet, out serverResponse ), helpers.ErrorMessage );
			Assert.StartsWith( "R0000000: JobServer stand-in", serverResponse );
		}

		// Pointed at a port nothing listens on, a job that was sent would end in the connect error.
		[Theory]
		[InlineData( null, "Spring", "ProjectName not set. Use SetJobVariable to set it." )]
		[InlineData( "Brochure", "", "JobName not set. Use SetJobVariable to set it." )]
		public void SubmitJob_WithoutARequiredVariable_SendsNothing( string projectName, string jobName, string message )
		{
			// Nothing listens on this port, so a job that was actually sent would fail with the
			// connect error instead. Getting the missing-variable text shows the check happens
			// before any connection.
			ServerJob job = new ServerJob( "127.0.0.1", StandInServer.ClosedPort() );
			// In the first case ProjectName is never set. In the second, JobName is set to an
			// empty string, which counts as missing too.
			if ( projectName != null ) job.SetJobVariable( "ProjectName", projectName );
			job.SetJobVariable( "JobName", jobName );

			Assert.Null( job.SubmitJob() );
			Assert.Equal( message, job.ErrorMessage );
		}

		[Fact]
		public void AnErrorReply_GivesNullOrFalse_WithTheReplyInErrorMessage()
		{
			ServerHelpers helpers = Helpers();

			// No test submits enough jobs to reach id 999999, so the server answers E0000001, and
			// the client puts its own prefix in front of that reply.
			Assert.Null( helpers.GetJobStatus( "999999" ) );
			Assert.Equal( "Error submitting the requested command. Server response: E0000001: unknown transaction ID 999999", helpers.ErrorMessage );
			Assert.False( helpers.CancelJob( "999999" ) );
		}

		[Theory]
		[InlineData( "utf-8", "Name = Müller Ω" )]
		[InlineData( null, "Name = Müller ?" )]
		public void TheReply_IsDecodedAsUtf8OnlyWhenTheJobAsksForIt( string responseEncoding, string logLine )
		{
			// Code page 1252 has ü but no Ω, so only the UTF-8 reply keeps the Ω. Otherwise the
			// test expects a '?' in its place.
			ServerJob job = NewJob();
			if ( responseEncoding != null ) job.SetJobVariable( "_sys_ResponseEncoding", responseEncoding );
			job.SetDocumentVariable( "Name", "Müller Ω" );

			Submit( job );

			Assert.Contains( logLine, job.JobLog );
		}

		[Fact]
		public void JobProjectType_StudioIdReachesTheServer_TheDefaultSendsNone()
		{
			ServerJob job = NewJob();
			Submit( job );
			Assert.DoesNotContain( "Project type", job.JobLog );

			// The same job object is submitted a second time, now with a project type that the
			// server writes into the log.
			job.JobProjectType = ServerJob.ProjectType.StudioID;
			Submit( job );
			Assert.Contains( "Project type: StudioID", job.JobLog );
		}
	}

	public class NoServerTests
	{
		[Fact]
		public void WithNoServerListening_ACallFails_WithTheCantConnectText()
		{
			int port = StandInServer.ClosedPort();
			ServerHelpers helpers = new ServerHelpers( "127.0.0.1", port );

			Assert.Equal( -1, helpers.GetQueueLength( null ) );
			Assert.Contains( "Can't connect to 127.0.0.1 on port " + port + ".", helpers.ErrorMessage );
		}

		// The peer resets the connection while a large job is still being sent.
		[Fact]
		public void WhenThePeerResetsDuringTheSend_SubmitJobFails_AndReturns()
		{
			TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
			listener.Start();
			new Thread( () =>
			{
				// Zero linger makes Close send a reset instead of a normal shutdown.
				Socket peer = listener.AcceptSocket();
				peer.LingerState = new LingerOption( true, 0 );
				peer.Close();
			} ) { IsBackground = true }.Start();
			ServerJob job = new ServerJob( "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port );
			job.SetJobVariable( "ProjectName", "Brochure" );
			job.SetJobVariable( "JobName", "Spring" );
			// A 16 MiB value, sent as UTF-16, makes the packet large enough that the send is still
			// under way when the reset arrives.
			job.SetDocumentVariable( "Text", new string( 'x', 16 * 1024 * 1024 ) );

			// The variable starts as a non-null value, so the Null assertion proves SubmitJob
			// returned and its result was stored.
			string transactionId = "not returned";
			// The 30-second wait fails the test if SubmitJob hangs instead of returning.
			Assert.True( System.Threading.Tasks.Task.Run( () => transactionId = job.SubmitJob() ).Wait( 30000 ) );
			listener.Stop();
			Assert.Null( transactionId );
			Assert.Contains( "SendCallback", job.ErrorMessage );
		}
	}
}
