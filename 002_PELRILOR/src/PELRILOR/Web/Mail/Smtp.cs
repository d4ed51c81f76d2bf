using System;
using System.Text;
using PELRILOR.Web;

namespace PELRILOR.Web.Mail
{
	/// <summary>
	/// A Smtp object is a object for sending e-mails. With one method, you can send an e-mail. With another 
	/// method you can send an e-mail and authenticate without having to use an CDO.
	/// </summary>
    public class Smtp
    {
		/// <summary>
		/// Sends a mail message for a authenticated SMTP server.
		/// </summary>
		/// <param name="server">The server to send the mail to.</param>
		/// <param name="message">The mail message to send.</param>
		/// <param name="username">The username to remote server.</param>
		/// <param name="password">The password to the remote server.</param>
		public static void Send(string server, IMailMessage message, string username, string password)
		{
			if(server == null)
			{
				throw new ArgumentNullException("server");
			}

			if(message == null)
			{
				throw new ArgumentNullException("message");
			}

			if(username == null)
			{
				throw new ArgumentNullException("username");
			}

			if(password == null)
			{
				throw new ArgumentNullException("password");
			}

			// Stays null only if CreateConnection throws, and that exits before the try whose
			// finally calls Close.
			ArpaClientStream connection = null;
			ArpaReply r;
		
			try 
			{
				// default port for an SMTP server
				connection = ArpaClientStream.CreateConnection(server, 25);
			}
			catch(Exception e) 
			{
				throw new ApplicationException("A connection to the SMTP server could not be made. " + e.Message);
			}

			try 
			{		
				// obtain server startup message
				try 
				{
					// read all data available
					r = connection.ReadAll();
				}
				catch(Exception e) 
				{
					throw new ApplicationException("An error occurred while reading data from the SMTP server. " + e.Message);
				}

				// 220 is the server greeting; multi-line greetings are joined by ReadAll.
				if(r.ReplyCode != 220) 
				{
					throw new ApplicationException("A reply code of 220 was expected but the SMTP server returned " + r.ToString());
				}
				
				// send EHLO command
				try 
				{
					// The EHLO reply usually spans several "250-" lines; only the code of the last
					// line is checked.
					connection.Write("EHLO " + Environment.MachineName);
				}
				catch(Exception e) 
				{
					throw new ApplicationException("An error occurred while sending data to the SMTP server. " + e.Message);
				}

				// obtain server response to EHLO command
				try 
				{
					// read all data available
					r = connection.ReadAll();
				}
				catch(Exception e) 
				{
					throw new ApplicationException("An error occurred while reading data from the SMTP server. " + e.Message);
				}

				if (r.ReplyCode != 250) 
				{
					throw new ApplicationException("A reply code of 250 was expected but the SMTP server returned " + r.ToString());
				}
				
				// Send AUTH command. We use a very simple form of authentication.
				try 
				{
					// For AUTH LOGIN the server answers 334 before each of the username and the
					// password. Each one is sent base64-encoded on its own line.
					connection.Write("AUTH LOGIN");
				}
				catch(Exception e) 
				{
					throw new ApplicationException("An error occurred while sending data to the SMTP server. " + e.Message);
				}

				// get response
				try 
				{
					// read all data available
					r = connection.ReadAll();
				}
				catch(Exception e) 
				{
					throw new ApplicationException("An error occurred while reading data from the SMTP server. " + e.Message);
				}

				// check response
				if(r.ReplyCode != 334) 
				{
					throw new ApplicationException("A reply code of 334 was expected but the SMTP server returned " + r.ToString());
				}

				// send username
				// first, encode data
				byte[] databuffer = Encoding.ASCII.GetBytes(username);

				try
				{
					// Example: "user" is sent as "dXNlcg==". Non-ASCII characters have already
					// become '?' before encoding.
					connection.Write(Convert.ToBase64String(databuffer));
				}
				catch(Exception e) 
				{
					throw new ApplicationException("An error occurred while sending data to the SMTP server. " + e.Message);
				}

				// get response
				try 
				{

					// read all data available
					r = connection.ReadAll();

				}
				catch(Exception e) 
				{
					throw new ApplicationException("An error occurred while reading data from the SMTP server. " + e.Message);
				}

				// check response
				if(r.ReplyCode != 334) 
				{
					throw new ApplicationException("A reply code of 334 was expected but the SMTP server returned " + r.ToString());
				}

				// send password
				// first, encode data
				databuffer = Encoding.ASCII.GetBytes(password);

				try
				{
					connection.Write(Convert.ToBase64String(databuffer));
				}
				catch(Exception e) 
				{
					throw new ApplicationException("An error occurred while sending data to the SMTP server. " + e.Message);
				}

				// get response
				try 
				{
					// read all data available
					r = connection.ReadAll();
				}
				catch(Exception e) 
				{
					throw new ApplicationException("An error occurred while reading data from the SMTP server. " + e.Message);
				}

				// if authentication failed, throw
				if(r.ReplyCode != 235) 
				{
					// 235 means the server accepted the credentials.
					throw new ApplicationException("A reply code of 235 was expected but the SMTP server returned " + r.ToString());
				}				

				try
				{
					// send data to email to remote server.
					SendData(connection, message);
				}
				catch(Exception e) 
				{
					throw new ApplicationException("An error occurred while sending the e-mail DATA to the SMTP server. " + e.Message);
				}
			}
			finally 
			{				
				// Close sends QUIT first and ignores any failure in doing so.
				connection.Close();
			}
		}

