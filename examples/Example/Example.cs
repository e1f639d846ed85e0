/*
 * Submits one job and follows it with ServerHelpers, as a caller of the library would.
 * Usage: Example.exe HOST PORT PROJECT JOB [NAME=VALUE ...]
 */
using System;
using Pribedex.ServerClient;

class Example
{
	/// <summary>
	/// Expects at least four arguments: host, port, project name and job name. Every later argument
	/// becomes a document variable.
	/// </summary>
	static int Main( string[] args )
	{
		string host = args[0];
		int port = int.Parse( args[1] );

		ServerJob job = new ServerJob( host, port );
		job.SetJobVariable( "ProjectName", args[2] );
		job.SetJobVariable( "JobName", args[3] );
		for ( int i = 4; i < args.Length; i++ )
		{
			// Splits at the first '=' only, so "A=b=c" gives the name "A" and the value "b=c". An
			// argument with no '=' gets an empty value.
			string[] pair = args[i].Split( new[] { '=' }, 2 );
			job.SetDocumentVariable( pair[0], pair.Length > 1 ? pair[1] : "" );
		}

		string transactionId = job.SubmitJob();
		// A null transaction id means the submit failed, so the program prints the reason and
		// exits with code 1.
		if ( transactionId == null )
		{
			Console.WriteLine( job.ErrorMessage );
			return 1;
		}
		Console.WriteLine( "Transaction id: " + transactionId );
		Console.WriteLine( "Job log:" );
		Console.Write( job.JobLog );

		ServerHelpers helpers = new ServerHelpers( host, port );
		// Each helper result is checked for its failure value (null, a negative count or false),
		// and ErrorMessage is printed in its place. Exit code 0 does not depend on these calls.
		Console.WriteLine( "Server version: " + (helpers.ServerVersion ?? helpers.ErrorMessage) );
		int queueLength = helpers.GetQueueLength( null );
		Console.WriteLine( "Queue length: " + (queueLength >= 0 ? queueLength.ToString() : helpers.ErrorMessage) );
		Console.WriteLine( "Status: " + (helpers.GetJobStatus( transactionId ) ?? helpers.ErrorMessage) );
		bool cancelled = helpers.CancelJob( transactionId );
		Console.WriteLine( "Cancelled: " + cancelled + (cancelled ? "" : " (" + helpers.ErrorMessage + ")") );
		// Asking for the status again after the cancel shows its effect.
		Console.WriteLine( "Status: " + (helpers.GetJobStatus( transactionId ) ?? helpers.ErrorMessage) );
		return 0;
	}
}
