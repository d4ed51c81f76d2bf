/*
 * Models a multipart MIME mail message on top of ArpaTextMessage: a content type (multipart/mixed
 * by default), a boundary, a priority and a collection of parts. ToData writes the base headers,
 * then MIME-Version, Content-Type with the boundary parameter and X-Priority, then the preamble
 * text. After that it writes each part in collection order, then the closing "--boundary--" line.
 * Each part writes its own opening delimiter from the MessageBoundary it was built with, so the
 * parts must be built with this message's Boundary for the delimiters to match.
 */
using System;
using PELRILOR.Web.Mail;
using PELRILOR.Web.Mail.Mime;

namespace PELRILOR.Web.Mail.Mime
{
	public class MimeMessage : ArpaTextMessage
	{
		#region [ Fields ]

		MimePartCollection				mimeParts;
		string							contentType;
		string							boundary;
		MailPriority					priority;

		#endregion
		
		#region [ Static ]

		// RFC 1521
		public static string GenerateBoundary()
		{
			// Pausing before reading the clock makes back-to-back calls read different tick
			// counts, so their boundaries differ.
			System.Threading.Thread.Sleep(187);

			string boundary =	"PELRILOR.Web.Mail." +
								System.DateTime.Now.Ticks.ToString() + "@" +
								System.Environment.MachineName;

			// Punctuation in the prefix and machine name is folded to '@', e.g.
			// "PELRILOR.Web.Mail.123@HOST-1" becomes "PELRILOR@Web@Mail@123@HOST@1"; the "--=_"
			// prefix is added afterwards, so its dashes and '=' survive.
			boundary = boundary.Replace('.','@');
			boundary = boundary.Replace('/','@');
			boundary = boundary.Replace('+','@');
			boundary = boundary.Replace('\\','@');
			boundary = boundary.Replace(',','@');
			boundary = boundary.Replace('-','@');
			boundary = boundary.Replace('=','@');
			boundary = boundary.Replace('?','@');
			boundary = "--=_" + boundary;

			// Cut to 64 characters, inside the 70 MIME allows for a boundary; a long machine name
			// loses its tail.
			if( boundary.Length > 64 )
				return boundary.Substring(0,64);

			return (boundary);
		}
		
		#endregion

		#region [ Constructors ]

		public MimeMessage(string contentType, string boundary) : base()
		{
			if( contentType == null )
				throw new System.ArgumentNullException("contentType");

			if( boundary == null )
				throw new System.ArgumentNullException("boundary");

			this.ContentType	= contentType;
			this.boundary		= boundary;
			mimeParts			= new MimePartCollection();
			priority			= MailPriority.Normal;

			// Preamble text, written after the headers and before the first part, where MIME-aware
			// readers ignore it.
			this.Message		= "This is a MIME encoded message.";
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		public MimeMessage() : base()
		{
			this.ContentType	= "multipart/mixed";
			boundary			= MimeMessage.GenerateBoundary();
			mimeParts			= new MimePartCollection();
			priority			= MailPriority.Normal;

			this.Message		= "This is a MIME encoded message.";
		}

		public MimeMessage(MimeMessage mimeMessage) : base(mimeMessage)
		{
			this.ContentType	= mimeMessage.ContentType;
			this.boundary		= mimeMessage.boundary;			
			// Parts are cloned through the collection, so the copy can be changed without touching
			// the source message.
			this.mimeParts		= (MimePartCollection) mimeMessage.mimeParts.Clone();
			this.priority		= mimeMessage.priority;
			this.Message		= mimeMessage.Message;
		}

		#endregion
		
		public MimePartCollection MimeParts
		{
			get { return mimeParts; }
		}

		protected MimePartCollection MimePartCollection
		{
			get { return mimeParts; }
		}

		public string MimeVersion
		{
			get { return "1.0"; }
		}

		#region [ Content Type ]

		public string ContentType
		{
			get { return contentType; }
			set 
			{
				if( value == null )
					throw new System.InvalidOperationException("ContentType");

				contentType = ToAscii(value);
			}
		}

		#endregion

		#region [ Boundary ]

		/// <summary>
		/// Boundary that seperates this MIME email message.
		/// </summary>
		public string Boundary
		{
			get { return boundary; }
		}

		#endregion

		#region [ Priority ]

		public MailPriority Priority
		{
			get { return priority; }
			set
			{
				priority = value;
			}
		}

		#endregion

		#region [ OnToData & WriteHeaders ]
		
		protected override void WriteHeaders(ArpaClientStream stream)
		{
			if( contentType == null )
				throw new ArgumentNullException("stream");

			base.WriteHeaders (stream);

			try
			{
				stream.Write(MakeTransparent(ToAscii( "MIME-Version: " + MimeVersion )));
				stream.Write(MakeTransparent(ToAscii( "Content-Type: " + this.ContentType + "; boundary=\"" + this.Boundary + "\"" )));
				stream.Write(MakeTransparent(ToAscii( "X-Priority: " + Priority.ToString("D") )));
				// The leading "\r\n" leaves an empty line ending the header block, so Message
				// lands in the body as the preamble.
				stream.Write(MakeTransparent(ToAscii( "\r\n" + this.Message) ));
			}
			catch( Exception ex )
			{
				throw new ApplicationException("An error occurred while writing the headers to the arpa client stream. " + ex.Message);
			}
		}

		public override void ToData(ArpaClientStream stream)
		{
			if( contentType == null )
				throw new System.ArgumentNullException("stream");

			WriteHeaders(stream);
				
			try
			{
				// Each part writes its own "--" + MessageBoundary line and headers before its
				// body.
				foreach( MimePart part in this.MimePartCollection )
					part.ToData(stream);
							
				// The empty line and "--boundary--" close the multipart body after the last part;
				// with no parts only the closing delimiter follows the preamble.
				stream.Write("");
				stream.Write(MakeTransparent(ToAscii("--" + this.Boundary + "--")));
			}
			catch( Exception ex )
			{
				throw new ApplicationException("An error occurred while writing the mime parts to the arpa client stream. " + ex.Message);

			}
		}

		#endregion

		public override object Clone()
		{
			return new MimeMessage(this);
		}
	}
}
