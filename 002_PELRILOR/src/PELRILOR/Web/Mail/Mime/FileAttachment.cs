using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using PELRILOR.Web.Mail.Mime;

namespace PELRILOR.Web.Mail.Mime
{
	/// <summary>
	/// RFC 1521 Message and Attachment Extensions.
	/// </summary>
	public class FileAttachment : MimePart
	{
		private ContentTransferEncoding encoding;
		private ContentDisposition		disposition;
		/// <summary>
		/// filename[0] is the path the bytes are read from; filename[1] is the name written into
		/// the content-disposition header. Both start as the path given to the constructor.
		/// </summary>
		private string[]				filename;
		private string					name;

		/// <summary>Constructor that allows you to set the content-type of the attachment.</summary>
		/// <param name="boundary">Identifies the start and end of the MIME part.</param>
		/// <param name="messageBoundary">Identifies the start and end of the message part.</param>
		/// <param name="filename">Filename and path of the file to embed. This will also be the name of the file when mail clients receive the file.</param>
		public FileAttachment(string contentType, string boundary, string messageBoundary,string filename) : base(contentType, boundary, messageBoundary)
		{
			if( filename == null )
				throw new ArgumentNullException("filename");

			if( File.Exists(filename) == false )
				throw new ApplicationException("filename does not exist.");		

			encoding = ContentTransferEncoding.Base64;
			disposition = ContentDisposition.Attachment;

			this.filename		= new string[2];
			this.filename[0]	= filename;
			this.filename[1]	= filename;

			// Name of the attachment will be same as the filename, excluding the path
			name = new FileInfo(this.Filename).Name;
			// The name parameter is appended to the caller's content type, so the Name setter can
			// find "; name=\"" later and replace it.
			SetContentType(contentType + "; name=\"" + name + "\"");

			Headers["content-transfer-encoding"]	= "base64";
			Headers["content-disposition"]			= "attachment; filename=\"" + name + "\"";
		}

		/// <summary>
		/// This constructor will set the content type to "application/octet-stream".
		/// </summary>
		public FileAttachment(string filename, string messageBoundary) : base("application/octet-stream", messageBoundary, messageBoundary)
		{
			if( filename == null )
				throw new ArgumentNullException("filename");

			if( File.Exists(filename) == false )
				throw new ApplicationException("filename does not exist.");		

			encoding = ContentTransferEncoding.Base64;
			disposition = ContentDisposition.Attachment;

			this.filename		= new string[2];
			this.filename[0]	= filename;
			this.filename[1]	= filename;

			// Name of the attachment will be same as the filename, excluding the path.
			name = new FileInfo(filename).Name;
			SetContentType("application/octet-stream" + "; name=\"" + name + "\"");

			Headers["content-transfer-encoding"]	= "base64";
			Headers["content-disposition"]			= "attachment; filename=\"" + name + "\"";
		}

		/// <summary>Copy constructor.</summary>
		public FileAttachment(FileAttachment fileAttachment) : base(fileAttachment)
		{
			disposition					= fileAttachment.disposition;
			encoding					= fileAttachment.encoding;
			filename					= new string[2];
			filename[0]					= fileAttachment.filename[0];
			filename[1]					= fileAttachment.filename[1];
			name						= fileAttachment.name;
		}

		/// <summary>
		/// Only Base64 passes the guard, so the QuotedPrintable branch of the switch is never
		/// reached.
		/// </summary>
		public ContentTransferEncoding Encoding
		{
			get { return (this.encoding); }
			set
			{
				if( value != ContentTransferEncoding.Base64 )
					throw new NotSupportedException("Only Base64 encoding is supported.");

				switch( value )
				{
					case ContentTransferEncoding.Base64:        Headers["content-transfer-encoding"] = "base64";           break;
					case ContentTransferEncoding.QuotedPrintable: Headers["content-transfer-encoding"] = "quoted-printable"; break;

					default:
						throw new NotSupportedException(value.ToString() + " is not supported.");
				}
				
				encoding = value;
			}
		}
		
		public string Name
		{
			get { return name; }
			set 
			{
				if( value == null )
					throw new InvalidOperationException("Name cannot be set to null.");

				// The content type must already hold "; name=\"" or the setter throws after name
				// has been changed.
				name = value;

				int nameIdx = this.ContentType.ToLower().IndexOf("; name=\"");
				if( nameIdx >= 0 )
				{
					string c = this.ContentType.Substring(0,nameIdx);
					c = c + "; name=\"" + name + "\"";

					SetContentType(c);
					// Reassigning Encoding to itself rewrites the content-transfer-encoding header
					// to match the current value.
					Encoding = Encoding;
				}
				else
					throw new ApplicationException("'Name' could not be found.");
			}
		}

		#region [ Convert To/From Quoted Printable ]

