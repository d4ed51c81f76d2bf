using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Threading;

namespace PELRILOR.Web.Ftp
	{
	/// <summary>
	/// Base class for all ARPA FTP functionality including file system object
	/// manipulation and data transfer functionality.
	/// </summary>
	public abstract class DataTransfer
		{
		/// <summary>The type of FTP data transfers that can be made.</summary>
		public enum TransferType
			{
			/// <summary>Binary transfer mode.</summary>
			Binary				= 0,
			/// <summary>ASCII transfer mode.</summary>
			Ascii				= 1,
			}

		/// <summary>Used to percify the size of the buffer to be used when
		/// performing data transfers.</summary>
		public const int BufferSize = 65536;

		/// <summary>
		/// Defaults to Binary in the constructor. DirectoryList switches it to Ascii.
		/// </summary>
		private TransferType type;

		/// <summary>
		/// This method is called to open a data connection by the calling in the
		/// inherited class.
		/// </summary>
		/// <param name="socket">If the remote server must connect to a socket opened
		/// on the client (this side of the connection), this is the listening
		/// socket on which the server will connect.</param>
		/// <returns>Returns the data connection socket.</returns>
		protected abstract Socket OpenDataConnection(Socket socket);

		/// <summary>
		/// This method is called to create a data connection by the calling
		/// in the inherited class.
		/// </summary>
		/// <param name="clientOutput">The TextWriter to use to display messages
		/// sent to the FTP server.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		protected abstract Socket CreateDataConnection(TextWriter clientOutput, TextWriter serverOutput);

		/// <summary>
		/// The control connection shared by every command of this transfer. Replies are read back
		/// in the order their commands were sent.
		/// </summary>
		private FtpConnection ftpConn;

		#region Public Constructors

		/// <summary>
		/// Creates a new DataTransfer object that can perform data
		/// transfers over the FTP API.
		/// </summary>
		/// <param name="ftpConnection">The FTP connection object to use to perform
		/// this file transfer.</param>
		public DataTransfer(FtpConnection ftpConnection)
			{
			ftpConn = ftpConnection;
			type = TransferType.Binary;
			}

		#endregion Public Constructors

		#region Protected Methods

		/// <summary>
		/// Gets the parameters required to establish a connection for an FTP PORT
		/// command usually performed for an FTP PUT or an FTP GET.
		/// </summary>
		/// <param name="socket">Returns the socket in which the caller can asynchronously
		/// accept connections.</param>
		/// <returns>Returns the IP address and port used for this connection
		/// separated by commas.</returns>
		protected string CreatePortParameter(out Socket socket)
			{
			// The listener is created first because its OS-assigned port becomes part of the PORT
			// argument.
			socket = SpawnDataConnection();
			return CreatePortParameter(socket);
			}

		/// <summary>
		/// Returns the IP address of the FTP server and decodes the port number
		/// from the parameter.  These parameters are returned by the PASV command
		/// of the FTP API.  This will download and PPUT can occur after the PORT
		/// command has been called.
		/// </summary>
		/// <param name="param">The parameter returned by the PASV command as a response
		/// to the FTP API.</param>
		/// <param name="ip">Returns the IP address of the FTP server to connect to.</param>
		/// <param name="port">Returns the port the FTP server is listening on.</param>
		protected void CreatePassiveParameter(string param, out string ip, out int port)
			{
			// Expects exactly six comma-separated values, h1,h2,h3,h4,p1,p2. Any other count
			// throws.
			string[] p = param.Split(',');
			if (p.Length != 6)
				throw new ArgumentOutOfRangeException();
			ip = p[0] + "." + p[1] + "." + p[2] + "." + p[3];

			try
				{
				// The port is p1 * 256 + p2, computed in int so the full 0 to 65535 range fits. For
				// example "4,1" gives 4 * 256 + 1 = 1025.
				port = 256 * int.Parse(p[4]);
				port += int.Parse(p[5]);
				}
			catch
				{
				// Any parse failure is reported as an ArgumentException.
				throw new ArgumentException();
				}
			}

		/// <summary>
		/// Creates a passive data socket that can be used when performing a
		/// download or and upload. GET or PUT FTP API commands, respectively.
		/// </summary>
		/// <param name="connectionString">The IP and port on which to create the socket.</param>
		/// <returns>Returns the socket created from the FTP PASV command.</returns>
		protected Socket CreatePassiveSocket(string connectionString)
			{
			// IPv4 only, matching the four-number address form built below.
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			try
				{
				// The limit of 6 makes the last piece keep everything after the fifth comma. For a
				// reply text such as "Entering Passive Mode (10,0,0,5,4,1)." the pieces are
				// "Entering Passive Mode (10", "0", "0", "5", "4" and "1).", and the filter below
				// reduces them to digits only.
				string[] param = connectionString.Split(new char[] {','}, 6);

				for (int i = 0; i < 6; i++)
					{
					for (int j = 0; j < param[i].Length; j++)
						{
						if (param[i][j] < '0' || param[i][j] > '9')
							{
							// After a character is removed the scan restarts from the start of the
							// piece, because j becomes -1 and the loop increment brings it back to
							// 0.
							param[i] = param[i].Remove(j, 1);
							j = -1;
							}
						}
					}

				string ip = param[0] + "." + param[1] + "." + param[2] + "." + param[3];
				// Computed in int, so the full 0 to 65535 range fits. For example "4" and "1" give
				// 1025.
				int port = 256 * int.Parse(param[4]);
				port += int.Parse(param[5]);
				IPEndPoint proxyEp;
				// The dotted address is used as it is, with no name lookup.
				proxyEp = new IPEndPoint(IPAddress.Parse(ip),port);
				s.Connect(proxyEp);
				return s;
				}
			catch(Exception e)
				{
				// On any failure the socket is closed before rethrowing, so a half-opened socket
				// is not left behind.
				CloseSocket(s);
				throw e;
				}
			}

		#endregion Protected Methods

		#region Private Methods

		/// <summary>
		/// Based on the data transfer type (upload or download) this will cretae
		/// either the IP and port this machine will be listening on for connections
		/// (upload) or simply return the IP address to which this machine is
		/// connected.
		/// </summary>
		/// <param name="socket">Returns the socket this method created to accept
		/// connections</param>
		/// <returns>The parameter in string format that should be sent to the FTP
		/// server as the parameter to the PORT command of the FTP API.</returns>
		private string CreatePortParameter(Socket socket)
			{
			// The address announced in PORT is the one the listener is bound to.

			//array to store the values of the IP address
			string[] ip = new string[4];

			//used to build up each IP address value
			int i = 0;
			IEnumerator enumerator = ((IPEndPoint)socket.LocalEndPoint).Address.ToString().GetEnumerator();
			for (; i < 4; i ++)
				{
				//grab the first character of the address or token
				enumerator.MoveNext();
				// The MoveNext at the top of each pass steps past the dot that ended the previous
				// part. At the end of the text MoveNext returns false, which ends the last part.
				while (enumerator.Current.ToString() != ".")
					{
					ip[i] += enumerator.Current.ToString();
					if (!enumerator.MoveNext())
						break;
					}
				}
			
			//prepare the port parameter
			int port = ((IPEndPoint)socket.LocalEndPoint).Port; //this will be the port the underlying code set us up on...
			// PORT carries the port as a high byte and a low byte. For example 1025 gives 4 and 1.
			int portHigh = port/256;
			int portLow = port - (portHigh * 256);

			// Produces h1,h2,h3,h4,p1,p2, for example "192,168,1,20,4,1".
			return ip[0] + "," + ip[1] + "," + ip[2] + "," + ip[3] + "," + portHigh.ToString() + "," + portLow.ToString();
			}

		/// <summary>
		/// Creates a listener socket for an active-mode connection where the client
		/// is listening and will accept connections made by the server in response
		/// to the PORT command.
		/// </summary>
		/// <returns>Returns the listener or blocking socket.</returns>
		private Socket SpawnDataConnection()
			{
			//figure out the IP address of the local machine: the first IPv4 one, as the socket is IPv4
			IPAddress localIp = Array.Find(Dns.GetHostEntry(Dns.GetHostName()).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork);

			//create an endpoint on this machine for port 0 (let the OS grab a port; we will use it..)
			IPEndPoint localEp = new IPEndPoint(localIp, 0);

			//create our listener socket
			Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// Binding to port 0 lets the OS pick a free port. CreatePortParameter reads it back
			// from LocalEndPoint.
			listener.Bind(localEp);
			// A backlog of 5 is allowed, but OpenActiveDataConnection accepts only one connection
			// per transfer.
			listener.Listen(5);

			return listener;
			}

		/// <summary>
		/// Closes the connection provided.  This method hides the exceptions that could be thrown and 
		/// is more of a convenient method that can be called within a finally clause, for example..
		/// </summary>
		/// <param name="socket">The connection to close.</param>
		protected void CloseSocket(Socket socket)
			{
			// Shutdown and Close are wrapped separately so Close still runs when Shutdown throws,
			// for example on a listener that was never connected. A null socket is tolerated
			// because its exception is swallowed.
			try
				{socket.Shutdown(SocketShutdown.Both);}
			catch{}
			try
				{socket.Close();}
			catch{}
			}

		#endregion Private Methods

		#region Public Properties

		/// <summary>
		/// Gets or sets the TransferType that should be used.
		/// </summary>
		public virtual TransferType Type
			{
			get {return type;}
			set
				{
				type = value;
				}
			}

		#endregion Public Properties

		#region Internal Properties

		/// <summary>
		/// Gets the FtpConnection object that contains the ftp server connection.
		/// </summary>
		protected internal FtpConnection Connection
			{
			get
				{
				return ftpConn;
				}
			}

		#endregion Internal Properties

		#region Protected Methods

		/// <summary>
		/// This class communicates with the FTP server to create the data socket.
		/// </summary>
		/// <param name="clientOutput">The TextWriter to use to display messages
		/// sent to the FTP server.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <returns>Returns a listening socket to provide to OpenDataConnection</returns>
		protected Socket CreateActiveDataConnection(TextWriter clientOutput, TextWriter serverOutput)
			{
			// Stays null until CreatePortParameter assigns it. CloseSocket in the catch tolerates
			// null.
			Socket s = null;

			try
				{
				//create the parameter and get a socket we can listen on...
				string param = CreatePortParameter(out s);

				//send our parameter...
				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Port, param));

				//receive the reply...
				ArpaReply reply = Connection.ReceiveReply();
				serverOutput.WriteLine(reply);

				// If PORT is rejected, the catch closes the listener and the reply text becomes
				// the exception message.
				if (!Connection.IsSuccess(FtpCommand.Port, reply))
					throw new ApplicationException(reply.ToString());

				//return our socket to wait on...
				return s;
				}
			catch (Exception e)
				{
				CloseSocket(s);
				throw e;
				}
			}

		/// <summary>
		/// Waits for a connection request on the listener and upon connection
		/// attempt closes the listener and returns the connection.
		/// </summary>
		/// <param name="listener">The blocking or listening socket</param>
		/// <returns>Returns the and opened socket.</returns>
		protected Socket OpenActiveDataConnection(Socket listener)
			{
			// The listener is closed in the finally whether or not Accept succeeded. The accepted
			// socket is separate and stays open for the transfer.
			try
				{
				//allow the server 30 seconds (in microseconds) to connect back...
				if (listener.Poll(30000000, SelectMode.SelectRead)) //are we allowed to read?..
					return listener.Accept();
				else
					throw new ApplicationException("No incoming connection requests were detected.");
				}
			finally
				{
				CloseSocket(listener);
				}
			}

		/// <summary>
		/// This class communicates with the FTP server to create and open a
		/// data socket given that the client must connect to the FTP server.
		/// </summary>
		/// <param name="clientOutput">The TextWriter to use to display messages
		/// sent to the FTP server.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <returns>Returns the socket data connection already opened for communication
		/// over the FTP Passive mode.</returns>
		protected Socket CreatePassiveDataConnection(TextWriter clientOutput, TextWriter serverOutput)
			{
			//send the command to the server...
			clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Pasv, null));

			//get the server reply..
			ArpaReply reply = Connection.ReceiveReply();
			// The reply message is handed to CreatePassiveSocket, which takes the address and port
			// from it.
			serverOutput.WriteLine(reply);

			//return the socket to use...
			return CreatePassiveSocket(reply.ReplyMessage);
			}

		#endregion Protected Methods
		}


	/// <summary>
	/// Downloads / Uploads data over an FTP API.
	/// </summary>
	internal class DataTransferAsyncResult : IDataTransferAsyncResult
		{
		/// <summary>Used to percify the size of the buffer to be used when
		/// performing data transfers.</summary>
		public const int BufferSize = 65536;

		/// <summary>
		/// True hands ownership of the stream to this object, which closes it when the transfer
		/// ends. False leaves closing to the caller.
		/// </summary>
		private bool closeFileStream;
		private Stream fileStream;
		private Socket dataConnection;
		/// <summary>
		/// Set by Abort from another thread and checked once per buffer by the transfer loop.
		/// </summary>
		private bool abort;
		private bool completed;
		private AsyncCallback callback;
		private bool ascii;
		private Thread thread;
		private Exception error;
		/// <summary>
		/// Download adds bytes as received, before ASCII conversion. Upload adds bytes after
		/// conversion.
		/// </summary>
		private long bytesTx;
		private object invoker;

		#region Protected Internal Constructors

		/// <summary>
		/// Creates a new DataTransferAsyncResult object.
		/// </summary>
		/// <param name="invokingObject">The object that invoked the async method.</param>
		/// <param name="callback">An AsyncCallback method that will be called when
		/// the data transfer is complete.</param>
		/// <param name="stream">The file system object to upload or download to.</param>
		/// <param name="dataConnection">The data connnetion to use to upload / download.</param>
		/// <param name="upload">True if this is an upload.  False if this is a download.</param>
		/// <param name="ascii">True if the transfer format is ascii, false if the
		/// transfer format is binary.</param>
		/// <param name="closeFileStream">False if the file stream should remain open,
		/// true if data transfer should close the file stream at the end of the transfer.
		/// </param>
		protected internal DataTransferAsyncResult
				(
				object				invokingObject,
				AsyncCallback		callback,
				Stream				stream,
				Socket				dataConnection,
				bool				upload,
				bool				ascii,
				bool				closeFileStream
				)
			{
			// Every field is assigned before the thread starts, because Upload and Download read
			// those fields on that thread.
			if (stream == null)
				throw new ArgumentNullException("stream");

			if (dataConnection == null)
				throw new ArgumentNullException("dataConnection");

			this.closeFileStream = closeFileStream;
			this.fileStream = stream;
			this.invoker = invokingObject;
			this.dataConnection = dataConnection;

			ThreadStart ts = null;
			this.completed = false;
			this.abort = false;
			this.error = null;
			this.ascii = ascii;
			this.callback = callback;

			if (upload)
				ts = new ThreadStart(Upload);
			else
				ts = new ThreadStart(Download);

			this.bytesTx = 0;
			this.thread = new Thread(ts);
			this.thread.IsBackground = true; //don't let this thread keep the container alive or otherwise visiable...
			// The transfer is already running when the constructor returns.
			thread.Start();
			}

		#endregion Protected Internal Constructors

		#region Public Properties

		/// <summary>
		/// Gets the stream used for data transfer (created using BinaryReader,
		/// BinaryWriter, StreamReader, StreamWriter, or FileStream.
		/// </summary>
		public Stream Stream
			{
			get
				{
				return this.fileStream;
				}
			}

		/// <summary>
		/// Gets the error that occurred if any; otherwise, returns null.
		/// </summary>
		public Exception Error
			{
			get {return this.error;}
			}

		/// <summary>
		/// Gets the object that invoked the async method.
		/// </summary>
		public object Invoker
			{
			get {return this.invoker;}
			}

		#endregion Public Properties

		#region Protected Properties

		/// <summary>
		/// Gets the socket that will be used to download data to or upload data
		/// from.
		/// </summary>
		protected Socket Socket
			{
			get
				{
				return this.dataConnection;
				}
			}

		#endregion Protected Properties

		#region Public Methods

		/// <summary>
		/// Downloads the data found in the data connection and stores it in the
		/// stream.
		/// </summary>
		protected void Download()
			{
			try
				{
				// Starts at 1 so the loop runs at least once. A Receive result of 0 means the
				// server closed the data connection, which ends the loop.
				int size = 1;

				while (size > 0)
					{
					if (this.abort) //can't access this in the below method..
						return;

					// Each pass allocates a new buffer, so ToAscii may replace it without
					// affecting later reads.
					byte[] buffer = new byte[DataTransferAsyncResult.BufferSize];
					size = dataConnection.Receive(buffer);
					bytesTx += size;

					// ToAscii keeps the length unchanged, so size equals the received count after
					// conversion.
					if (this.ascii)
						{
						buffer = ToAscii(buffer, 0, size);
						size = buffer.Length;
						}

					fileStream.Write(buffer, 0, size);
					}
				}
			catch (Exception e)
				{
				this.error = e;
				}
			finally
				{
				// The socket is closed before completed is set and before the callback runs. On a
				// normal end, an abort or an error, this finally runs in the same order.
				CloseSocket(this.dataConnection);

				if (closeFileStream)
					CloseFileStream();

				// Set only after cleanup, so IsCompleted true means the socket, and the stream
				// when owned, are already closed.
				this.completed = true;

				// The callback runs on the transfer thread, after any exception has been stored in
				// Error.
				if (this.callback != null)
					this.callback.DynamicInvoke(new object[] {this});
				}
			}

		private void CloseFileStream()
			{
			try
				{
				// Flush and Close are wrapped separately so Close still runs if Flush throws.
				this.fileStream.Flush(); //just in case...
				}
			catch{}
			try
				{
				this.fileStream.Close();
				}
			catch{}
			}

		/// <summary>
		/// Uploads the data in the stream to the data connection over FTP.
		/// </summary>
		protected void Upload()
			{
			NetworkStream stream = null;

			try
				{
				//we need to do this because the socket passed in was established several seconds ago
				//and may still throw exceptions when sending in binary mode but it seems that after this
				//passes it has no trouble at all...
				stream = new NetworkStream(this.dataConnection, false);

				int size = 1;

				while (size > 0)
					{
					if (this.abort) //can't access this in the below method...
						return;

					// Checked before reading, so an empty or fully read stream ends the loop
					// without a zero-length write.
					if (fileStream.Position == fileStream.Length)
						break;

					byte[] buffer = new byte[DataTransferAsyncResult.BufferSize];
					// A Read result of 0 also ends the loop through the while condition.
					size = fileStream.Read(buffer, 0, buffer.Length);

					if (this.ascii)
						{
						buffer = ToAscii(buffer, 0, size);
						size = buffer.Length;
						}

					stream.Write(buffer, 0, size);
					bytesTx += size; //not guranteed to be the amount written in outbuffered mode...
					}
				}
			catch (Exception e)
				{
				this.error = e;
				}
			finally
				{
				// The socket is closed before completed is set and before the callback, the same
				// order as in Download.
				CloseSocket(dataConnection);

				if (closeFileStream)
					CloseFileStream();

				this.completed = true;

				if (this.callback != null)
					this.callback.DynamicInvoke(new object[] {this});
				}
			}

		#endregion Public Methods

		#region IDataTransferAsyncResult Members

		/// <summary>
		/// Gets the Thread used to upload or download data.
		/// </summary>
		public Thread Thread
			{
			get {return thread;}
			}

		/// <summary>
		/// Gets the number of bytes transferred so far or the number of bytes
		/// transferred if the transfer is complete.
		/// </summary>
		public long BytesTransferred
			{
			get {return bytesTx;}
			}

		/// <summary>
		/// Converts the data in the byte array to an array of bytes (truncating
		/// to 8 bits)
		/// </summary>
		/// <param name="data">The array to convert.</param>
		/// <param name="index">The start position in the source array.</param>
		/// <param name="count">The end position in the source array.</param>
		/// <returns></returns>
		private byte[] ToAscii(byte[] data, int index, int count)
			{
			// Encoding.ASCII turns each byte above 0x7F into '?', one byte for one. For example
			// {0x41, 0xE9} becomes {0x41, 0x3F}, so the output length always equals count.
			string buffer = Encoding.ASCII.GetString(data, index, count);
			return Encoding.ASCII.GetBytes(buffer);
			}

		/**
		 * NOT IMPLEMENTED IN THE CALLBACK CLASS
		 **/
		/// <summary>
		/// This property is not assigned in this object and will always return null.
		/// </summary>
		public object AsyncState
			{
			// Always null. Callers pass no state through this object.
			get {return null;}
			}

		/// <summary>
		/// Aborts the download or upload.
		/// </summary>
		public void Abort()
			{
			// Takes effect at the next buffer boundary. A Receive or Write already blocking is not
			// interrupted. The transfer still ends through the finally, which closes the socket
			// and calls back.
			abort = true;
			}

		/// <summary>
		/// Closes the connection provided.  This method is used to hide the
		/// exceptions that could be returned here so it is ok to call this
		/// within another catch block and not worry about this being a problem
		/// </summary>
		/// <param name="socket"></param>
		protected void CloseSocket(Socket socket)
			{
			try
				{socket.Shutdown(SocketShutdown.Both);}
			catch{}
			try
				{socket.Close();}
			catch{}
			}

		/// <summary>
		/// This property is not implemented internally and will always return false
		/// since execution is always asynchronous.
		/// </summary>
		public bool CompletedSynchronously
			{
			get {return false;}
			}

		/// <summary>
		/// This property is not assigned in this object and will always return null.
		/// </summary>
		public WaitHandle AsyncWaitHandle
			{
			get
				{
				// No wait handle is provided. Callers wait with Thread.Join, as the End methods
				// do, or poll IsCompleted.
				return null;
				}
			}

		public bool IsCompleted
			{
			// Becomes true only after cleanup in the transfer thread, just before the callback.
			get	{return completed;}
			}

		#endregion IDataTransferAsyncResult Members
		}


	/// <summary>
	/// Provides an ssynchronous or synchronous method of downloading a file.
	/// </summary>
	public abstract class FileDownload : FileTransfer
		{
		#region Public Constructors

		/// <summary>
		/// Creates an FileDownload object.
		/// </summary>
		/// <param name="ftpConnection">The FTP connection object to use to perform
		/// this file download.</param>
		/// <param name="localFilename">The filename on the local web server to
		/// be downloaded to.</param>
		/// <param name="remoteFilename">The filename to use on the remote FTP
		/// server.</param>
		/// <param name="transferMode">The transfer mode used during this transfer
		/// process.</param>
		public FileDownload
				(
				FtpConnection ftpConnection,
				string localFilename,
				string remoteFilename,
				FileTransfer.TransferMode transferMode
				):
			base(ftpConnection, localFilename, remoteFilename, transferMode) {}

		#endregion Public Constructors

		#region Public Methods

		/// <summary>
		/// To be used by the IAsyncResult caller.
		/// </summary>
		/// <param name="asyncResult">The async result object obtained when
		/// the method is called through the delegate.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <returns>The number of bytes transferred.</returns>
		public long EndDownload(IDataTransferAsyncResult asyncResult, TextWriter serverOutput)
			{
			return base.EndTransfer(asyncResult, serverOutput);
			}

		/// <summary>
		/// To be used by the IAsyncResult caller.
		/// </summary>
		/// <param name="clientOutput">The TextWriter to use to display messages
		/// sent to the FTP server.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <param name="callback">The method to call back when download is
		/// complete.</param>
		/// <returns>An IDataTransferAsyncResult that can be used to monitor download
		/// and control termination of the download process.</returns>
		public virtual IDataTransferAsyncResult BeginDownload(TextWriter clientOutput, TextWriter serverOutput, AsyncCallback callback)
			{
			Socket dataConnection = null;

			try
				{
				// PORT or PASV must come before RETR, because the server uses it when the transfer
				// starts.
				dataConnection = CreateDataConnection(clientOutput, serverOutput);

				ArpaReply reply;
				switch (Mode)
					{
					case FileTransfer.TransferMode.Resume:
						// The resume offset is the current local length. A 1000-byte local file
						// sends REST 1000, and OpenFile then appends the incoming bytes after
						// those 1000. FileInfo.Length throws FileNotFoundException if the local
						// file is missing.
						long startPos = new FileInfo(LocalFilename).Length;
						clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Rest, startPos.ToString()));
						reply = Connection.ReceiveReply();
						serverOutput.WriteLine(reply);
						if (!Connection.IsSuccess(FtpCommand.Rest, reply))
							throw new ApplicationException(reply.ToString());
						break;

					case FileTransfer.TransferMode.Overwrite:
						break;

					default:
						// Append is not accepted for downloads.
						throw new ApplicationException("Unsupported TransferMode.");
					}

				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Retr, base.RemoteFilename));
				reply = Connection.ReceiveReply();
				serverOutput.WriteLine(reply);
				if (!Connection.IsSuccess(FtpCommand.Retr, reply))
					throw new ApplicationException(reply.ToString());

				return base.BeginTransfer(false, dataConnection, serverOutput, callback);
				}
			catch
				{
				// Only a download that could not start closes the socket here; otherwise the
				// transfer thread reads from it and closes it when the transfer ends.
				CloseSocket(dataConnection);
				throw;
				}
			}

		/// <summary>
		/// To be used by the IAsyncResult caller.
		/// </summary>
		/// <param name="clientOutput">The TextWriter to use to display messages
		/// sent to the FTP server.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <returns>The number of bytes transferred.</returns>
		public virtual long Download(TextWriter clientOutput, TextWriter serverOutput)
			{
			Socket dataConnection = null;

			try
				{
				// PORT or PASV must come before RETR, because the server uses it when the transfer
				// starts.
				dataConnection = CreateDataConnection(clientOutput, serverOutput);

				ArpaReply reply;
				switch (Mode)
					{
					case FileTransfer.TransferMode.Resume:
						// The resume offset is the current local length, the same length OpenFile
						// appends after.
						long startPos = new FileInfo(LocalFilename).Length;
						clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Rest, startPos.ToString()));
						reply = Connection.ReceiveReply();
						serverOutput.WriteLine(reply);
						if (!Connection.IsSuccess(FtpCommand.Rest, reply))
							throw new ApplicationException(reply.ToString());
						break;

					case FileTransfer.TransferMode.Overwrite:
						break;

					default:
						throw new ApplicationException("Unsupported TransferMode.");
					}

				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Retr, base.RemoteFilename));
				reply = Connection.ReceiveReply();
				serverOutput.WriteLine(reply);
				if (!Connection.IsSuccess(FtpCommand.Retr, reply))
					throw new ApplicationException(reply.ToString());

				// Blocks until the transfer thread has finished and the final reply has been read.
				return base.Transfer(false, dataConnection, serverOutput);
				}
			finally
				{
				// Closes the listener or data socket after the transfer or on failure. A null
				// socket is tolerated.
				CloseSocket(dataConnection);
				}
			}

		#endregion Public Methods
		}


	/// <summary>
	/// Implements all file transfer capabilities.
	/// </summary>
	public abstract class FileTransfer : DataTransfer
		{
		/// <summary>Used to percify the mode used to overwrite a file.</summary>
		public enum TransferMode
			{
			/// <summary>Resume the file transfer.</summary>
			Resume				= 0,
			/// <summary>Overwrite the file.</summary>
			Overwrite			= 1,
			/// <summary>Append data to the end of the file.</summary>
			Append				= 2,
			}

		private string lclFilename;
		private string rmtFilename;
		private TransferMode txMode;
		/// <summary>
		/// Opened by OpenFile for each transfer and released by Close.
		/// </summary>
		private FileStream file = null;

		/// <summary>
		/// Where a resumed upload starts in the local file: the size the server already holds.
		/// Zero for every other transfer.
		/// </summary>
		protected long ResumeOffset { get; set; }

		#region FileTransfer: Private Methods

		/// <summary>
		/// Closes the file stream which will fail silently if it is already closed.
		/// </summary>
		private void Close()
			{
			// Fails silently when file is null or already closed, so it can run after the transfer
			// thread has closed the stream.
			try
				{
				this.file.Flush(); //just in case...
				}
			catch {}

			try
				{
				this.file.Close();
				}
			catch {}
			}

		/// <summary>
		/// Opens the file for either an upload or a download.
		/// </summary>
		/// <param name="upload">True to upload, False to download.</param>
		private void OpenFile(bool upload)
			{
			if (upload)
				{
				switch (txMode)
					{
					case TransferMode.Append:
					case TransferMode.Resume:
					case TransferMode.Overwrite:
						file = new FileStream(this.LocalFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
						// Append and Overwrite send the whole file, Resume the part after ResumeOffset.
						file.Position = ResumeOffset;
						return;
					}
				}
			else
				{
				switch(txMode)
					{
					case TransferMode.Resume:
						// FileMode.Append creates the file if it is missing and writes after any
						// existing bytes, which matches the REST offset taken from the same
						// length.
						file = new FileStream(this.LocalFilename, FileMode.Append, FileAccess.Write, FileShare.Read);
						return;

					case TransferMode.Overwrite:
						// FileMode.Create truncates an existing local file.
						file = new FileStream(this.LocalFilename, FileMode.Create, FileAccess.Write, FileShare.Read);
						return;
					}
				}

			// Reached for Append downloads and for any value outside the handled cases.
			throw new ApplicationException("Unsupported TransferMode.");
			}

		#endregion FileTransfer: Private Methods

		/// <summary>
		/// Creates a FileTransfer object that can perform data transfers over
		/// the FTP API.
		/// </summary>
		/// <param name="ftpConnection">The FTP connection object to use to perform
		/// this file transfer</param>
		/// <param name="localFilename">The filename on the local web server to
		/// transfer with encoded in UTF8.</param>
		/// <param name="remoteFilename">The filename to use on the remote FTP
		/// server encoded in UTF8.</param>
		/// <param name="transferMode">The transfer mode used during this transfer
		/// process.</param>
		public FileTransfer
			(
			FtpConnection ftpConnection,
			string localFilename,
			string remoteFilename,
			TransferMode transferMode
			):
			base(ftpConnection)
			{
			// The base constructor has already stored the connection by this point. DataTransfer
			// itself does not check for null.
			if (ftpConnection == null)
				throw new ArgumentNullException("ftpConnection");

			if (localFilename == null)
				throw new ArgumentNullException("localFilename");

			if (remoteFilename == null)
				throw new ArgumentNullException("remoteFilename");

			this.lclFilename = localFilename;
			this.rmtFilename = remoteFilename;
			// Every file transfer starts as Binary whatever Type was before. Callers change it
			// afterwards for ASCII.
			this.Type = TransferType.Binary;
			this.txMode = transferMode;
			}

		/// <summary>
		/// Gets the transfer mode used during an upload or download.
		/// </summary>
		public TransferMode Mode
			{
			get
				{
				return txMode;
				}
			}

		/// <summary>
		/// Gets the filename to use on the remote FTP server encoded in UTF8.
		/// </summary>
		public string RemoteFilename
			{
			get {return rmtFilename;}
			}

		/// <summary>
		/// Gets the filename on the local web server to transfer with encoded in
		/// UTF8.
		/// </summary>
		public string LocalFilename
			{
			get {return lclFilename;}
			}

		/// <summary>
		/// To be used by the IAsyncResult caller.
		/// </summary>
		/// <param name="upload">True to upload False to download.</param>
		/// <param name="dataConnection">The listening or blocking socket this
		/// method can listen on.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <param name="callback">The method to call when the download or
		/// upload is complete.</param>
		/// <returns>An IDataTransferAsyncResult that can be used to monitor
		/// the download or upload process.</returns>
		protected IDataTransferAsyncResult BeginTransfer(
			bool upload,
			Socket dataConnection,
			TextWriter serverOutput,
			AsyncCallback callback)
			{
			if (dataConnection == null)
				throw new ArgumentNullException("dataConnection");

			if (serverOutput == null)
				throw new ArgumentNullException("serverOutput");

			try
				{
				//open the local file...
				OpenFile(upload);

				//start a thread to transfer the file over the data socket...
				return new DataTransferAsyncResult(this, callback, this.file, OpenDataConnection(dataConnection), upload, Type == DataTransfer.TransferType.Ascii, true);
				}
			catch (Exception e)
				{
				// Releases the file if opening the data connection or starting the transfer fails.
				Close();
				throw e;
				}
			}

		/// <summary>
		/// To be used by the IAsyncResult caller.
		/// </summary>
		/// <param name="asyncResult">The async result object obtained when
		/// the method is called through the delegate.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <returns>The number of bytes transferred.</returns>
		protected long EndTransfer(IDataTransferAsyncResult asyncResult, TextWriter serverOutput)
			{
			try
				{
				if (asyncResult == null)
					throw new ArgumentNullException("asyncResult");

				if (serverOutput == null)
					throw new ArgumentNullException("serverOutput");

				// Only results whose Invoker is a FileTransfer are accepted.
				if (!(asyncResult is DataTransferAsyncResult && ((DataTransferAsyncResult)asyncResult).Invoker is FileTransfer))
					throw new ArgumentException("This IDataTransferAsyncResult object was not created by calling BeginTransfer on this class.");

				//--wait for data transfer to complete...
				DataTransferAsyncResult dar = (DataTransferAsyncResult)asyncResult;
				// Join comes before reading the reply, because the server sends the
				// transfer-complete reply only after the data connection is closed.
				dar.Thread.Join();

				// An error from the transfer thread is rethrown on the caller's thread, as
				// Transfer does.
				if (dar.Error != null)
					throw dar.Error;

				//--get the downloaded file count...
				serverOutput.WriteLine(Connection.ReceiveReply());
				return dar.BytesTransferred;
				}
			finally
				{
				// Usually runs after the transfer thread has already closed the file. Close
				// ignores the second close.
				Close();
				}
			}

		/// <summary>
		/// To be used by the Synchronous caller.
		/// </summary>
		/// <param name="upload">True to upload False to download.</param>
		/// <param name="dataConnection">The listening or blocking socket this
		/// method can listen on.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <returns>The number of bytes transferred.</returns>
		protected long Transfer(bool upload, Socket dataConnection, TextWriter serverOutput)
			{
			try
				{
				//open the local file...
				OpenFile(upload);

				//start a thread to transfer the file over the data socket...
				DataTransferAsyncResult dar = new DataTransferAsyncResult(this, null, this.file, OpenDataConnection(dataConnection), upload, Type == DataTransfer.TransferType.Ascii, false);
				// Passing false keeps the file open for the Close in the finally below.
				dar.Thread.Join();

				// An error from the transfer thread is rethrown on the caller's thread before the
				// final reply is read.
				if (dar.Error != null)
					throw dar.Error;

				//get the downloaded file count...
				serverOutput.WriteLine(Connection.ReceiveReply());
				return dar.BytesTransferred;
				}
			finally
				{
				Close();
				}
			}
		}


	/// <summary>
	/// Provides an asynchronous or synchronous method of uploading a file.
	/// </summary>
	public abstract class FileUpload : FileTransfer
		{
		#region Public Constructors

		/// <summary>
		/// Creates an FileUpload object.
		/// </summary>
		/// <param name="ftpConnection">The FTP connection object to use to perform
		/// this file upload.</param>
		/// <param name="localFilename">The filename on the local web server to
		/// be uploaded from.</param>
		/// <param name="remoteFilename">The filename to use on the remote FTP
		/// server.</param>
		/// <param name="transferMode">The transfer mode used during this transfer
		/// process.</param>
		public FileUpload
				(
				FtpConnection ftpConnection,
				string localFilename,
				string remoteFilename,
				FileTransfer.TransferMode transferMode
				):
			base(ftpConnection, localFilename, remoteFilename, transferMode) {}

		#endregion Public Constructors

		#region Public Methods

		/// <summary>
		/// To be used by the IAsyncResult caller.
		/// </summary>
		/// <param name="clientOutput">The TextWriter to use to display messages
		/// sent to the FTP server.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <param name="callback">The method to call back when upload is complete.
		/// This delegate will be passed an IAsyncResult</param>
		/// <returns>An IDataTransferAsyncResult that can be used to monitor upload
		/// and control termination of the upload process.</returns>
		public virtual IDataTransferAsyncResult BeginUpload(TextWriter clientOutput, TextWriter serverOutput, AsyncCallback callback)
			{
			Socket dataConnection = null;

			try
				{
				// PORT or PASV is sent before STOR, REST or APPE.
				dataConnection = CreateDataConnection(clientOutput, serverOutput);

				ArpaReply reply;
				switch (Mode)
					{
					case FileTransfer.TransferMode.Overwrite:
						clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Stor, RemoteFilename));
						reply = Connection.ReceiveReply();
						serverOutput.WriteLine(reply);
						if (!Connection.IsSuccess(FtpCommand.Retr, reply))
							throw new ApplicationException(reply.ToString());
						break;

					case FileTransfer.TransferMode.Resume:
						Restart(clientOutput, serverOutput);
						goto case FileTransfer.TransferMode.Overwrite;

					case FileTransfer.TransferMode.Append:
						clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Appe, RemoteFilename));
						reply = Connection.ReceiveReply();
						serverOutput.WriteLine(reply);
						if (!Connection.IsSuccess(FtpCommand.Appe, reply))
							throw new ApplicationException(reply.ToString());
						break;

					default:
						throw new ApplicationException("Unsupported TransferMode.");
					}

				//start a thread to transfer the file over the data socket...
				return base.BeginTransfer(true, dataConnection, serverOutput, callback);
				}
			catch
				{
				// Only an upload that could not start closes the socket here; otherwise the
				// transfer thread writes to it and closes it when the transfer ends.
				CloseSocket(dataConnection);
				throw;
				}
			}

		/// <summary>
		/// To be used by the IAsyncResult caller.
		/// </summary>
		/// <param name="asyncResult">The async result object obtained when
		/// the method is called through the delegate.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <returns>The number of bytes transferred.</returns>
		public virtual long EndUpload(IDataTransferAsyncResult asyncResult, TextWriter serverOutput)
			{
			if (asyncResult == null)
				throw new ArgumentNullException("asyncResult");

			// Only results whose Invoker is a FileUpload are accepted.
			if (!(asyncResult is DataTransferAsyncResult && ((DataTransferAsyncResult)asyncResult).Invoker is FileUpload))
				throw new ArgumentException("This IDataTransferAsyncResult object was not created by calling BeginUpload on this class.");

			//--wait for data transfer to complete...
			DataTransferAsyncResult dar = (DataTransferAsyncResult)asyncResult;
			// Join comes before reading the final reply, which the server sends after the data
			// connection closes.
			dar.Thread.Join();

			if (dar.Error != null)
				throw dar.Error;

			//--get the uploaded file server response...
			serverOutput.WriteLine(Connection.ReceiveReply());
			return dar.BytesTransferred;
			}

		/// <summary>
		/// To be used by the IAsyncResult caller.
		/// </summary>
		/// <param name="clientOutput">The TextWriter to use to display messages
		/// sent to the FTP server.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <returns>The number of bytes transferred.</returns>
		public virtual long Upload(TextWriter clientOutput, TextWriter serverOutput)
			{
			Socket dataConnection = null;

			try
				{
				// PORT or PASV is sent before the transfer command.
				dataConnection = CreateDataConnection(clientOutput, serverOutput);

				ArpaReply reply;
				switch (Mode)
					{
					case FileTransfer.TransferMode.Overwrite:
						clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Stor, RemoteFilename));
						reply = Connection.ReceiveReply();
						serverOutput.WriteLine(reply);
						if (!Connection.IsSuccess(FtpCommand.Retr, reply))
							throw new ApplicationException(reply.ToString());
						break;

					case FileTransfer.TransferMode.Resume:
						Restart(clientOutput, serverOutput);
						goto case FileTransfer.TransferMode.Overwrite;

					case FileTransfer.TransferMode.Append:
						clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Appe, RemoteFilename));
						reply = Connection.ReceiveReply();
						serverOutput.WriteLine(reply);
						if (!Connection.IsSuccess(FtpCommand.Appe, reply))
							throw new ApplicationException(reply.ToString());
						break;

					default:
						throw new ApplicationException("Unsupported TransferMode.");
					}

				//start a thread to transfer the file over the data socket...
				return base.Transfer(true, dataConnection, serverOutput);
				}
			finally
				{
				// Closes the listener or data socket after the transfer or on failure. A null
				// socket is tolerated.
				CloseSocket(dataConnection);
				}
			}
		#endregion Public Methods

		/// <summary>
		/// Asks the server for the size of the remote file (SIZE) and sends it as the REST
		/// offset, so that the STOR that follows completes the remote file with the rest of the
		/// local file.
		/// </summary>
		private void Restart(TextWriter clientOutput, TextWriter serverOutput)
			{
			clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Size, RemoteFilename));
			ArpaReply reply = Connection.ReceiveReply();
			serverOutput.WriteLine(reply);
			if (reply.ReplyCode != 213)
				throw new ApplicationException(reply.ToString());
			ResumeOffset = long.Parse(reply.ReplyMessage.Trim());

			clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Rest, ResumeOffset.ToString()));
			reply = Connection.ReceiveReply();
			serverOutput.WriteLine(reply);
			if (!Connection.IsSuccess(FtpCommand.Rest, reply))
				throw new ApplicationException(reply.ToString());
			}
		}
	}
