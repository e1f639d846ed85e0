/*
 * Wraps one-shot administrative commands for a job server at a fixed host and port. Each query
 * builds a packet with CommandPacket.MakeCommandPacket from job variables only, sends it on a new
 * AsynchronousServerClient that decodes replies in code page 1252, and interprets the reply text.
 * Failures surface as null, false or -1, with the reason left in ErrorMessage, which each call
 * overwrites.
 */
using System;
using System.Collections;
namespace Pribedex.ServerClient
{
	public class ServerHelpers
	{
		string HostName { get; set; }
		int HostPort { get; set; }

		private string errorMessage = "";
		public string ErrorMessage
		{
			get { return this.errorMessage;}
		}

		public ServerHelpers( string hostName, int hostPort)
		{
			this.HostName = hostName;
			this.HostPort = hostPort;
		}

		/// <summary>
		/// Sends a caller-built packet unchanged; ErrorMessage is replaced by whatever error text
		/// the client gathered, even when true is returned.
		/// </summary>
		public bool SubmitCommandPacket( string commandPacket, out string serverResponse)
		{
			AsynchronousServerClient client = new AsynchronousServerClient( this.HostName, this.HostPort, false);
			return client.SubmitCommandPacket( commandPacket, out serverResponse, out errorMessage);
		}

		// Retrieve the status of a submitted job
		public string GetJobStatus( string transactionId)
		{
			Hashtable jobVariables = new Hashtable();
			jobVariables["_sys_TransactionID"] = transactionId;

			return this.SubmitCommand( "GetJobStatus", jobVariables);
		}

		public bool CancelJob( string transactionId)
		{
			Hashtable jobVariables = new Hashtable();
			jobVariables["_sys_TransactionID"] = transactionId;

			// A success reply with nothing after the status still yields "" rather than null, so
			// it counts as cancelled.
			return ( null != this.SubmitCommand( "CancelJob", jobVariables));
		}

		public string ServerVersion
		{
			get
			{
				return this.SubmitCommand( "GetBuildString", null);
			}
		}

		public bool RestartServer()
		{
			return ( null != this.SubmitCommand( "RestartServer", null));
		}

		public int GetQueueLength( string queueName)
		{
			Hashtable jobVariables = new Hashtable();
			if( null != queueName)
				jobVariables["_sys_QueueName"] = queueName;

			// Example: a reply "R0000000: 12 queued" reaches here as "12 queued" and parses to 12;
			// a payload with no space gives -1.
			string response = this.SubmitCommand( "GetJobQueueLen", jobVariables);
			if( null != response)
			{
				int index = response.IndexOf(" ");
				if( index > 0)
				{
					return int.Parse( response.Substring( 0, index) );
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns the trimmed text after the first space of a reply starting with the success
		/// status "R0000000: ". Any other reply is stored in ErrorMessage and null is returned, as
		/// it is on a transport failure.
		/// </summary>
		private string SubmitCommand( string verb, Hashtable jobVariables)
		{
			string commandPacket = null;
			try
			{
				commandPacket = CommandPacket.MakeCommandPacket( verb, jobVariables, null, null);
			}
			catch( Exception ex)
			{
				this.errorMessage = string.Format( L_PFServerClient.Exception_caught_submitting_requested_command, ex.Message);
				return null;
			}

			string serverResponse = null;
			string returnValue = null;

			AsynchronousServerClient client = new AsynchronousServerClient( this.HostName, this.HostPort, false);
			bool submitted = client.SubmitCommandPacket( commandPacket, out serverResponse, out this.errorMessage);

			if( submitted && serverResponse != null)
			{
				if( serverResponse.StartsWith( "R0000000: "))
				{
					returnValue = serverResponse.Substring( serverResponse.IndexOf(" ")).Trim();
				}
				else
				{
					this.errorMessage = string.Format( L_PFServerClient.Error_submitting_requested_command_Server_response, serverResponse);
				}
			}

			return returnValue;
		}
	}
}
