using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PELRILOR.Web 
{
	/// <summary>
	/// Arpa network client stream.
	/// </summary>
    public class ArpaClientStream : NetworkStream
	{
		/// <summary>
        /// The character sequence that must be appended to the end of a transmission. 
        /// </summary>
		public const string CRLF = "\r\n";

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="socket">The socket to use in the underlying network stream.</param>
		public ArpaClientStream(Socket socket):base(socket)
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="socket">The socket to use in the underlying network stream.</param>
		/// <param name="ownsSocket">If the stream owns the socket.</param>
		public ArpaClientStream(Socket socket, bool ownsSocket):base(socket, ownsSocket)
		{
		}

		/// <summary>
		/// Creates a new connection.
		/// </summary>
		/// <param name="ip">The IP address or host name of the remote host.</param>
		/// <param name="port">The port number of the remote host.</param>
		/// <returns>An ArpaClientStream.</returns>
		/// <exception cref="System.ApplicationException">Unable to create an arpa stream for the following reason..</exception>
		/// <exception cref="System.ArgumentException">port is invalid.</exception>
		/// <exception cref="System.ArgumentNullException">ip is null.</exception>
		public static ArpaClientStream CreateConnection(string ip, short port)
		{
			// Arguments are checked before any socket exists, so a null ip or bad port surfaces as
			// its own exception type rather than the wrapped ApplicationException.
			if(ip == null)
			{
				throw new ArgumentNullException("ip");
			}

			// port is a short, so ports above 32767 cannot be passed at all; zero and negatives
			// are rejected here.
			if(port <= 0)
			{
				throw new ArgumentOutOfRangeException("port", port, "The port number must be greater than zero.");
			}

			Socket s = null;

			try
			{
				// The socket is created before the name lookup, so a failed lookup still leaves a
				// socket for the catch to close.
				s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				IPHostEntry h = Dns.GetHostEntry(ip);

				// The socket is IPv4, so it connects to the host's first IPv4 address.
				s.Connect(new IPEndPoint(Array.Find(h.AddressList, a => a.AddressFamily == AddressFamily.InterNetwork), port));
				return new ArpaClientStream(s);
			}
			catch(Exception e)
			{
				// the socket that could not connect is released here, as no caller receives it.
				if(s != null)
				{
					s.Close();
				}

				throw new ApplicationException("Unable to create an arpa stream for the following reason.: " + e.Message);
			}
		}

		/// <summary>
		/// Creates a new connection.
		/// </summary>
		/// <param name="ip">The IP address or host name of the remote host.</param>
		/// <param name="port">The port number of the remote host.</param>
		/// <param name="socket">The socket object that is used.</param>
		/// <returns>An ArpaClientStream.</returns>
		/// <exception cref="System.ApplicationException">Unable to create an arpa stream for the following reason..</exception>
		/// <exception cref="System.ArgumentException">port is invalid.</exception>
		/// <exception cref="System.ArgumentNullException">ip is null.</exception>
		public static ArpaClientStream CreateConnection(string ip, short port, out Socket socket)
		{
			if(ip == null)
			{
				throw new ArgumentNullException("ip");
			}

			if(port <= 0)
			{
				throw new ArgumentOutOfRangeException("port", port, "The port number must be greater than zero.");
			}

			// An out parameter must be assigned on every path; setting it first also lets the
			// catch test whether a socket was made.
			socket = null;

			try
			{
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				IPHostEntry h = Dns.GetHostEntry(ip);

				// If the host has no IPv4 address, Array.Find yields null, the IPEndPoint
				// constructor throws, and the catch turns that into an ApplicationException.
				socket.Connect(new IPEndPoint(Array.Find(h.AddressList, a => a.AddressFamily == AddressFamily.InterNetwork), port));

				return new ArpaClientStream(socket);
			}
			catch(Exception e)
			{
				if(socket != null)
				{
					socket.Close();
				}

				throw new ApplicationException("Unable to create an arpa stream connection for the following reason.: " + e.Message);
			}
		}
		
		/// <summary>
		/// Sends a string to the server. No checks are performed as to whether data exists on 
		/// the input stream.
		/// </summary>
		/// <param name="data">The string to send.</param>
		/// <exception cref="System.ApplicationException">Unable to write the data to the underlying network stream for the following reason.:</exception>
		public void Write(string data)
		{
			try
			{
				// Every call ends one protocol line with CRLF. Encoding.ASCII turns characters
				// outside ASCII into '?'.
				byte[] buffer = Encoding.ASCII.GetBytes(data + CRLF);
				// The byte-array overload inherited from NetworkStream, not the string overload of
				// this class.
				this.Write(buffer, 0, buffer.Length);
			}
			catch(Exception e)
			{
				throw new ApplicationException("Unable to write the data to the underlying network stream for the following reason.: " + e.Message);
			}
		}

		/// <summary>
		/// Gets the amount of data waiting on the network stream.
		/// </summary>
		/// <exception cref="System.ApplicationException">Unable to determine the amount of data received on the arpa client stream for the following reason. </exception>
		public int Available
		{
			get
			{
				try
				{
					// Bytes already received and not yet read; this does not wait for more to
					// arrive.
					return (Socket.Available);
				}
				catch(Exception e)
				{
					throw new ApplicationException("Unable to determine the amount of data received on the arpa client stream for the following reason. " + e.Message);
				}
			}
		}
		
		/// <summary>
		/// Gets the socket used by the architecture.
		/// </summary>
		public Socket Socket
		{
			get
			{
				// NetworkStream.Socket is protected; this property exposes the same socket
				// publicly.
				return (base.Socket);

			}
		}

		/// <summary>
		/// Sends a string to the server. No checks are performed as to whether data exists on 
		/// the input stream and a CRLF is not appended to the string.
		/// </summary>
		/// <param name="data">The string to send.</param>
		/// <exception cref="System.ApplicationException">Unable to write the data to the underlying network stream for the following reason.:</exception>
		public void WriteAsIs(string data)
		{
			try
			{
				byte[] buffer = Encoding.ASCII.GetBytes(data);
				this.Write(buffer, 0, buffer.Length);
			}
			catch(Exception e)
			{
				throw new ApplicationException("Unable to write the data to the underlying network stream for the following reason.: " + e.Message);
			}
		}

		/// <summary>
		/// Reads an ArpaReply from the stream.
		/// </summary>
		/// <returns>An arpa reply. If more data is available and the reply code states the data is part of that reply, 
		/// the next reply is also part of the reply.</returns>
		public ArpaReply Read()
		{
			// Only one line is read. The ArpaReply constructor throws ArgumentException for a line
			// shorter than four characters or without a numeric code.
			return new ArpaReply(this.ReadLine());
		}

		/// <summary>
		/// Reads all pending data from the stream and puts it all together into one "reply".
		/// </summary>
		/// <returns>An ArpaReply.</returns>
		public ArpaReply ReadAll()
		{
			ArpaReply reply = Read();

			StringBuilder sb = new StringBuilder();

			// A '-' after the code marks a continued line; the loop stops at the first line
			// without it. Example: "250-a", "250-b", "250 c" give "250 a\r\nb\r\nc".
			while(reply.MultipleLines == true)
			{
				sb.Append(reply.ReplyMessage + ArpaClientStream.CRLF);
				reply = Read();
			}
			sb.Append(reply.ReplyMessage);

			// Only the last line's code is kept; codes on the continued lines are not checked.
			return new ArpaReply(reply.ReplyCode.ToString() + " " + sb.ToString());
		}

		/// <summary>
		/// Closes the TCP client stream.
		/// </summary>
		public new void Close()
		{
			try
			{
				// No reply to QUIT is read, and any failure is ignored so the stream is always
				// closed.
				Write("QUIT");
			}
			catch
			{
			}

			base.Close();
		}

		/// <summary>
		/// Reads data from the network stream until a CRLF CRLF sequence has been received.
		/// </summary>
		/// <returns>The line control reply.</returns>
		/// <exception cref="System.Net.ProtocolViolationException">Unable to locate CRLF because the end of the stream as been reached.</exception>
		public string ReadLine()
		{
			StringBuilder sb = new StringBuilder();
			
			// The loop stops at the first CRLF, so bytes after it stay in the stream for the next
			// read.
			while(sb.ToString().IndexOf(ArpaClientStream.CRLF) < 0)
			{
				int b = ReadByte();

				// -1 means the stream ended before a CRLF; the partial text read so far is
				// discarded.
				if(b == -1)
				{
					throw new ProtocolViolationException("Unable to locate CRLF because the end of the stream as been reached.");
				}

				// Each byte is cast straight to a char, so bytes above 127 become the matching
				// Latin-1 characters rather than being decoded.
				sb.Append((char)b);
			}
			
			sb.Replace(ArpaClientStream.CRLF, "");

			return sb.ToString();

		}
	}
}