		/// <summary>
		/// Sends a mail message for a un-authenticated SMTP server.
		/// </summary>
		/// <param name="server">The server to send the mail to.</param>
		/// <param name="message">The mail message to send.</param>
		public static void Send(string server, IMailMessage message)
		{
			if(server == null)
			{
				throw new ArgumentNullException("server");
			}

			if(message == null)
			{
				throw new ArgumentNullException("message");
			}

			ArpaClientStream connection = null;
			ArpaReply r;

			try 
			{
				// default port for an SMTP server
				connection = ArpaClientStream.CreateConnection(server, 25);
			}
			catch(Exception e) 
			{
				throw new ApplicationException("A connection to the SMTP server could not be made. " + e.Message);
			}

			// Unlike the authenticated overload, reads and writes before DATA are not rewrapped,
			// so their own exception types reach the caller.
			try 
			{		
				// obtain server startup message
				r = connection.ReadAll();

				if(r.ReplyCode != 220) 
				{
					throw new ApplicationException("A reply code of 220 was expected but the SMTP server returned " + r.ToString());
				}
				
				// send HELO command
				connection.Write("HELO " + Environment.MachineName);

				// obtain server response to HELO command
				r = connection.ReadAll();
				if (r.ReplyCode != 250) 
				{
					throw new ApplicationException("A reply code of 250 was expected but the SMTP server returned " + r.ToString());
				}
				
				try 
				{
					// send data to email to remote server.
					SendData(connection, message);
				}
				catch(Exception e) 
				{
					throw new ApplicationException("An error occurred while sending the e-mail DATA to the SMTP server. " + e.Message);
				}

			}
			finally 
			{				
				connection.Close();
			}
		}

		/// <summary>
		/// Order is fixed: MAIL FROM, one RCPT TO per recipient, DATA, the message, then the
		/// end-of-data line. Each step needs a reply before the next.
		/// </summary>
		private static void SendData(ArpaClientStream connection, IMailMessage message)
		{
			if(message.From == null)
			{
				// Checked before anything is sent, so a message without a sender leaves the
				// session untouched.
				throw new ArgumentException("From property cannot be null.", "message.From");
			}

			// send the from sender..
			connection.Write("MAIL FROM:<" + message.From.Address + ">");
	
			// obtain server response to this spec of the conversation.
			ArpaReply ar = connection.ReadAll();

			if (ar.ReplyCode != 250) 
			{
				throw new ApplicationException("A reply code of 250 was expected but the SMTP server returned " + ar.ToString());
			}

			// send the to addresses.
			foreach(IMailAddress m in message.To)
			{
				connection.Write("RCPT TO:<" + m.Address + ">");
				
				// obtain server response to this spec of the conversation.
				ar = connection.ReadAll();

				// Only 250 is accepted; any other code stops the send at this recipient.
				if (ar.ReplyCode != 250) 
				{
					throw new ApplicationException("A reply code of 250 was expected but the SMTP server returned " + ar.ToString());

				}
			
			}
	
			// send the cc addresses.
			foreach(IMailAddress m in message.Cc)
			{
				connection.Write("RCPT TO:<" + m.Address + ">");
				
				// obtain server response to this spec of the conversation.
				ar = connection.ReadAll();

				if (ar.ReplyCode != 250) 
				{
					throw new ApplicationException("A reply code of 250 was expected but the SMTP server returned " + ar.ToString());
				}
			}
		
			// send the bcc addresses.
			foreach(IMailAddress m in message.Bcc)
			{
				// ArpaTextMessage.WriteHeaders writes no Bcc header, so these recipients are named
				// only here.
				connection.Write("RCPT TO:<" + m.Address + ">");

				// obtain server response to this spec of the conversation.
				ar = connection.ReadAll();

				if (ar.ReplyCode != 250) 
				{
					throw new ApplicationException("A reply code of 250 was expected but the SMTP server returned " + ar.ToString());
				}
			}
		
			// send start of data stream to SMTP server.
			connection.Write("DATA");
		
			// obtain server response to DATA command
			ar = connection.ReadAll();
			// 354 means the server is waiting for the message text.
			if (ar.ReplyCode != 354) 
			{
				throw new ApplicationException("A reply code of 354 was expected but the SMTP server returned " + ar.ToString());
			}
		
			// send the e-mail as raw data
			message.ToData(connection);

			// make sure its formatted
			connection.Write("\r\n.");

			// obtain final server response to DATA command.
			ar = connection.ReadAll();

			// 250 here confirms the message was accepted after the lone "." line.
			if (ar.ReplyCode != 250) 
			{
				throw new ApplicationException("A reply code of 250 was expected but the SMTP server returned " + ar.ToString());
			}
		}
	}
}
