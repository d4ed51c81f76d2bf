using System;
using System.Collections;
using System.Text;
using PELRILOR.Web;

namespace PELRILOR.Web.Pop3
{
	/// <summary>
	/// A message in an POP3 inbox.
	/// </summary>
	public struct Message: IComparable
	{
		/// <summary>
		/// One LIST entry holding the id and size as the server reported them; equality and
		/// ordering use Id only.
		/// </summary>
		private string id;
		private long length;

		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="id">The ID of the message.</param>
		/// <param name="length">The length of the message.</param>
		/// <exception cref="System.ArgumentNullException">id is null.</exception>
		public Message(string id, long length)
		{
			if(id == null)
			{
				throw new ArgumentNullException("id");
			}

			this.id = id;
			this.length = length;
		}

		/// <summary>
		/// Gets the message length.
		/// </summary>
		public long Length
		{
			get
			{
				return length;
			}
		}

		/// <summary>
		/// Gets the message ID.
		/// </summary>
		public string Id
		{
			get
			{
				return id;
			}
		}

		/// <summary>
		/// Compares this instance to a specified object and indicates whether this instance precedes, follows, 
		/// or appears in the same position in the sort order as the specified object.
		/// </summary>
		/// <param name="obj">An object to compare to this instance.</param>
		/// <returns>A 32 bit signed integer that represents the relationship of this instance to the target parameter.</returns>
		/// <exception cref="System.ArgumentException">obj is not the same type as this instance.</exception>
		public int CompareTo(object obj)
		{
			if(!(obj is Message))
			{
				throw new ArgumentException("obj is not the same type as this instance.");
			}

			// Ids are compared as strings, so "10" sorts before "9".
			return Id.CompareTo(((Message)obj).Id);
		}
	
		/// <summary>
		/// Converts the message to a string representation.
		/// </summary>
		/// <returns>The string representation of the message.</returns>
		public override string ToString()
		{
			return (this.Id + " " + this.Length.ToString());
		}

		/// <summary>
		/// Equals operator
		/// </summary>
		/// <param name="obj">A value to compare.</param>
		/// <returns>true or false.</returns>
		public override bool Equals(object obj)
		{
			if(!(obj is Message))
			{
				return false;
			}

			return (this == ((Message)obj));
		}

		/// <summary>
		/// Gets the hash code for this object.
		/// </summary>
		/// <returns>A hash code that represents this object.</returns>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// Equals operator
		/// </summary>
		/// <param name="lhs">The left hand object.</param>
		/// <param name="rhs">The right hand object.</param>
		/// <returns>true or false.</returns>
		public static bool operator == (Message lhs, Message rhs)
		{
			if(lhs == null && rhs == null)
			{
				return true;
			}

			if(lhs == null || rhs == null)
			{
				return false;
			}

			return (lhs.Id == rhs.Id);
		}

		/// <summary>
		/// Not equals operator
		/// </summary>
		/// <param name="lhs">The left hand object.</param>
		/// <param name="rhs">The right hand object.</param>
		/// <returns>true or false.</returns>
		public static bool operator != (Message lhs, Message rhs)
		{
			return (!(lhs == rhs));
		}
	}

	/// <summary>
	/// An object made to communicate with POP3 servers.
	/// </summary>
	public class Pop3
	{
		/// <summary>
		/// Built only by Connect after login succeeds. Commands and replies go strictly one at a
		/// time over this stream.
		/// </summary>
		private ArpaClientStream connection;
		
		private Pop3(ArpaClientStream connection)
		{
			this.connection = connection;
		}

		/// <summary>
		/// Connects to a POP3 server.
		/// </summary>
		/// <param name="ip">The IP address or host name of the server to connect to.</param>
		/// <param name="port">The port to connect to.</param>
		/// <param name="username">The username to use to log onto the server.</param>
		/// <param name="password">The password of the username being used to login.</param>
		/// <returns>An Pop3 object.</returns>
		/// <exception cref="System.ApplicationException">An exception can occur for a number of reasons. See the exception message for a full description.</exception>
		public static Pop3 Connect(string ip, short port, string username, string password)
		{
			// Connection failures propagate from CreateConnection as ApplicationException; a null
			// ip gives ArgumentNullException.
			ArpaClientStream connection = ArpaClientStream.CreateConnection(ip, port);

			// get initial reply
			string reply = connection.ReadLine();

			// On each refusal the stream is closed before throwing, and the server's reply line
			// becomes the exception message.
			if(Pop3.IsSuccess(reply) == false)
			{
				connection.Close();
				throw new ApplicationException(reply);
			}

			// send username
			connection.Write("USER " + username);

			reply = connection.ReadLine();

			if(Pop3.IsSuccess(reply) == false)
			{
				connection.Close();
				throw new ApplicationException(reply);
			}

			// send pwd
			connection.Write("PASS " + password);
		
			reply = connection.ReadLine();

			if(Pop3.IsSuccess(reply) == false)
			{
				connection.Close();
				throw new ApplicationException(reply);
			}

			// done.

			return (new Pop3(connection));
		}

		/// <summary>
		/// Determines weither or not a POP3 reply is successful.
		/// </summary>
		/// <param name="reply">The reply to check.</param>
		/// <returns>True or false.</returns>
		protected static bool IsSuccess(string reply)
		{
			// Success means the line starts with "+OK", case-sensitively; anything else, such as
			// "-ERR", is failure.
			return (reply.StartsWith("+OK"));
		}

