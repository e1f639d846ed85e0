/*
 * A plain stand-in for the job server that Pribedex.ServerClient talks to, for running and testing
 * the library here; it runs no jobs. It listens on 127.0.0.1, takes one connection after another,
 * reads one UTF-16 command packet, answers in code page 1252 (UTF-8 when the job variable
 * _sys_ResponseEncoding is "utf-8") and closes the connection. Jobs are held in memory only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace JobServerStandIn
{
	public class JobServer
	{
		static readonly XNamespace Pf = "http://www.vendor.example/schemas";
		const string DefaultQueue = "default";

		class Job
		{
			public string Queue;
			public string Status;
		}

		readonly TcpListener listener;
		readonly Dictionary<int, Job> jobs = new Dictionary<int, Job>();
		int lastId;

		public JobServer( int port )
		{
			this.listener = new TcpListener( IPAddress.Loopback, port );
		}

		public int Port
		{
			get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
		}

		public static void Main( string[] args )
		{
			JobServer server = new JobServer( int.Parse( args[0] ) );
			server.Start();
			Console.WriteLine( "JobServer stand-in listening on 127.0.0.1:{0}", server.Port );
			server.Run();
		}

		public void Start()
		{
			this.listener.Start();
		}

		public void Stop()
		{
			this.listener.Stop();
		}

		// Serves one connection after another until Stop.
		public void Run()
		{
			while ( true )
			{
				TcpClient connection;
				try
				{
					connection = this.listener.AcceptTcpClient();
				}
				catch ( Exception e ) when ( e is SocketException || e is ObjectDisposedException )
				{
					return;
				}
				using ( connection )
				{
					Serve( connection.GetStream() );
				}
			}
		}

		void Serve( NetworkStream stream )
		{
			XDocument packet = ReadPacket( stream );
			if ( packet == null ) return;

			Dictionary<string, string> jobVariables = Variables( packet, "job_variables" );
			string reply = Answer( packet, jobVariables );

			Encoding encoding = Value( jobVariables, "_sys_ResponseEncoding" ) == "utf-8"
				? new UTF8Encoding( false ) : Encoding.GetEncoding( 1252 );
			byte[] bytes = encoding.GetBytes( reply );
			stream.Write( bytes, 0, bytes.Length );
		}

		// The client never shuts its sending side, so bytes are gathered until they decode to a
		// whole XML document.
		static XDocument ReadPacket( NetworkStream stream )
		{
			MemoryStream ms = new MemoryStream();
			byte[] buffer = new byte[4096];
			int bytesRead;
			while ( (bytesRead = stream.Read( buffer, 0, buffer.Length )) > 0 )
			{
				ms.Write( buffer, 0, bytesRead );
				if ( ms.Length % 2 != 0 ) continue;
				try
				{
					return XDocument.Parse( Encoding.Unicode.GetString( ms.ToArray() ) );
				}
				catch ( XmlException )
				{
				}
			}
			return null;
		}

		string Answer( XDocument packet, Dictionary<string, string> jobVariables )
		{
			string verb = (string)packet.Root.Attribute( "name" );
			switch ( verb )
			{
				case "SubmitJob":
					return SubmitJob( packet, jobVariables );
				case "GetJobStatus":
				case "CancelJob":
					string id = Value( jobVariables, "_sys_TransactionID" );
					int number;
					Job job;
					if ( !int.TryParse( id, out number ) || !this.jobs.TryGetValue( number, out job ) )
						return "E0000001: unknown transaction ID " + id;
					if ( verb == "CancelJob" ) job.Status = "Cancelled";
					return "R0000000: " + job.Status;
				case "GetBuildString":
					return "R0000000: JobServer stand-in " + typeof( JobServer ).Assembly.GetName().Version;
				case "RestartServer":
					this.jobs.Clear();
					return "R0000000: restarted";
				case "GetJobQueueLen":
					string queue = Value( jobVariables, "_sys_QueueName" );
					int queued = this.jobs.Values.Count( j => j.Status == "Queued" && (queue == null || j.Queue == queue) );
					return "R0000000: " + queued + " queued";
				default:
					return "E0000003: unknown command " + verb;
			}
		}

		// The first line carries the new transaction id; the log made from the packet follows.
		string SubmitJob( XDocument packet, Dictionary<string, string> jobVariables )
		{
			foreach ( string required in new[] { "ProjectName", "JobName" } )
			{
				if ( string.IsNullOrEmpty( Value( jobVariables, required ) ) )
					return "E0000002: " + required + " is missing";
			}

			Job job = new Job { Queue = Value( jobVariables, "_sys_QueueName" ) ?? DefaultQueue, Status = "Queued" };
			this.jobs[++this.lastId] = job;

			StringBuilder reply = new StringBuilder();
			reply.Append( "R0000000: " + this.lastId + "\r\n" );
			reply.Append( "Job " + jobVariables["JobName"] + " of project " + jobVariables["ProjectName"] + " queued in " + job.Queue + "\r\n" );
			string projectType = (string)packet.Root.Attribute( "project_type" );
			if ( projectType != null ) reply.Append( "Project type: " + projectType + "\r\n" );
			foreach ( KeyValuePair<string, string> variable in Variables( packet, "doc_variables" ) )
				reply.Append( variable.Key + " = " + variable.Value + "\r\n" );
			return reply.ToString();
		}

		static Dictionary<string, string> Variables( XDocument packet, string group )
		{
			return packet.Root.Elements( Pf + group ).Elements( Pf + "var" )
				.ToDictionary( v => (string)v.Attribute( "name" ), v => v.Value );
		}

		static string Value( Dictionary<string, string> variables, string name )
		{
			string value;
			return variables.TryGetValue( name, out value ) ? value : null;
		}
	}
}
