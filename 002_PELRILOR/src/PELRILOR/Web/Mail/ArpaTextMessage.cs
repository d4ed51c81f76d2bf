using System;
using System.Text;

namespace PELRILOR.Web.Mail
{
	/// <summary>
	/// A text message that adheres to the RFC 822 specification.
	/// </summary>
	public class ArpaTextMessage: IMailMessage, ICloneable
	{
		/// <summary>
		/// Holds the header values and body; ToData writes them as the DATA content of an SMTP
		/// session.
		/// </summary>
		private DateTime	date;
		private MailAddressCollection to;
		private MailAddressCollection bcc;
		private MailAddressCollection cc;
		private IMailAddress from;
		private IMailAddress replyTo;
		private IMailAddress readReceipt;
		private string subject;
		private string message;
		private string messageid;

		/// <summary>
		/// Constructs a new arpa text message object.
		/// </summary>
		public ArpaTextMessage()
		{
			this.to = new MailAddressCollection();
			this.bcc = new MailAddressCollection();
			this.cc = new MailAddressCollection();
			this.subject = "";
			this.message = "";
			this.messageid = null;
			// Local time when the object is built; it is not refreshed when the message is sent.
			this.date = DateTime.Now;
		}

		/// <summary>
		/// Copy constructor.
		/// </summary>
		/// <param name="arpaTextMessage">An ArpaTextMessage object to copy.</param>
		/// <exception cref="System.ArgumentNullException">arpaTextMessage is null.</exception>
		public ArpaTextMessage(ArpaTextMessage arpaTextMessage)
		{
			if(arpaTextMessage == null)
			{
				throw new ArgumentNullException("arpaTextMessage");
			}

			// Collections and addresses are cloned, so changing the copy never changes the
			// original.
			this.bcc = (MailAddressCollection)arpaTextMessage.bcc.Clone();
			this.cc = (MailAddressCollection)arpaTextMessage.cc.Clone();
			this.date = arpaTextMessage.date;
			// From, ReadReceipt and ReplyTo start as null in a new message, so each is checked
			// before cloning.
			this.from = arpaTextMessage.from == null ? null : (IMailAddress)arpaTextMessage.from.Clone();
			this.message = arpaTextMessage.message;
			this.messageid = arpaTextMessage.messageid;
			this.readReceipt = arpaTextMessage.readReceipt == null ? null : (IMailAddress)arpaTextMessage.readReceipt.Clone();
			this.replyTo = arpaTextMessage.replyTo == null ? null : (IMailAddress)arpaTextMessage.replyTo.Clone();
			this.subject = arpaTextMessage.subject;
			this.to = (MailAddressCollection)arpaTextMessage.to.Clone();
		}

		/// <summary>
		/// Implements ICloneable::Clone.
		/// </summary>
		/// <returns>A copy of this object.</returns>
		public virtual object Clone()
		{
			return new ArpaTextMessage(this);
		}

		/// <summary>
		/// Gets the to addresses.
		/// </summary>
		public virtual MailAddressCollection To
		{
			get
			{
				return this.to;
			}
		}

		/// <summary>
		/// Gets or sets the from address.
		/// </summary>
        /// <exception cref="System.InvalidOperationException">From cannot be null.</exception>
		public virtual IMailAddress From
		{
			get
			{
				return this.from;
			}
			set
			{
				if(value == null)
				{
					// Null is rejected here, but a new message still has no From until one is set;
					// SendData refuses to send without one.
					throw new System.InvalidOperationException("From");
				}

				this.from = value;
			}
		}

		/// <summary>
		/// Gets or sets the message ID.
		/// </summary>
		public virtual string MessageId
		{
			get
			{
				return this.messageid;
			}
			set
			{
				this.messageid = value;
			}
		}

		/// <summary>
		/// Gets or sets the read receipt address.
		/// </summary>
		/// <remarks>
		/// This property can be set to null to specify no read receipt should be requested.
		/// </remarks>
		public virtual IMailAddress ReadReceipt
		{
			get
			{
				return this.readReceipt;
			}
			set
			{
				// Null is allowed here. ReplyTo's setter refuses null, yet it also starts as null,
				// and its header is skipped while it is null.
				this.readReceipt = value;
			}
		}

		/// <summary>
		/// Gets or sets the address the client should use when replying to this mail.
		/// </summary>
        /// <exception cref="System.InvalidOperationException">ReplyTo cannot be null.</exception>
		public virtual IMailAddress ReplyTo
		{
			get
			{
				return this.replyTo;
			}
			set
			{
				if(value == null)
				{
					throw new System.InvalidOperationException("ReplyTo");
				}

				this.replyTo = value;
			}
		}

		/// <summary>
		/// Gets or sets the subject.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">Subject cannot be null.</exception>
		public virtual string Subject
		{
			get
			{
				return this.subject;
			}
			set
			{
				if(value == null)
				{
					throw new System.InvalidOperationException("Subject");
				}

				// CR and LF are kept here; SingleLine removes them only when the header is
				// written.
				this.subject = ToAscii(value);
			}
		}

		/// <summary>
		/// Gets or sets the date and time.
		/// </summary>
		public virtual DateTime Date
		{
			get
			{
				return this.date;
			}
			set
			{
				this.date = value;
			}
		}

