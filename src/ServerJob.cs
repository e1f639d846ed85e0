/*
 * Collects job and document variables for one job, then submits them as a SubmitJob command and
 * splits the reply into a transaction id and a log. The variables live in two Hashtables that
 * persist across submissions until removed or cleared, so one ServerJob can submit repeatedly.
 * SubmitJob resets ErrorMessage and JobLog, checks the required job variables, builds the packet
 * with CommandPacket and sends it on a new AsynchronousServerClient. Any failure returns null with
 * the reason in ErrorMessage.
 */
using System;
using System.Collections;
using System.IO;


namespace Pribedex.ServerClient
{
	public class ServerJob
	{
		string HostName { get; set; }
		int HostPort { get; set; }

		/// <summary>
		/// Only StudioID changes the packet, by adding a project_type attribute; Studio, the
		/// default, adds none.
		/// </summary>
		public enum ProjectType
		{
			Studio,
			StudioID
		}
		/// <summary>
		/// The setters accept only strings, which is what lets the getters and SubmitJob cast
		/// values back to string.
		/// </summary>
		Hashtable docVariables;
		Hashtable jobVariables;
		ProjectType projectType;

		public ProjectType JobProjectType
		{
			get { return this.projectType; }
			set { this.projectType = value; }
		}

		private string errorMessage = "";
		public string ErrorMessage
		{
			get { return this.errorMessage;}
		}

		private string jobLog = "";
		public string JobLog
		{
			get { return this.jobLog;}
		}

		public ServerJob( string hostName, int hostPort)
		{
			this.HostName = hostName;
			this.HostPort = hostPort;
			this.docVariables = new Hashtable();
			this.jobVariables = new Hashtable();
		}

		public void SetDocumentVariable( string varName, string varValue)
		{
			// Setting an existing name replaces its value; a null value is sent as an empty var
			// element.
			this.docVariables[varName] = varValue;
		}

		public string GetDocumentVariable( string varName)
		{
			if( docVariables.ContainsKey( varName))
				return (string) this.docVariables[varName];

			return null;
		}

		public void RemoveDocumentVariable( string varName)
		{
			if( docVariables.ContainsKey( varName))
				this.docVariables.Remove( varName);
		}

		public void ClearDocumentVariables()
		{
			this.docVariables.Clear();
		}

		public void SetJobVariable( string varName, string varValue)
		{
			this.jobVariables[varName] = varValue;
		}

		public string GetJobVariable( string varName)
		{
			if( jobVariables.ContainsKey( varName))
				return (string) this.jobVariables[varName];

			return null;
		}

		public void RemoveJobVariable( string varName)
		{
			if( jobVariables.ContainsKey(varName))
				this.jobVariables.Remove( varName);
		}

		public void ClearJobVariables()
		{
			this.jobVariables.Clear();
		}

		/// <summary>
		/// Nothing is sent unless both ProjectName and JobName are set to non-empty job variables.
		/// </summary>
		public string SubmitJob()
		{
			string transactionID = null;

			this.errorMessage = "";
			this.jobLog = "";

			// validate required variables:
			if ( !jobVariables.ContainsKey( "ProjectName" ) ||
				String.IsNullOrEmpty( (string)jobVariables[ "ProjectName" ] ) )
			{
				this.errorMessage = L_PFServerClient.ProjectName_not_set_Use_SetJobVariable_to_set_it;
				return null;
			}

			if ( !jobVariables.ContainsKey( "JobName" ) ||
				String.IsNullOrEmpty( (string)jobVariables[ "JobName" ] ) )
			{
				this.errorMessage = L_PFServerClient.JobName_not_set_Use_SetJobVariable_to_set_it;
				return null;
			}

			// is the job using UTF-8 encoding in response?
			bool useUtf8 = false;
			// Only the exact lowercase value "utf-8" switches reply decoding to UTF-8; anything
			// else, such as "UTF-8", leaves code page 1252. The variable is still sent to the
			// server with the others.
			if ( jobVariables.ContainsKey( "_sys_ResponseEncoding" ) )
			{
				string enc = (string)jobVariables[ "_sys_ResponseEncoding" ];
				if ( enc == "utf-8" )
				{
					useUtf8 = true;
				}
			}

			// Prepare the packet:
			string commandPacket = null;
			try
			{
				string projectTypeString = null;
				if ( JobProjectType == ProjectType.StudioID )
				{
					projectTypeString = "StudioID";
				}
				commandPacket = CommandPacket.MakeCommandPacket( "SubmitJob",
																 this.jobVariables,
																 this.docVariables,
																 projectTypeString );
			}
			catch ( Exception ex )
			{
				this.errorMessage = string.Format( L_PFServerClient.Exception_in_MakeCommandPacket, ex.Message );
				return null;
			}

			// Submit the packet
			AsynchronousServerClient client = new AsynchronousServerClient( this.HostName, this.HostPort, useUtf8 );
			string serverResponse = "";
			// On a transport failure the client's error text lands in ErrorMessage and null is
			// returned.
			if ( client.SubmitCommandPacket( commandPacket, out serverResponse, out this.errorMessage ) )
			{
				// OK, first line is the transaction id
				StringReader responseReader = new StringReader( serverResponse );

				string transactionIDLine = responseReader.ReadLine();
				if ( !string.IsNullOrEmpty( transactionIDLine ) )
				{
					if ( transactionIDLine.StartsWith( "R0000000: " ) )
					{
						// Example: a first line "R0000000: 4711" gives the transaction id "4711".
						transactionID = transactionIDLine.Substring( transactionIDLine.IndexOf( " " ) ).Trim();
					}
					else
					{
						this.errorMessage = string.Format( L_PFServerClient.SubmitJob_failed_in_Server_Response, serverResponse );
					}

					// The remaining response is the log
					this.jobLog = responseReader.ReadToEnd();
				}
				else
				{
					this.errorMessage = L_PFServerClient.Server_returned_no_response;
				}
			}

			return transactionID;
		}
	}
}