		/// <summary>[Static] Allows you to convert a stream of quoted printable data into a normal ASCII text stream.</summary>
		public static void FromQuotedPrintable(TextReader input, TextWriter output)
		{
			if( input == null )
				throw new ArgumentNullException("input");

			if( output == null )
				throw new ArgumentNullException("output");
		
			// Peek stops the loop at end of input, so an empty reader writes nothing.
			while( input.Peek() != -1 )
			{
				string line = input.ReadLine();
				// Each decoded line keeps its own line break unless it ended in a soft break "=",
				// so lines are written without an extra newline.
				output.Write(ConvertFromQuotedPrintable(line));
			}
		}

		/// <summary>[Static] Allows you to convert quoted printable data into a normal ASCII string.</summary>
		/// <param name="text">Quoted Printable data.</param>
		/// <returns>ASCII text.</returns>
		public static string FromQuotedPrintable(string text)
		{
			if( text == null )
				throw new ArgumentNullException("text");

			StringWriter s = new StringWriter();
			FromQuotedPrintable(new StringReader(text),s);
			
			s.Flush();
			s.Close();

			return s.ToString();
		}

		/// <summary>[Static] Allows you to convert a stream of normal ASCII text data to quoted printable data.</summary>
		public static void ToQuotedPrintable(TextReader input, TextWriter output)
		{
			if( input == null )
				throw new ArgumentNullException("input");

			if( output == null )
				throw new ArgumentNullException("output");
		
			while( input.Peek() != -1 )
			{
				string line = input.ReadLine();
				// Each source line is encoded on its own, and its line break is written as a plain
				// CRLF rather than encoded.
				output.Write(ConvertToQuotedPrintable(line) + "\r\n");
			}
		}

		/// <summary>[Static] Allows you to convert normal ASCII text into quoted printable format.</summary>
		/// <param name="text">ASCII text.</param>
		/// <returns>Quoted Printable data.</returns>
		public static string ToQuotedPrintable(string text)
		{
			if( text == null )
				throw new ArgumentNullException("text");

			StringWriter s = new StringWriter();
			ToQuotedPrintable(new StringReader(text),s);
			
			s.Flush();
			s.Close();

			return s.ToString();
		}

		private static string ConvertToQuotedPrintable(string text)
		{
			StringBuilder result = new StringBuilder(text);

			// "=" is escaped first; doing it after the other replacements would turn the "=" of
			// every inserted escape into "=3D".
			result = result.Replace("=","=3D");

			for( int characterValue = 9; characterValue <= 32; characterValue++ )
			{
				char toReplace = (char) characterValue;
				// Codes 9 to 32 (tab through space) are escaped as two uppercase hex digits, so a
				// space becomes "=20" and a tab "=09".
				result = result.Replace(toReplace.ToString(), "=" + characterValue.ToString("X2"));
			}

			for( int characterValue = 127; characterValue <= 255; characterValue++ )
			{
				char toReplace = (char) characterValue;
				result = result.Replace(toReplace.ToString(), "=" + characterValue.ToString("X"));
			}

			// A soft break "=\r\n" ends a line after at most 75 characters, so with its "=" no line
			// is longer than 76. A break that would cut an escape moves back before it, and the
			// next line starts after the three inserted characters.
			for( int i = 75; result.Length > i+1; i = i+78 )
			{
				if( result[i-1] == '=' ) i -= 1;
				else if( result[i-2] == '=' ) i -= 2;
				result = result.Insert(i,"=\r\n");
			}

			return result.ToString();
		}

		private static string ConvertFromQuotedPrintable(string line)
		{			
			try
			{
				// A trailing "=" is a soft break: it is removed and the line joins the next one.
				// Any other line gets its CRLF back.
				if( line.EndsWith("=") )
					line = line.Remove(line.LastIndexOf("="),1);
				else
					line = line + "\r\n";

				int  nextStartTagPos	= line.IndexOf("=");
				int  tagCount			= -1;
				int  ofs				= 0;
			
				// Counts the "=" characters in the line. tagCount starts at -1 because the final
				// failed search also increments it.
				while( ofs >= 0 )
				{
					ofs = line.IndexOf("=",ofs);
					if( ofs >= 0 )
						ofs++;
				
					tagCount++;
				}

				for( int currentTag = 0; currentTag < tagCount; currentTag++ )
				{
					string   hexValueStr = line.Substring(nextStartTagPos,3);

					// "=3D" is left in place until the end, so a decoded "=" is not read again as
					// the start of another escape.
					if( hexValueStr != "=3D" )
					{
						char hexValue = (char) int.Parse(hexValueStr.Substring(1), System.Globalization.NumberStyles.HexNumber);
						// Replace decodes every copy of this escape in the line at once, which is
						// why the loop can stop early when no "=" is left.
						line = line.Replace(hexValueStr, hexValue.ToString() );
					}

					nextStartTagPos = line.IndexOf("=", nextStartTagPos + 1 );
					if( nextStartTagPos < 0 )
						break;
				}

				return line.Replace("=3D", "=");
			}
			catch
			{
				// Any parse failure, such as an "=" with fewer than two hex digits after it, is
				// reported as a non quoted-printable line.
				throw new ApplicationException("'" + line + "' is not a quoted printable string.");
			}
		}

