/*
 * A MIME part whose body is text held in a StringBuilder, plus parsers that rebuild parts from raw
 * message text. Parse(string) reads the top-level headers with GetHeaders and skips the lines they
 * took. When content-type names no boundary, it keeps the rest as one body; otherwise it keeps
 * everything from "--boundary" through "--boundary--". Parse(MimePartContent) then splits such a
 * body into one part per delimiter, reading each part's headers and body with GetMimePart. ToData
 * writes the headers through WriteHeader and the body as stored.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace PELRILOR.Web.Mail.Mime
{
	public class MimePartContent : MimePart
	{		
		protected StringBuilder content;

		public MimePartContent(string contentType, string boundary, string messageBoundary, string content) : base(contentType, boundary, messageBoundary)
		{
			this.content		= new StringBuilder(content);
		}

		public MimePartContent(MimePartContent mimePartContent) : base(mimePartContent)
		{
			this.content		= new StringBuilder(mimePartContent.content.ToString());
		}

		public static MimePartContent[] Parse(MimePartContent content)
		{
			if( content == null )
				throw new ArgumentNullException("content");

			StringReader reader		= new StringReader(content.Content);
			System.Collections.ArrayList parts = new System.Collections.ArrayList();
			
			string line				= reader.ReadLine();
			// Lines before the first delimiter are a preamble, such as the blank line that begins
			// the body of a nested multipart part.
			while( line != null && line != "--" + content.Boundary )
				line = reader.ReadLine();

			// GetMimePart leaves line on the delimiter that ended the part, so "--b" loops again
			// and "--b--" or null stops. E.g. "--b", "content-type: text/plain", "", "hi", "--b--"
			// gives one part with body "hi\r\n".
			while( line == "--" + content.Boundary )
			{
				parts.Add(GetMimePart(reader,content.Boundary,out line));

				if( line == "--" + content.Boundary + "--" )
					break;
			}
			return (MimePartContent[]) parts.ToArray(typeof(MimePartContent));
		}

		private static MimePartContent GetMimePart(StringReader data, string boundary, out string line)
		{
			if( data == null )
				throw new ArgumentNullException("data");

			if( boundary == null )
				throw new ArgumentNullException("boundary");

			if( boundary == string.Empty )
				throw new ArgumentException("boundary cannot be an empty string.");

			line				= data.ReadLine();
			StringWriter output = new StringWriter();

			// Header lines run until the first blank line, or the end of the input.
			while( !string.IsNullOrEmpty(line) )
			{
				output.WriteLine( line );
				line = data.ReadLine();
			}

			output.Flush();
			output.Close();


			NameValueCollection headers;
			// Every part needs a content-type header; without one ExtractBoundary receives null
			// and throws.
			GetHeaders(output.ToString(),out headers);

			// A nested multipart part has a boundary of its own, "" for any other part.
			MimePartContent part = new MimePartContent(headers["content-type"],ExtractBoundary(headers["content-type"]) ?? "",boundary,"");
			
			// Copying all parsed headers rewrites content-type with the same value and adds the
			// rest.
			foreach( string key in headers.AllKeys )
				part.Headers[key] = headers[key];

			output = new StringWriter();
			line   = data.ReadLine();
			
			// The body runs up to the next delimiter, and that delimiter line is handed back
			// through line; at the end of the input line is null.
			while( line != null && line != "--" + boundary && line != "--" + boundary + "--" )
			{
				output.WriteLine(line);
				line = data.ReadLine();
			}
			
			output.Flush();
			output.Close();
			
			part.Content = output.ToString();
			return part;
		}


		public static MimePartContent Parse(string data)
		{
			if( data == null )
				throw new ArgumentNullException("data");
			
			NameValueCollection headers;
			// lineCount covers the header block and its empty separator line, so the reader below
			// starts at the body.
			int lineCount = GetHeaders(data,out headers);
			
			string contentType = headers["content-type"];
			if( contentType == null )
				throw new ApplicationException("The content type could not be located.");
			
			string boundary = ExtractBoundary(contentType);
			
			StringReader reader = new StringReader(data);
			for( int i = 0; i < lineCount; i++ )
				reader.ReadLine();

			string line         = null;
			StringWriter output = new StringWriter();
			MimePartContent mimePart = null;
			
			if( boundary == null )
			{
				// A part without a boundary gets empty boundaries, and of the parsed headers only
				// content-type and content-transfer-encoding are carried over.
				mimePart			= new MimePartContent(contentType,"","","");
				mimePart.Headers["content-type"] = headers["content-type"];
				
				if( headers["content-transfer-encoding"] != null )
				{
					mimePart.Headers["content-transfer-encoding"] = 
						headers["content-transfer-encoding"];
				}

				while( reader.Peek() != -1 )
					output.WriteLine(reader.ReadLine());
			}
			else
			{
				// Both boundaries are the extracted one, so a later Parse(MimePartContent) looks
				// for "--" + that value.
				mimePart = new MimePartContent(contentType,boundary,boundary,"");

				if( reader.Peek() == -1 )
					throw new ApplicationException("End of text reached prematurely.");

				line = reader.ReadLine();

				// Lines before the opening delimiter are dropped; reaching the end of input before
				// it throws.
				while( line != "--" + boundary )
				{
					if( reader.Peek() == -1 )
						throw new ApplicationException("The start boundary could not be located.");
					line = reader.ReadLine();
				}

				// The opening delimiter is kept in Content so the part-splitting Parse can find
				// it.
				output.WriteLine(line);
				line = reader.ReadLine();

				// Throws when the line after the opening delimiter is the last one in the input.
				if( reader.Peek() == -1 )
					throw new ApplicationException("The end boundary could not be located.");

				while( line != "--" + boundary + "--" )
				{
					if( reader.Peek() == -1 )
					{
						// When input runs out, the last line is kept and the closing delimiter is
						// written anyway so the content stays terminated.
						output.WriteLine(line);
						line = "--" + boundary + "--";
						break;
					}

					output.WriteLine(line);
					line = reader.ReadLine();
				}

				// Written without a line break, so Content ends exactly with "--boundary--".
				output.Write(line);
			}

			output.Flush();
			output.Close();

			mimePart.Content = output.ToString();
			return mimePart;
		}

		public string Content
		{
			get { return content.ToString(); }
			set
			{
				content = new StringBuilder(value);
			}
		}

		public override void ToData(ArpaClientStream stream)
		{
			base.WriteHeader(stream);

			if( stream == null )
				throw new ArgumentNullException("stream");

			try
			{
				// The body is written as stored, with MakeTransparent but without the ToAscii
				// applied to headers.
				stream.Write(ArpaTextMessage.MakeTransparent(this.Content));
			}
			catch( Exception ex )
			{
				throw new ApplicationException("An error occurred while writing data to the arpa client stream. " + ex.Message);
			}
		}

		public override bool Equals(object obj)
		{
			if( obj is MimePartContent && this == (MimePartContent) obj )
				return true;
			else
				return false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode ();
		}

		#region [ Operators ]
		
		public static bool operator == (MimePartContent lhs, MimePartContent rhs)
		{
			if( object.Equals(lhs,null) && object.Equals(rhs,null) )
				return true;
			if( object.Equals(lhs,null) || object.Equals(rhs,null) )
				return false;

			// Equality is the exact, case-sensitive content type without the boundary;
			// MimePartCollection relies on it to find and refuse parts.
			return ( lhs.ContentType == rhs.ContentType );
		}

		public static bool operator != (MimePartContent lhs, MimePartContent rhs)
		{
			return (! object.Equals(lhs,rhs) );
		}

		#endregion

		public override object Clone()
		{
			return new MimePartContent(this);
		}
	}
}
