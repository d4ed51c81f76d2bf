/*
 * Base for one part of a MIME body. It keeps a header collection, its own boundary (used by nested
 * multipart parts) and the boundary of the enclosing message. WriteHeader emits the opening
 * "--messageBoundary" line, every header as "key: value", and an empty line; subclasses call it
 * from ToData before writing their bodies. The static GetHeaders and ExtractBoundary parse header
 * text for subclasses that read parts back. Equality is content type, ignoring case, plus
 * boundary, and MimePartCollection uses it to refuse duplicates and find parts.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace PELRILOR.Web.Mail.Mime
{
	public abstract class MimePart : System.ICloneable
	{
		#region [ Fields ]
		string						messageBoundary;
		string						contentType;
		string						boundary;
		NameValueCollection headers;
		#endregion

		#region [ Constructor ]

		public MimePart(string contentType, string boundary, string messageBoundary)
		{
			if( contentType == null )
				throw new ArgumentNullException("contentType");

			if( boundary == null )
				throw new ArgumentNullException("boundary");

			// The header is set first so it is the first key in the collection, and WriteHeader
			// emits keys in insertion order; SetContentType then stores the ASCII form in both
			// places.
			headers							= new NameValueCollection();
			headers["content-type"]			= contentType;
			SetContentType(contentType);

			this.boundary					= ArpaTextMessage.ToAscii(boundary);

			// Content Separator
			this.messageBoundary			= messageBoundary;
		}

		public MimePart(MimePart mimePart)
		{
			if( mimePart == null )
				throw new ArgumentNullException("mimePart");

			headers								= new NameValueCollection();

			// Assigning through the indexer keeps one value per key, and the string values make
			// the copy independent of the source collection.
			foreach( string key in mimePart.Headers.AllKeys )
				this.Headers[key]				= mimePart.Headers[key];

			this.boundary						= mimePart.boundary;
			this.contentType					= mimePart.contentType;
			this.messageBoundary				= mimePart.messageBoundary;
		}

		#endregion

		#region [ Public Properties ]
		public string ContentType
		{
			get { return contentType; }
		}

		public NameValueCollection Headers
		{
			get { return headers; }
		}
		#endregion

		#region [ Protected Properties ]
		/// <summary>
		/// Keeps the contentType field and the "content-type" header in step; subclasses call it to
		/// add parameters such as name or boundary.
		/// </summary>
		protected void SetContentType(string value)
		{
			if( value == null )
				throw new InvalidOperationException("value");

			contentType				= ArpaTextMessage.ToAscii(value);
			headers["content-type"]	= contentType;
		}

		public string Boundary
		{
			get { return boundary; }
		}

		public string MessageBoundary
		{
			get { return messageBoundary; }
		}
		#endregion

		#region [ Public Methods ]
		public virtual void WriteHeader(ArpaClientStream stream)
		{
			if( stream == null )
				throw new ArgumentNullException("stream");

			try
			{
				// The empty line before the delimiter ends the previous body, since a MIME
				// delimiter must begin its own line.
				stream.Write("");
				stream.Write(ArpaTextMessage.MakeTransparent(ArpaTextMessage.ToAscii(string.Concat("--" , MessageBoundary))));

				foreach( string key in headers.AllKeys )
					stream.Write(ArpaTextMessage.MakeTransparent(ArpaTextMessage.ToAscii(key + ": " + headers[key] )));
							
				stream.Write("");
			}
			catch( Exception ex )
			{
				throw new ApplicationException("An error occurred while writing the headers of the MIME part to the stream. " + ex.Message);
			}
		}

		#endregion
	
		public abstract void ToData(ArpaClientStream stream);

		#region [ Equals & GetHashCode ]
		public override bool Equals(object obj)
		{
			if( obj is MimePart && this == (MimePart) obj )
				return true;
			else
				return false;
		}

		public override int GetHashCode()
		{
			// From the content type, ignoring case, which every equal part shares.
			return ContentType.ToLower().GetHashCode();
		}
		#endregion

		public abstract object Clone();
		
		/// <summary>
		/// Returns how many lines were read, header block included, so the caller can skip past it.
		/// Each header line must contain ":"; the white space after it is skipped.
		/// </summary>
		public static int GetHeaders(string data, out NameValueCollection values)
		{
			values				= new NameValueCollection();
			int lineCount		= 0;
			
			StringReader reader	= new StringReader(data);
			string line			= reader.ReadLine();
			lineCount++;

			
			string key			= null;
			string val			= null;

			// Ends at the blank line after the headers, or at the end of the data.
			while( !string.IsNullOrEmpty(line) )
			{
				// A line without ':' gives -1 here and Substring throws, which ends parsing with
				// an exception.
				int keyValueIdx = line.IndexOf(":");
				key = line.Substring(0,keyValueIdx).ToLower();
				// Skips the colon and any white space after it, so "a:b", "a: b" and "a:" all work.
				val = line.Substring(keyValueIdx + 1).TrimStart();
				
				// A value ending in ';' is taken to carry more parameters on the next line, joined
				// with CRLF, e.g. "multipart/mixed;" then " boundary=x" gives
				// "multipart/mixed;\r\n boundary=x".
				while( val.EndsWith(";") )
				{
					val = val + "\r\n" + reader.ReadLine();
					lineCount++;
				}
							
				values[key] = val;

				// The count includes this read even when it returns null. With "a: b", an empty
				// line and a body, it returns 2, and Parse skips exactly the header and the empty
				// line.
				line = reader.ReadLine();
				lineCount++;

				if( line == null )
					return lineCount;

				// Folded lines starting with a space or tab are appended with their first
				// character dropped, so "Subject: a" followed by " b" gives "ab".
				if( line.StartsWith(" ") || line.StartsWith("\t") )
				{
					while( line != null && (line.StartsWith(" ") || line.StartsWith("\t")) )
					{
						val += line.Substring(1);
																		
						line = reader.ReadLine();
						lineCount++;
					}

					values[key] = val;
				}

			}

			return lineCount;
		}

		protected static string ExtractBoundary(string contentType)
		{
			// The search ignores case but the value keeps its original case, e.g.
			// "multipart/mixed; Boundary=\"Ab\"" gives "Ab"; null means no boundary parameter.
			int idx = contentType.ToLower().IndexOf("boundary=");
			if( idx < 0 ) 
				return null;

			// Skips "boundary=" (9 characters). A quoted value ends at its closing quote, a bare one
			// at a ';', white space or the end of the text.
			idx = idx + 9;
			if( idx < contentType.Length && contentType[idx] == '"' )
				return contentType.Substring(idx + 1,contentType.IndexOf("\"",idx + 1) - idx - 1);
			int lastIdx = contentType.IndexOfAny(new char[] {';',' ','\t','\r','\n'},idx);
			return lastIdx < 0 ? contentType.Substring(idx) : contentType.Substring(idx,lastIdx - idx);
		}

		#region [ Operators ]
		
		public static bool operator == (MimePart lhs, MimePart rhs)
		{
			if( object.Equals(lhs,null) && object.Equals(rhs,null) )
				return true;
			if( object.Equals(lhs,null) || object.Equals(rhs,null) )
				return false;

			// Parts with the same type and boundary count as equal even when their other headers
			// or bodies differ.
			return ( lhs.ContentType.ToLower() == rhs.ContentType.ToLower() && lhs.Boundary == rhs.Boundary );
		}

		public static bool operator != (MimePart lhs, MimePart rhs)
		{
			// Goes through the virtual Equals, so a subclass's own equality rule applies.
			return (! object.Equals(lhs,rhs) );
		}

		#endregion
	}
}
