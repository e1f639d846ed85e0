/*
 * Sends one command packet over TCP and collects the whole reply, using the Begin/End socket
 * pattern with three ManualResetEvents to turn callbacks back into a blocking call.
 * SubmitCommandPacket starts the connect and waits up to 60 seconds for ConnectCallback, then
 * sends and waits for SendCallback, then receives until the server closes its side, with
 * ReceiveCallback re-arming itself per chunk. Callbacks run on other threads and report only
 * through the response and errors fields. The events start unset and are never reset, so each
 * submission uses a new instance.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace Pribedex.ServerClient
{
	internal class AsynchronousServerClient
	{
		string HostName { get; set; }
		int HostPort { get; set; }

		/// <summary>
		/// True decodes the reply as UTF-8, false as code page 1252; the request is always sent as
		/// UTF-16.
		/// </summary>
		bool UseUtf8ResponseEncoding { get; set; }

		private ManualResetEvent connectDone = new ManualResetEvent( false );
		private ManualResetEvent sendDone = new ManualResetEvent( false );
		private ManualResetEvent receiveDone = new ManualResetEvent( false );

		/// <summary>
		/// Written by ReceiveCallback when the stream ends; stays empty if fewer than two bytes
		/// arrived.
		/// </summary>
		private String response = String.Empty;
		/// <summary>
		/// Gathers messages from the calling thread and every callback; copied, trimmed, into
		/// errorMessage when SubmitCommandPacket exits.
		/// </summary>
		private string errors = "";

		// State object for reading socket data asynchronously
		public class StateObject
		{
			// Size of receive buffer (4kb)
			public const int BufferSize = 4096;

			// Receive buffer.
			public byte[] buffer = new byte[BufferSize];

			// Work socket
			public Socket workSocket = null;

			// Receive buffer conversion to string
			public MemoryStream ms = new MemoryStream();
		}

		// Constructor
		public AsynchronousServerClient( string hostName, int hostPort, bool useUtf8ResponseEncoding )
		{
			this.HostName = hostName;
			this.HostPort = hostPort;

			this.UseUtf8ResponseEncoding = useUtf8ResponseEncoding;
		}


		// Attempt to send a packet to the server and get a response
		public bool SubmitCommandPacket( string commandPacket, out string serverResponse, out string errorMessage )
		{
			serverResponse = "";
			errorMessage = "";

			Socket client = null;
			try
			{
				// Create a TCP/IP socket.
				client = new Socket( AddressFamily.InterNetwork,
					SocketType.Stream, ProtocolType.Tcp );

				// Connect to the remote endpoint.
				client.BeginConnect( this.HostName,
					this.HostPort, ConnectCallback, client );
				
				// wait 60 seconds
				if (! connectDone.WaitOne( 60000, false) || !client.Connected )
				{
					// A failed EndConnect also ends here, as soon as ConnectCallback has recorded
					// the exception.
					errors += String.Format( L_PFServerClient.Can_connect_to_on_port, this.HostName, this.HostPort);
					return false;
				}

				// Send the packet
				Send( client, commandPacket );
				sendDone.WaitOne();

				// Receive the packet
				Receive( client );
				// Returns after a zero-byte read, meaning the server closed the connection, or
				// after a receive error; the reply has no other delimiter.
				receiveDone.WaitOne();

				// Release the socket.
				client.Shutdown( SocketShutdown.Both );
				client.Close();

				// response has it
				serverResponse = response;
			}
			catch ( Exception e )
			{
				errors += String.Format( L_PFServerClient.Exception_caught_in_SubmitCommandPacket, e.ToString() );
				return false;
			}
			finally
			{
				// Runs on every exit path, so errorMessage carries callback errors even when true
				// is returned.
				errorMessage = errors.Trim();
				if ( client != null ) client.Close();
			}

			return true;
		}

		private void ConnectCallback( IAsyncResult ar )
		{
			try
			{
				// Retrieve the socket from the state object.
				Socket client = (Socket)ar.AsyncState;

				// Complete the connection.
				client.EndConnect( ar );

				// Signal that the connection has been made.
				connectDone.Set();
			}
			catch ( Exception e )
			{
				errors += String.Format( L_PFServerClient.Exception_caught_in_ConnectCallback, e.ToString() );
				connectDone.Set();
			}
		}

		private void Receive( Socket client )
		{
			try
			{
				// Create the state object.
				StateObject state = new StateObject();
				state.workSocket = client;

				// Begin receiving the data from the remote device.
				client.BeginReceive( state.buffer, 0, StateObject.BufferSize, 0,
					new AsyncCallback( ReceiveCallback ), state );
			}
			catch ( Exception e )
			{
				errors += String.Format( L_PFServerClient.Exception_caught_in_Receive, e.ToString() );
				receiveDone.Set();
			}
		}

		private void ReceiveCallback( IAsyncResult ar )
		{
			try
			{
				// Retrieve the state object and the client socket 
				// from the asynchronous state object.
				StateObject state = (StateObject)ar.AsyncState;
				Socket client = state.workSocket;

				// Read data from the remote device.
				int bytesRead = client.EndReceive( ar );

				// Each chunk is copied into ms before the next BeginReceive reuses the same
				// 4096-byte buffer.
				if ( bytesRead > 0 )
				{
					// There might be more data, so store the data received so far.
					state.ms.Write( state.buffer, 0, bytesRead );
				
					// Get the rest of the data.
					client.BeginReceive( state.buffer, 0, StateObject.BufferSize, 0,
						new AsyncCallback( ReceiveCallback ), state );
				}
				else
				{
					// All the data has arrived; put it in response.
					if ( state.ms.Length > 1 )
					{
						// Decoding happens once over all collected bytes, so a multi-byte UTF-8
						// character split across two chunks still decodes correctly.
						if ( this.UseUtf8ResponseEncoding )
						{
							response = Encoding.GetEncoding( "utf-8" ).GetString( state.ms.ToArray(), 0, (int)state.ms.Length );
						}
						else
						{
							response = Encoding.GetEncoding(1252).GetString( state.ms.ToArray(), 0, (int)state.ms.Length ); // Client requests were coming in incorrecly decoded under utf-16 engine
						}
					}

					// Signal that all bytes have been received.
					receiveDone.Set();
				}
			}
			catch ( Exception e )
			{
				errors += String.Format( L_PFServerClient.Exception_caught_in_ReceiveCallback, e.ToString() );
				// Setting the event here too lets the caller stop waiting; it then returns true
				// with response unchanged and the exception text only in errorMessage.
				receiveDone.Set();
			}
		}

		private void Send( Socket client, String data )
		{
			// Convert the string data to byte data using UTF-16 encoding.
			byte[] byteData = Encoding.Unicode.GetBytes( data );

			client.BeginSend( byteData, 0, byteData.Length, 0,
				new AsyncCallback( SendCallback ), client );
		}

		private void SendCallback( IAsyncResult ar )
		{
			try
			{
				// Retrieve the socket from the state object.
				Socket client = (Socket)ar.AsyncState;

				// Complete sending the data to the remote device.
				client.EndSend( ar );

				// Signal that all bytes have been sent.
				sendDone.Set();
			}
			catch ( Exception e )
			{
				errors += String.Format( L_PFServerClient.Exception_caught_in_SendCallback, e.ToString() );
				sendDone.Set();
			}
		}

	}

}
// Reference:
// http://msdn.microsoft.com/en-us/library/bew39x2a.aspx
// http://msdn.microsoft.com/en-us/library/8xx3tyca.aspx
// http://msdn.microsoft.com/en-us/library/fx6588te.aspx
// http://msdn.microsoft.com/en-us/library/1399xe94.aspx
// http://msdn.microsoft.com/en-us/library/dxkwh6zw.aspx
