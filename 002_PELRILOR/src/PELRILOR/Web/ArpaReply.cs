using System;

namespace PELRILOR.Web 
{
	/// <summary>
	/// A reply from an Arpa protocol server.
	/// </summary>
	public struct ArpaReply
	{
		/// <summary>
		/// Parsed from a line shaped "NNN text" or "NNN-text"; '-' means more lines of the same
		/// reply follow.
		/// </summary>
		private bool isMultiline;
		private int replycode;
		private string replymessage;

		/// <summary>
		/// Creates a new arpa reply.
		/// </summary>
		/// <param name="message">The reply to parse.</param>
		/// <exception cref="System.ArgumentException">Invalid message received.</exception>
		public ArpaReply(string message)
		{
			try
			{
				replycode = Int32.Parse(message.Substring(0,3));
				// Index 3 must exist: "250" alone throws, and the catch rewraps that. Any
				// character other than '-' counts as a final line.
				if(message[3] == '-')
				{
					isMultiline = true;
				}
				else
					isMultiline = false;
				// Example: "250 OK" gives code 250 and message "OK"; a line of exactly four
				// characters gives an empty message.
				replymessage = message.Substring(4);
			}
			catch(Exception e)
			{
				// A null message also lands here, wrapped the same way.
				throw new ArgumentException("Invalid message received.", "message", e);
			}
		}

		/// <summary>
		/// The numeric reply code returned by the server.
		/// </summary>
		public int ReplyCode
		{
			get
			{
				return (replycode);
			}
		}

		/// <summary>
		/// The message that is to follow.
		/// </summary>
		public string ReplyMessage
		{
			get
			{
				return (replymessage);
			}
		}

		/// <summary>
		/// Whether or not the message is on multiple lines.
		/// </summary>
		public bool MultipleLines
		{
			get
			{
				return (isMultiline);
			}
		}

		/// <summary>
		/// Equals operator
		/// </summary>
		/// <param name="obj">A value to compare.</param>
		/// <returns>true or false.</returns>
		public override bool Equals(Object obj)
		{
			if(!(obj is ArpaReply))
			{
				return false;
			}

			return (this == ((ArpaReply)obj));
		}

		/// <summary>
		/// Gets the hash code for this object.
		/// </summary>
		/// <returns>A hash code that represents this object.</returns>
		public override int GetHashCode()
		{
			// From the reply code, which is all that == compares.
			return this.ReplyCode.GetHashCode();
		}

		/// <summary>
		/// Equals operator
		/// </summary>
		/// <param name="lhs">The left hand object.</param>
		/// <param name="rhs">The right hand object.</param>
		/// <returns>true or false.</returns>
		public static bool operator == (ArpaReply lhs, ArpaReply rhs)
		{
			// The casts to object keep these null checks from calling this operator again.
			if((object)lhs == null && (object)rhs == null)
			{
				return true;
			}

			if((object)lhs == null || (object)rhs == null)
			{
				return false;
			}

			// Only the code is compared, so replies with different text but the same code are
			// equal.
			return (lhs.ReplyCode == rhs.ReplyCode);
		}

		/// <summary>
		/// Not equals operator
		/// </summary>
		/// <param name="lhs">The left hand object.</param>
		/// <param name="rhs">The right hand object.</param>
		/// <returns>true or false.</returns>
		public static bool operator != (ArpaReply lhs, ArpaReply rhs)
		{
			return (!(lhs == rhs));
		}

		/// <summary>
		/// Converts the reply code to a string equivilant.
		/// </summary>
		/// <returns>A representation of the reply code in its string form.</returns>
		public override string ToString()
		{
			// Always rebuilt with a space, even if the reply came from a continued "NNN-" line.
			return (this.ReplyCode.ToString() + " " + this.ReplyMessage);
		}
	}
}