		/// <summary>
		/// Gets the blind carbon copy addresses.
		/// </summary>
		public virtual MailAddressCollection Bcc
		{
			get
			{
				return this.bcc;
			}
		}

		/// <summary>
		/// Gets the carbon copy addresses.
		/// </summary>
		public virtual MailAddressCollection Cc
		{
			get
			{
				return this.cc;
			}

		}

		/// <summary>
		/// Gets or sets the message.
		/// </summary>
        /// <exception cref="System.InvalidOperationException">message cannot be null.</exception>
		public virtual string Message
		{
			get
			{
				return this.message;
			}
			set
			{
				if(value == null)
				{
					throw new System.InvalidOperationException("message");
				}

				this.message = ToAscii(value);
			}
		}

		/// <summary>
		/// Writes the message in a format that is to be sent across a data stream.
		/// </summary>
		/// <param name="stream">The stream to write to.</param>
		/// <exception cref="System.ArgumentNullException">stream is null.</exception>
		public virtual void ToData(ArpaClientStream stream)
		{
			if(stream == null)
			{
				throw new ArgumentNullException("stream");
			}

			// Headers must go first; WriteMessage starts with the blank line that separates them
			// from the body.
			this.WriteHeaders(stream);
			this.WriteMessage(stream);
		}

		/// <summary>
		/// Converts text to ascii.
		/// </summary>
		/// <param name="text">The text to convert.</param>
		/// <returns>A new string that is ascii equiv. of 'text' or string.empty if text is null.</returns>
		public static string ToAscii(string text)
		{
			if(text == null)
			{
				return (String.Empty);
			}

			// The round trip through bytes replaces non-ASCII characters with '?': "café" becomes
			// "caf?".
			return (Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(text)));
		}

		/// <summary>
		/// Writes the headers to the stream.
		/// </summary>
		/// <param name="stream">The stream to the remote server.</param>
		/// <exception cref="System.ArgumentNullException">stream is null.</exception>
		protected virtual void WriteHeaders(ArpaClientStream stream)
		{
			if(stream == null)
			{
				throw new ArgumentNullException("stream");
			}

			// RFC 822 day and month names are English whatever the current culture.
			stream.Write(MakeTransparent(SingleLine("Date: " + this.Date.ToString("ddd, dd MMM yyyy HH:mm:ss zz00", System.Globalization.CultureInfo.InvariantCulture))));
			// A null From gives a "From: " line with nothing after it.
			stream.Write(MakeTransparent(SingleLine("From: " + this.From?.ToString())));
			stream.Write(MakeTransparent(SingleLine("Subject: " + this.Subject)));

			// Written without CRLF, so the collection text that follows completes the same header
			// line. An empty collection leaves "To: " with no value.
			stream.WriteAsIs(MakeTransparent("To: "));
			stream.Write(MakeTransparent(SingleLine(this.To.ToString())));

			stream.WriteAsIs(MakeTransparent("Cc: "));
			stream.Write(MakeTransparent(SingleLine(this.Cc.ToString())));

			if(this.ReplyTo != null)
			{
				stream.Write(MakeTransparent(SingleLine("Reply-To: " + this.ReplyTo.ToString())));
			}

			if(this.messageid != null)
			{
				stream.Write("Message-ID: " + MakeTransparent(SingleLine(ArpaTextMessage.ToAscii(this.messageid))));
			}

			if(this.ReadReceipt != null)
			{
				stream.Write(MakeTransparent(SingleLine("Disposition-Notification-To: " + this.ReadReceipt.ToString())));
			}
		}

		/// <summary>
		/// Replaces line breaks so that a header value stays on one line.
		/// </summary>
		/// <param name="text">The header text.</param>
		/// <returns>The text without CR or LF characters.</returns>
		private static string SingleLine(string text)
		{
			if(text == null)
			{
				return (String.Empty);
			}

			// "\r\n" is replaced first so that a CRLF pair becomes one space, not two.
			return text.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
		}

		/// <summary>
		/// Makes sure the data is transparent as described in RFC 821.
		/// </summary>
		/// <param name="text">The text to make transparent.</param>
		/// <returns>All periods appended with another period.</returns>
		public static string MakeTransparent(string text)
		{
			if(text == null)
			{
				return (String.Empty);
			}

			// make sure the data is transparent.
			text = text.Replace("\r\n.", "\r\n..");

			// The replace only covers dots that follow a line break; a dot at the very start is
			// doubled here. Example: ".x\r\n.y" becomes "..x\r\n..y".
			if(text.StartsWith("."))
			{
				text = "." + text;
			}

			return (text);
		}

		/// <summary>
		/// Writes the message to the stream.
		/// </summary>
		/// <param name="stream">The stream to the remote server.</param>
		/// <exception cref="System.ArgumentNullException">stream is null.</exception>
		protected virtual void WriteMessage(ArpaClientStream stream)
		{
			if(stream == null)
			{
				throw new ArgumentNullException("stream");
			}

			// The last header line already ended with CRLF; this extra CRLF makes the empty line
			// that starts the body.
			stream.Write("\r\n" + ArpaTextMessage.MakeTransparent(this.Message));
		}
	}
}
