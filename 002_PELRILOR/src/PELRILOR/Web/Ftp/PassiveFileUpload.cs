namespace PELRILOR.Web.Ftp {
	using System;
	using System.Net.Sockets;
	using System.IO;

	/// <summary>
	/// A file upload in which a data connection is initiated with the client.
	/// </summary>
	/// <seealso cref="ActiveFileUpload"/>
	public class PassiveFileUpload : FileUpload {

		/// <summary>
		/// Instantiate a PassiveFileUpload with the given settings.  Transfer of
		/// the file will not begin until Upload or BeginUpload is called.
		/// </summary>
		/// <param name="ftpConnection">
		/// The FtpConnection that was used for the file transfer
		/// </param>
		/// <param name="localFilename">
		/// The local path and filename to read from the system.
		/// </param>
		/// <param name="remoteFilename">
		/// The remote path and filename to save the file as on the FTP server
		/// </param>
		/// <param name="transferMode">Type of upload transfer to perform</param>
		public PassiveFileUpload(FtpConnection ftpConnection, string localFilename, string remoteFilename, FileTransfer.TransferMode transferMode) : base(ftpConnection, localFilename, remoteFilename, transferMode) { }

		/// <summary>
		/// Not to be used normally. Uploads a file to the FTP server.
		/// </summary>
		/// <param name="clientOutput">
		/// The TextWriter that can be used to log all input into a printable format
		/// </param>
		/// <param name="serverOutput">
		/// The TextWriter that can be used to log all the output into a printable format
		/// </param>
		/// <param name="callback">The method that should be called when the upload is completed.</param>
		/// <returns>
		/// An object that can be used to track the asynchronous upload
		/// </returns>
		/// <remarks>
		/// This method sends all of the necessary FTP commands to open and configure the data
		/// connection to upload a file to an FTP server. Calls to the stream therein are in
		/// separate threads, so the calling process execution is returned immediately.
		/// </remarks>
		public override IDataTransferAsyncResult BeginUpload(TextWriter clientOutput, TextWriter serverOutput, AsyncCallback callback) {
			// TYPE must be set before the base class opens the data connection and sends the store
			// command; ASCII sends "A", everything else "I".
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
			// A refused TYPE stops the upload before any data connection is opened.
			if (!Connection.IsSuccess(FtpCommand.Type, reply)) {
				throw new ApplicationException(reply.ToString());
			}

			return base.BeginUpload(clientOutput, serverOutput, callback);
		}


		/// <summary>
		/// Uploads a file on the FTP server.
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
		/// connection to upload a file to an FTP server.  The call to this method is blocking
		/// and will not return until the upload has finished.
		/// </remarks>
		public override long Upload(TextWriter clientOutput, TextWriter serverOutput) {
			// Set the transfer type
			ArpaReply reply;
			// Same TYPE negotiation as BeginUpload, done before base.Upload starts the transfer.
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

			return base.Upload(clientOutput, serverOutput);
		}

		/// <summary>
		/// Opens the data connection to the FTP server.  The connection relationship is determined
		/// by the value of UsingPassiveConnections and implemented in the implementing classes.
		/// </summary>
		/// <param name="socket">The socket that the call is made to</param>
		/// <returns>
		/// A socket that finalized the connection.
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
		/// Creates a data connection that will be opened for an upload operation.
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
	} // Close class PassiveFileUpload
}