		#endregion

		public string Filename
		{
			get { return filename[0]; }
		}

		public ContentDisposition Disposition
		{
			get { return (this.disposition); }
			set
			{
				switch( value )
				{
					case ContentDisposition.Inline:
						Headers["content-disposition"] = "inline; filename=\"" + filename[1] + "\"";
						break;

					case ContentDisposition.Attachment:
						Headers["content-disposition"] = "attachment; filename=\"" + filename[1] + "\"";
						break;

					default:
						throw new NotSupportedException(value.ToString() + " is not supported.");
				}
				disposition = value;
			}
		}

		public string MimeFilename
		{
			get { return filename[1]; }
			set 
			{ 
				filename[1] = value;
				// Reassigning Disposition rewrites the content-disposition header with the new
				// filename[1].
				Disposition = Disposition;
			}
		}

		/// <summary>Converts the data in a stream to base64 encoded lines.</summary>
		/// <param name="input">Input stream.</param>
		/// <param name="output">Output stream.</param>
		public void ToBase64(Stream input, ArpaClientStream output)
		{
			if( input == null )
				throw new ArgumentNullException("input");

			if( output == null )
				throw new ArgumentNullException("output");

			try
			{
				// Input is read in 45-byte blocks, and 45 bytes encode to exactly 60 base64
				// characters with no padding. For example, 100 bytes gives two full blocks and a
				// 10-byte remainder, and only the last block may carry "=" padding.
				long numberOfReads			= input.Length / 45;
				// The cast happens before the modulo, which only matters for streams longer than
				// int.MaxValue.
				int  numberOfRemainingBytes = (int) input.Length % 45;

				for( long i = 0; i < numberOfReads; i++ )
				{
					byte[] buffer = this.Read(input,45);
					ToBase64Lines(output,buffer);
				}
				if( numberOfRemainingBytes > 0 )
				{
					byte[] buffer = this.Read(input, numberOfRemainingBytes);
					ToBase64Lines(output,buffer);
				}
			}
			catch( Exception ex )
			{
				throw new ApplicationException(ex.Message);
			}
		}

		public override void ToData(ArpaClientStream stream)
		{
			// The part header is written before the encoding check, so an unsupported encoding
			// still leaves the header in the output.
			base.WriteHeader(stream);

			if( this.Encoding != ContentTransferEncoding.Base64 )
				throw new NotSupportedException("Requested Encoding type is not supported/implemented.");

			try
			{
				// Disposed at the end of the block even when writing to the stream fails.
				using FileStream inputStream = new FileStream(this.Filename, FileMode.Open, FileAccess.Read, FileShare.Read);
				
				this.ToBase64(inputStream,stream);
			
				inputStream.Close();
			}
			catch( Exception ex )
			{
				throw new ApplicationException("An error occurred while data to the arpa client stream. " + ex.Message);
			}

		}
		
		private void ToBase64Lines(ArpaClientStream output, byte[] input)
		{
			StringBuilder b = new StringBuilder(Convert.ToBase64String(input));

			// Splits the encoded text into 76-character output lines. With 45-byte blocks each
			// block fits on one 60-character line.
			for( int i = 76; b.Length > i; )
			{
				output.Write(b.ToString().Substring(0,76));
				b = b.Remove(0,76);
			}

			if( b.Length > 0 )
				output.Write(b.ToString());
		}

		private byte[] Read(System.IO.Stream stream, int amount)
		{
			byte[] buffer   = new byte[amount];
			int    nbrBytes = stream.Read(buffer, 0, amount);
			
			// Stream.Read may return fewer bytes than asked, so this loops until the buffer is
			// full. A stream that ends early returns 0 on each read and the loop never exits.
			while( nbrBytes < amount )
				nbrBytes += stream.Read(buffer,nbrBytes,amount-nbrBytes);

			return buffer;
		}

		public override object Clone()
		{
			return new FileAttachment(this);
		}

		public override bool Equals(object obj)
		{
			if( obj is FileAttachment && this == (FileAttachment) obj )
				return true;
			else
				return false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode ();
		}

		#region [ Operators ]
		
		public static bool operator == (FileAttachment lhs, FileAttachment rhs)
		{
			if( System.Object.Equals(lhs,null) && System.Object.Equals(rhs,null) )
				return true;
			if( System.Object.Equals(lhs,null) || System.Object.Equals(rhs,null) )
				return false;

			// Two attachments are equal when their source paths match ignoring case. The
			// collection uses this to reject duplicates.
			return ( lhs.Filename.ToLower() == rhs.Filename.ToLower() );
		}

		public static bool operator != (FileAttachment lhs, FileAttachment rhs)
		{
			// object.Equals reaches the overridden Equals, and through it operator ==.
			return (! System.Object.Equals(lhs,rhs) );
		}

		#endregion
	
		public enum ContentTransferEncoding
		{
			Base64				= 0,
			QuotedPrintable		= 1,
		}

		public enum ContentDisposition
		{
			Inline				= 0,
			Attachment			= 1,
		}
	}
}
