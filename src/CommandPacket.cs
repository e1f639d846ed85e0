/*
 * Serializes a command verb and its variables into the XML text the server expects. The result
 * holds an XML declaration, a pf_command processing instruction and a pfjob:job_command root
 * carrying the verb as its name attribute, with optional job_variables and doc_variables children,
 * each holding one var element per entry.
 */
using System.Collections;
using System.Text;
using System.Xml;

namespace Pribedex.ServerClient
{
	class CommandPacket
	{
		// return a new command packet from the specified dictionaries, named as the "verb"
		// if projectType is "StudioID", set it as an attribute of the job_command element
		public static string MakeCommandPacket( string verb,
												Hashtable jobVariables,
												Hashtable docVariables,
												string projectType )
		{
			StringBuilder sb = new StringBuilder();

			//************************
			//* Build the XML Packet
			//*
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = Encoding.Unicode; // utf-16
			settings.Indent = true;
			settings.IndentChars = "\t";

			// Writing into a StringBuilder makes the declaration read utf-16, which matches the
			// UTF-16 bytes the socket clients send.
			using ( XmlWriter writer = XmlWriter.Create( sb, settings ) )
			{
				writer.WriteStartDocument();

				writer.WriteProcessingInstruction( "pf_command", "version=\"1.0\"" );

				writer.WriteStartElement( "pfjob", "job_command", "http://www.vendor.example/schemas" );
				writer.WriteAttributeString( "name", verb );

				if ( projectType != null )
				{
					writer.WriteAttributeString( "project_type", projectType );
				}

				// A null or empty table emits no wrapper element, so GetBuildString with null
				// yields just the root. Hashtable order is unspecified, so var order may vary
				// between runs.
				if ( jobVariables != null && jobVariables.Count > 0 )
				{
					writer.WriteStartElement( "pfjob", "job_variables", null );
					foreach ( string name in jobVariables.Keys )
					{
						// Passing the prefix with a null namespace reuses the namespace declared
						// on the root instead of declaring another.
						writer.WriteStartElement( "pfjob", "var", null );
						writer.WriteAttributeString( "name", name );

						string value = (string)jobVariables[name];
						if ( value == null ) value = "";
						writer.WriteString( value );

						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}

				if ( docVariables != null && docVariables.Count > 0 )
				{
					writer.WriteStartElement( "pfjob", "doc_variables", null );
					foreach ( string name in docVariables.Keys )
					{
						writer.WriteStartElement( "pfjob", "var", null );
						writer.WriteAttributeString( "name", name );

						string value = (string)docVariables[name];
						if ( value == null ) value = "";
						writer.WriteString( value );

						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}

				writer.WriteEndElement();

				// Flush moves buffered output into sb before it is read, since the writer is not
				// disposed until the using block ends.
				writer.Flush();

				return sb.ToString();
			}
		}
	}
}
