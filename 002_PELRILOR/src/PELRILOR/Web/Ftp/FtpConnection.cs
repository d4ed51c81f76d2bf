namespace PELRILOR.Web.Ftp {
	using System;
	using System.Net.Sockets;
	using System.Text;
	using System.IO;

	/// <summary>
	/// A connection to an FTP server with all of the FTP commands included as available
	/// methods.
	/// </summary>
	public class FtpConnection {

		/// <summary>
		/// The service stream which is used to transfer commands to the FTP server
		/// and transfer status codes back from the server.
		/// </summary>
		private ArpaClientStream cmdStream;

		/// <summary>
		/// Create an FTP connection.  This method is only visible to the class
		/// and its subclasses.
		/// </summary>
		/// <param name="commandStream">
		/// An ArpaClient stream with an established FTP service connection.
		/// </param>
		private FtpConnection(ArpaClientStream commandStream) {
			if (commandStream == null) {
				throw new ArgumentNullException("commandStream");
			}

			// Setting up the stream
			cmdStream = commandStream;
		}

		/// <summary>
		/// Create an FTP connection using the given settings
		/// </summary>
		/// <param name="ip">IP address to connect to</param>
		/// <param name="port">Port to connect to</param>
		/// <param name="clientOutput">
		/// TextWriter that can be used to convert all input into printable output
		/// </param>
		/// <param name="serverOutput">
		/// TextWriter that can be used to convert all output into printable output
		/// </param>
		/// <returns>
		/// An established FTP connection
		/// </returns>
		public static FtpConnection Create(string ip, short port, TextWriter clientOutput, TextWriter serverOutput) {
			return Create(ip, port, clientOutput, serverOutput, "anonymous", "guest@example.com");
		}

		/// <returns>
		/// The current working directory on the FTP server
		/// </returns>
		public string CurrentWorkingDirectory {
			get {
				SendCommand(FtpCommand.Pwd, null);
				ArpaReply reply = ReceiveReply();
				string cwd;
				if (IsSuccess(FtpCommand.Pwd, reply)) {
					try {
						// PWD replies put the path in double quotes first, e.g. "/home/user" is
						// current directory; Substring(1, IndexOf("\"", 1) - 1) takes the text
						// between the first two quotes. A message with no closing quote gives
						// IndexOf -1 and a negative length, which the catch turns into a
						// FormatException.
						cwd = reply.ReplyMessage.Substring(1, reply.ReplyMessage.IndexOf("\"", 1) - 1);
					} catch {
						throw new FormatException("The current working directory could not be parsed. " + reply.ReplyMessage);
					}
				} else {
					throw new ApplicationException(reply.ToString());
				}

				return cwd;
			}
		}

		/// <param name="command">The FTP command that was executed</param>
		/// <param name="serverReply">The response from the FTP server</param>
		/// <returns>
		/// True if the FTP command was executed successfully on the FTP
		/// server and false if it was executed unsuccessfully.
		/// </returns>
		/// <remarks>
		/// To find out a reason for a failure, the ArpaReply must be examined 
		/// for its reason code and reason message.
		/// </remarks>
		public bool IsSuccess(FtpCommand command, ArpaReply serverReply) {
			// A data connection for data transfer may be opened before the end of 
			// the transaction. Futhermore, the server doesn't need to close a data
			// connection at the end of a transfer when all the bytes have been
			// transferred. We have to read this return code in, but we don't want 
			// to break our data transfer thread and let garbage code fill our file.
			switch (command) {
				// STOR counts as successful on the preliminary 150 or 125 reply alone, so the
				// caller can start streaming file data before the final completion reply arrives.
				case FtpCommand.Stor:
					if ((serverReply.ReplyCode == 150) ||
						(serverReply.ReplyCode == 125)) {

						return true;
					}

					return false;

				case FtpCommand.Pasv:
					if (serverReply.ReplyCode == 227) {
						return true;
					} else {
						return false;
					}

				// APPE, like STOR, starts on 150, or on 125 when the data connection is already open.
				case FtpCommand.Appe:
					if ((serverReply.ReplyCode == 150) ||
						(serverReply.ReplyCode == 125)) {

						return true;
					} else {
						return false;
					}

				case FtpCommand.Noop:
					if (serverReply.ReplyCode == 200) {
						return true;
					} else {
						return false;
					}

				case FtpCommand.Mkd:
					if (serverReply.ReplyCode == 257) {
						return true;
					} else {
						return false;
					}

				case FtpCommand.Dele:
					if (serverReply.ReplyCode == 250) {
						return true;
					} else {
						return false;
					}

				case FtpCommand.Rnfr:
					if (serverReply.ReplyCode == 350) {
						return true;
					} else {
						return false;
					}

				case FtpCommand.Rnto:
					if (serverReply.ReplyCode == 250) {
						return true;
					} else {
						return false;
					}

				case FtpCommand.Rmd:
					if (serverReply.ReplyCode == 250) {
						return true;
					} else {
						return false;
					}

				case FtpCommand.Syst:
					if (serverReply.ReplyCode == 215) {
						return true;
					} else {
						return false;
					}

				// USER succeeds on 230 (logged in with no password needed) or 331 (password
				// required); callers must check which code came back before sending PASS.
				case FtpCommand.User:
					if ((serverReply.ReplyCode == 230) ||
						(serverReply.ReplyCode == 331)) {

						return true;
					} else {
						return false;
					}

				case FtpCommand.Pass:
					if (serverReply.ReplyCode == 230) {
						return true;
					} else {
						return false;
					}

				case FtpCommand.Type:
					if (serverReply.ReplyCode == 200) {
						return true;
					} else {
						return false;
					}

				case FtpCommand.Port:
					if (serverReply.ReplyCode == 200) {
						return true;
					} else {
						return false;
					}

				// LIST accepts 226 as well as the preliminary 150 and 125, so a server that
				// finishes the listing before the client reads the first reply still counts as
				// success.
				case FtpCommand.List:
					if ((serverReply.ReplyCode == 226) ||
						(serverReply.ReplyCode == 150) ||
						(serverReply.ReplyCode == 125)) {

						return true;
					} else {
						return false;
					}

				case FtpCommand.Rest:
					if (serverReply.ReplyCode == 350) {
						return true;
					} else {
						return false;
					}

				case FtpCommand.Pwd:
					if (serverReply.ReplyCode == 257) {
						return true;
					} else {
						return false;
					}

				case FtpCommand.Cwd:
					if (serverReply.ReplyCode == 250) {
						return true;
					} else {
						return false;
					}

				// RETR accepts 226 as well, for servers that complete a small transfer before the
				// first reply is read.
				case FtpCommand.Retr:
					if ((serverReply.ReplyCode == 150) ||
						(serverReply.ReplyCode == 226)) {

						return true;
					}
					if (serverReply.ReplyCode == 125) {
						// The data connection is already open and the transfer is starting.
						return true;
					}
					return false;

				// Any command not listed here, including ones that worked on the server, reports
				// false.
				default:
					return false;
			}
		}

		/// <summary>
		/// Create an FTP connection using the given settings
		/// </summary>
		/// <param name="ip">IP address to connect to</param>
		/// <param name="port">Port to connect to</param>
		/// <param name="clientOutput">
		/// TextWriter that can be used to convert all input into printable output
		/// </param>
		/// <param name="serverOutput">
		/// TextWriter that can be used to convert all output into printable output
		/// </param>
		/// <param name="username">The username to login with</param>
		/// <param name="password">The password to login with</param>
		/// <returns>
		/// An established FTP connection
		/// </returns>
		public static FtpConnection Create(string ip, short port, TextWriter clientOutput, TextWriter serverOutput, string username, string password) {
			if (username == null) {
				throw new ArgumentNullException("username");
			}
			if (password == null) {
				throw new ArgumentNullException("password");
			}
			// The port is a signed short, so ports above 32767 cannot be passed at all; zero and
			// negatives are rejected here.
			if (port < 1) {
				throw new ArgumentOutOfRangeException("port", port, "port must be greater than zero.");
			}

			// Creating the stream to the FTP server
			ArpaClientStream stream =
				ArpaClientStream.CreateConnection(ip, port); // TCP Layer Port

			ArpaReply reply;

			// Wait until the FTP server is ready
			try {
				// The first reply must be the 220 greeting; any lines of a multi-line greeting are
				// read and discarded until the final line.
				reply = stream.Read();
			} catch (Exception e) {
				throw new ApplicationException("An error occurred while receiving data from the FTP server. " + e.Message);
			}
			while (reply.MultipleLines) {
				// Wait until the FTP service is ready
				try {
					reply = stream.Read();
				} catch (Exception e) {
					throw new ApplicationException("An error occurred while sending or receiving data from the FTP server. " + e.Message);
				}
			}

			// Only the code of the last greeting line is checked, because earlier lines of a
			// multi-line reply are dropped by the loop.
			if (reply.ReplyCode != 220) {
				// The service isn't available...
				throw new ApplicationException(reply.ToString());
			}

			// Sending the username
			stream.Write("USER " + username);

			reply = stream.Read();
			try {
				while (reply.MultipleLines) {
					reply = stream.Read();
				}
			} catch (Exception e) {
				throw new ApplicationException("An error occurred while receiving data from the FTP server. " + e.Message);
			}

			if ((reply.ReplyCode != 331) &&
				(reply.ReplyCode != 230)) {

				// Something went wrong
				throw new ApplicationException(reply.ToString());
			}

			// A 230 after USER means the server needs no password, so PASS must not be sent and
			// the password argument goes unused.
			if (reply.ReplyCode == 230) {
				// The login is complete! We didn't need a password
				return new FtpConnection(stream);
			}

			// Send the password
			stream.Write("PASS " + password);

			// Overwrite the password once we don't need it
			int length = password.Length;
			// Strings are immutable, so this only rebinds the local variable to a masked copy; the
			// caller's string and the text already written to the stream keep the password.
			password = password.Remove(0, length); // Empty string
			password = password.PadLeft(length, 'X'); // String of X's with the same length as the old password

			try {
				reply = stream.Read();
				while (reply.MultipleLines) {
					reply = stream.Read();
				}
			} catch (Exception e) {
				throw new ApplicationException("An error occurred while receiving data from the FTP server. " + e.Message);
			}

			if (reply.ReplyCode != 230) {
				// Something went wrong
				throw new ApplicationException(reply.ToString());
			}

			return new FtpConnection(stream); // Return the connection...
		}

		/// <summary>
		/// Closes the FTP connection to the server and releases any used resources.
		/// </summary>
		/// <remarks>
		/// Closing does not close all active data connections, even though the server
		/// may close all of them.  If necessary, cache all data transfer objects so
		/// that they can be refreshed if necessary.
		/// </remarks>
		public virtual void Close() {
			if (cmdStream != null) {
				cmdStream.Close();
			}
		}

		/// <summary>
		/// Builds and send an FTP command (such as "STOR file.txt" or "RNFR file.txt")
		/// </summary>
		/// <param name="command">
		/// The FTP command to send. This should be one of the commands included in the 
		/// FtpCommand enumeration. An example would be a value of FtpCommand.Stor so that a
		/// command will look like "STOR file.txt", or FtpCommand.Noop to get a return of 
		/// "NOOP".
		/// </param>
		/// <param name="parameter">
		/// The parameter to pair with a command. If this value is null, the
		/// command will go unpaired.
		/// </param>
		/// <returns>
		/// The assembled command.  Useful for printing debug info to the user.
		/// </returns>
		/// <remarks>
		/// To find out the response of the FTP server (such as an error message), 
		/// call the ReceiveReply function.
		/// </remarks>
		public string SendCommand(FtpCommand command, string parameter) {
			if (parameter == null) {
				// The enum member name is upper-cased to form the verb, so FtpCommand.Stor is sent
				// as "STOR"; renaming a member changes the command on the wire.
				cmdStream.Write(command.ToString().ToUpper());
			} else {
				cmdStream.Write(command.ToString().ToUpper() + " " + parameter);
			}

			// Only the returned echo is masked; the real password has already been written to the
			// stream. A null parameter with Pass would throw here on parameter.Length.
			if (command == FtpCommand.Pass) {
				// Mask the password in the returned command
				int length = parameter.Length;
				parameter = parameter.Remove(0, length); // Empty string
				parameter = parameter.PadLeft(length, 'X'); // String of X's with the same length as the old password
			}

			// With a null parameter the result ends in a trailing space, e.g. "NOOP ", though the
			// wire command has none.
			return (command.ToString().ToUpper() + " " + parameter);
		}

		/// <summary>
		/// Receives the server response from the FTP server and returns it as an ArpaReply. 
		/// Any text commands that are sent as a result of invoking a command should
		/// be recieved with this function.
		/// </summary>
		/// <returns>
		/// The server's response to a command that was just sent.
		/// </returns>
		public ArpaReply ReceiveReply() {
			ArpaReply reply = cmdStream.Read();

			// The list command can receive many lines.  We need to gather
			// the entire list together without loosing the reply code.
			StringBuilder sb = new StringBuilder(reply.ReplyMessage);
			// Lines of a multi-line reply are joined with CRLF under the final line's code, so
			// callers see one reply with code and full text.
			while (reply.MultipleLines) {
				reply = cmdStream.Read();
				sb.Append("\r\n" + reply.ReplyMessage);
			}
			// The reply is rebuilt as "code message" text, so ArpaReply must parse that shape back
			// into code and message.
			return new ArpaReply(reply.ReplyCode.ToString() + " " + sb.ToString());
		}

		/// <summary>
		/// Gets the ArpaClientStream associated with this command connection.  The other
		/// functions are wrappers that use this stream, so this method should not normally
		/// be used.
		/// </summary>
		/// <remarks>
		/// The CommandStream allows inheriting FtpConnections to have access to the underlying
		/// ArpaClientStream without the stream being exposed to all consumers of the class.
		/// </remarks>
		protected ArpaClientStream CommandStream {
			get { return cmdStream; }
		}
	} // Close class FtpConnection
} // End of PELRILOR.Web.Ftp namespace
