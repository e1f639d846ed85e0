/*
 * Performs the same single request-and-reply exchange as AsynchronousServerClient, but with
 * blocking socket calls on the caller's thread and no connect timeout. The host name is resolved
 * through DNS and the first returned IPv4 address is used; the request goes out as UTF-16 and the reply
 * is read until the server closes the connection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Pribedex.ServerClient
{
	// This ineffective usage of the socket was replaced by AsynchronousServerClient
	internal class ServerSocketClient
	{
		string HostName { get; set; }
		int HostPort { get; set; }

		bool UseUtf8ResponseEncoding { get; set; }

		public ServerSocketClient( string hostName, int hostPort, bool useUtf8ResponseEncoding )
		{
			this.HostName = hostName;
			this.HostPort = hostPort;

			this.UseUtf8ResponseEncoding = useUtf8ResponseEncoding;
		}

		public bool SubmitCommandPacket( string commandPacket, out string serverResponse, out string errorMessage )
		{
			serverResponse = "";
			errorMessage = "";

			Socket socket = null;
			MemoryStream ms = new MemoryStream();
			try
			{
				socket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );

				IPEndPoint ipe = new IPEndPoint( Array.Find( Dns.GetHostEntry( this.HostName ).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork ), this.HostPort );
				socket.Connect( ipe );

				socket.Send( Encoding.Unicode.GetBytes( commandPacket ) );

				byte[] buffer = new byte[4096];
				int bytesRead = 0;

				// Poll with -1 waits without limit for readability; when the peer closes, Receive
				// returns 0 and the loop ends.
				while ( socket.Poll( -1, SelectMode.SelectRead ) )
				{
					bytesRead = socket.Receive( buffer, 0, buffer.Length, SocketFlags.None );

					if ( bytesRead <= 0 )
					{
						break;
					}
					else
					{
						ms.Write( buffer, 0, bytesRead );
					}
				}

				socket.Shutdown( SocketShutdown.Both );

				ms.Flush();

				if ( UseUtf8ResponseEncoding )
				{
					serverResponse = Encoding.GetEncoding( "utf-8" ).GetString( ms.ToArray(), 0, (int)ms.Length );
				}
				else
				{
					// Unlike the asynchronous client, even a one-byte reply is decoded.
					serverResponse = Encoding.GetEncoding(1252).GetString( ms.ToArray(), 0, (int)ms.Length ); // Client requests were coming in incorrecly decoded under utf-16 engine
				}
			}
			catch ( Exception ex )
			{
				// Only the exception message is reported, and serverResponse stays "".
				errorMessage = string.Format( L_PFServerClient.Command_packet_submission_error, ex.Message );
				return false;
			}
			finally
			{
				if ( socket != null ) socket.Close();
				ms.Close();
			}


			return true;
		}
	}
}