		/// <summary>
		/// Retrieves a message from the server.
		/// </summary>
		/// <param name="id">The message ID.</param>
		/// <returns>The message as a text string.</returns>
		/// <exception cref="System.ApplicationException">An exception can occur for a number of reasons. See the exception message for a full description.</exception>
		/// <exception cref="System.ArgumentNullException">id is null.</exception>
		public string Retrieve(string id)
		{
			if(id == null)
			{
				throw new ArgumentNullException("id");
			}

			StringBuilder message = new StringBuilder();

			connection.Write("RETR " + id);
			
			string reply = connection.ReadLine();

			// On failure no body is read and the session stays open for further commands.
			if(Pop3.IsSuccess(reply) == false)
			{
				throw new ApplicationException(reply);
			}

			reply = connection.ReadLine();

			// A line holding only "." ends the response and is never appended.
			while(reply != ".")
			{
				// make sure its transparent: a line that begins with "." was sent with one more
				if(reply.StartsWith("."))
				{
					// Example: "..x" becomes ".x".
					reply = reply.Substring(1);
				}

				// Lines are rejoined with CRLF, so a non-empty result always ends with CRLF; an
				// empty body gives "".
				message.Append(reply + ArpaClientStream.CRLF);

				reply = connection.ReadLine();
			}

			return (message.ToString());
		}

		/// <summary>
		/// Gets the top X number of lines from a message in the inbox.
		/// </summary>
		/// <param name="id">The message ID.</param>
		/// <param name="lines">The number of lines to retrieve.</param>
		/// <returns>The message as a text string.</returns>
		/// <exception cref="System.ApplicationException">An exception can occur for a number of reasons. See the exception message for a full description.</exception>
		public string Top(string id, int lines)
		{
			// lines counts body lines after the headers; 0 returns the headers only.
			this.connection.Write("TOP " + id + " " + lines.ToString());

			StringBuilder msg = new StringBuilder();

			string reply = connection.ReadLine();

			if(Pop3.IsSuccess(reply) == false)
			{
				throw new ApplicationException(reply);
			}

			reply = connection.ReadLine();

			while(reply != ".")
			{
				// make sure its transparent: a line that begins with "." was sent with one more
				if(reply.StartsWith("."))
				{
					reply = reply.Substring(1);
				}

				msg.Append(reply + ArpaClientStream.CRLF);

				reply = connection.ReadLine();
			}

			return msg.ToString();
		}

		/// <summary>
		/// Ask's the server to delete a message.
		/// </summary>
		/// <param name="id">The message ID.</param>
		/// <returns>The reply of the server.</returns>
		/// <exception cref="System.ArgumentNullException">id is null.</exception>
		/// <exception cref="System.ApplicationException">The message ('id') could not be deleted from the inbox. See the exception message for reason.</exception>
		public string Delete(string id)
		{
			if(id == null)
			{
				throw new ArgumentNullException("id");
			}

			// no lock in inbox needed because the remote server should be sending transaction lock on this inbox.
			this.connection.Write("DELE " + id);

			string reply = connection.ReadLine();
			
			if(Pop3.IsSuccess(reply) == false)
			{
				throw new ApplicationException(reply);
			}

			// The server's "+OK" line is returned unchanged.
			return (reply);
		}

		/// <summary>
		/// Resets the inbox.
		/// </summary>
		/// <returns>The reply of the server.</returns>
		/// <exception cref="System.ApplicationException">Unable to reset the message inbox.</exception>
		public string Reset()
		{
			// clear any marked messages in inbox.
			this.connection.Write("RSET");

			string reply = connection.ReadLine();

			// no lock in inbox needed because the remote server should be sending transaction lock on this inbox.

			if(Pop3.IsSuccess(reply) == false)
			{
				throw new ApplicationException(reply);
			}

			return (reply);
		}

		/// <summary>
		/// Quits the session and disconnects from the remote POP3 server.
		/// </summary>
		/// <returns>The reply of the POP3 server.</returns>
		/// <exception cref="System.ApplicationException">Unable to connect to remote POP3 server.</exception>
		public string Quit()
		{
			this.connection.Write("QUIT");
			
			string reply = connection.ReadLine();

			// The stream is closed before the reply is checked, so it is closed even when the
			// server refuses.
			this.connection.Close();

			if(!(Pop3.IsSuccess(reply)))
			{
				throw new ApplicationException(reply);
			}

			return (reply);
		}

		/// <summary>
		/// Lists all the messages in the inbox.
		/// </summary>
		/// <param name="msgid">The message ID to return or an empty string.</param>
		/// <returns>An array of messages.</returns>
		/// <exception cref="System.ApplicationException">An exception can occur for a number of reasons. See the exception message for reason.</exception>
		public Message[] List(string msgid)
		{
			connection.Write("LIST " + msgid);
			
			string reply = connection.ReadLine();
			
			if(Pop3.IsSuccess(reply) == false)
			{
				throw new ApplicationException(reply);
			}

			ArrayList msgarray = new ArrayList();

			// with an id the server answers with that message on the "+OK" line alone, and no "." follows
			bool single = !string.IsNullOrEmpty(msgid);
			// "+OK " is four characters: "+OK 2 320" leaves "2 320".
			reply = single ? reply.Substring(4) : connection.ReadLine();
			
			while(reply != ".")
			{
				int space = reply.IndexOf(" ");
				// The parsed text keeps its leading space, which Int32.Parse allows: "1 120" gives
				// id "1" and length 120.
				int length = Int32.Parse(reply.Substring(space));
				msgarray.Add(new Message(reply.Substring(0, space), length));

				if(single)
				{
					// A single answer has no "." terminator, so nothing more is read.
					break;
				}

				reply = connection.ReadLine();
			}

			// Produces a typed Message array; with no entries it is empty, not null.
			return (Message[])msgarray.ToArray(typeof(Message));
		}
	}
}
