namespace PELRILOR.Web.Ftp {
	using System;
	using System.Net.Sockets;
	using System.IO;

	/// <summary>
	/// A file download in which a data connection is initiated with the client.
	/// </summary>
	/// <seealso cref="ActiveFileDownload"/>
	public class PassiveFileDownload : FileDownload {

		/// <summary>
		/// Create a passive file download with the given settings.  Transfer of the file will not begin
		/// until Download or BeginDownload is called.
		/// </summary>
		/// <param name="ftpConnection">
		/// An established FTP connection to the host where the file to download is
		/// located. This is normally the same host where the file will be downloaded from.
		/// </param>
		/// <param name="localFilename">
		/// Path and filename to create on the local filesystem
		/// </param>
		/// <param name="remoteFilename">
		/// Path and filename to download from the FTP server
		/// </param>
		/// <param name="transferMode">Type of download transfer to perform</param>
		public PassiveFileDownload(FtpConnection ftpConnection, string localFilename, string remoteFilename, FileTransfer.TransferMode transferMode) : base(ftpConnection, localFilename, remoteFilename, transferMode) { }

		/// <summary>
		/// Not to be used normally. Downloads a file on the FTP server.
		/// </summary>
		/// <param name="clientOutput">
		/// The TextWriter that can be used to log all input into a printable format
		/// </param>
		/// <param name="serverOutput">
		/// The TextWriter that can be used to log all the output into a printable format
		/// </param>
		/// <param name="callback">The method that should be called when the download completes.</param>
		/// <returns>
		/// An object that can be used to track the asynchronous download
		/// </returns>
		/// <remarks>
		/// This method sends all of the necessary FTP commands to open and configure the data
		/// connection to download a file from an FTP server. Calls to the stream therein are in
		/// separate threads, so the calling process execution is returned immediately.
		/// </remarks>
		public override IDataTransferAsyncResult BeginDownload(TextWriter clientOutput, TextWriter serverOutput, AsyncCallback callback) {
			// TYPE must be set before the base class requests the data connection, because the
			// transfer type applies to the next transfer; ASCII sends "A", anything else sends
			// binary "I".
			ArpaReply reply;

			// Set the type of the data connection before requesting one
			if (Type == DataTransfer.TransferType.Ascii) {
				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type, "A"));
				reply = Connection.ReceiveReply();
			} else {
				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type, "I"));
				reply = Connection.ReceiveReply();
			}
			serverOutput.WriteLine(reply);
			// A refused TYPE stops the download before any data connection is opened.
			if (!Connection.IsSuccess(FtpCommand.Type, reply)) {
				throw new ApplicationException(reply.ToString());
			}

			return base.BeginDownload(clientOutput, serverOutput, callback);
		}

		/// <summary>
		/// Downloads a file on the FTP server.
		/// </summary>
		/// <param name="clientOutput">
		/// The TextWriter that can be used to log all input into a printable format
		/// </param>
		/// <param name="serverOutput">
		/// The TextWriter that can be used to log all the output into a printable format
		/// </param>
		/// <returns>The number of bytes that were transferred.</returns>
		/// <remarks>
		/// This method sends all of the necessary FTP commands to open and configure the data
		/// connection to download a file from an FTP server.  The call to this method is blocking
		/// and will not return until the download has finished.
		/// </remarks>
		public override long Download(TextWriter clientOutput, TextWriter serverOutput) {
			// Set the data type
			ArpaReply reply;
			// Same TYPE negotiation as BeginDownload; it must precede base.Download, which opens
			// the data connection and sends RETR.
			if (Type == DataTransfer.TransferType.Ascii) {
				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type, "A"));
				reply = Connection.ReceiveReply();
			} else {
				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type, "I"));
				reply = Connection.ReceiveReply();
			}
			serverOutput.WriteLine(reply);
			if (!Connection.IsSuccess(FtpCommand.Type, reply)) {
				throw new ApplicationException(reply.ToString());
			}

			return base.Download(clientOutput, serverOutput);
		}

		/// <summary>
		/// Opens the data connection to the FTP server.  The connection relationship is determined
		/// by the value of UsingPassiveConnections and implemented in the implementing classes.
		/// </summary>
		/// <param name="socket">The socket that the call is made to</param>
		/// <returns>
		/// A socket that accepted the connection.
		/// </returns>
		/// <remarks>
		/// For a passive connection, this function accepts an incoming connection from the FTP server.
		/// For an active connection, this function should initiate a connection with the FTP server
		/// from the given socket.
		/// </remarks>
		protected override Socket OpenDataConnection(Socket socket) {
			// The passive socket is already connected, so it is handed back unchanged.
			return socket; // No data connection needs to be made because all connectivity is handled in 
						// CreateDataConnection
		}

		/// <summary>
		/// Creates a data connection that will be opened for a download operation.
		/// </summary>
		/// <param name="clientOutput">The TextWriter that can be used to send console output to interested parties.</param>
		/// <param name="serverOutput">The TextWriter that can be used to send communication with the server.</param>
		/// <returns>
		/// A socket that can be used to communicated with the FTP server in its native language.
		/// </returns>
		protected override Socket CreateDataConnection(TextWriter clientOutput, TextWriter serverOutput) {
			// Passive mode: the client connects to the address the server gives for the data
			// transfer.
			return CreatePassiveDataConnection(clientOutput, serverOutput);
		}
	} // Close class PassiveFileDownload
}
