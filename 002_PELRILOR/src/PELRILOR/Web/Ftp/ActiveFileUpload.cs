using System;
using System.IO;
using System.Net.Sockets;

namespace PELRILOR.Web.Ftp
	{

	/// <summary>
	/// This class uploads a file using the FTP Active mode.
	/// </summary>
	public class ActiveFileUpload : FileUpload
		{
    #region Public Constructors

    /// <summary>
    /// Creates a new ActiveFileUpload object.
    /// </summary>
    /// <param name="ftpConnection">The FTP connection object to use to perform
    /// this file upload.</param>
    /// <param name="localFilename">The filename on the local web server to
    /// be uploaded encoded in UTF8.</param>
    /// <param name="remoteFilename">The filename to use on the remote FTP
    /// server encoded in UTF8.</param>
    /// <param name="transferMode">The transfer mode used during this upload
    /// process.</param>
	public ActiveFileUpload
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
    /// Uploads the file to the remote FTP server.
    /// </summary>
    /// <param name="clientOutput">The TextWriter to use to display messages
    /// sent to the FTP server.</param>
    /// <param name="serverOutput">The TextWriter to use to display messages
    /// received from the FTP server.</param>
    /// <returns>The number of bytes transferred.</returns>
	public override long Upload(TextWriter clientOutput, TextWriter serverOutput)
		{
		SendType(clientOutput);
		return base.Upload(clientOutput, serverOutput);
		}

    /// <summary>
    /// Uploads the file to the remote FTP server on a thread of its own.
    /// </summary>
    /// <param name="clientOutput">The TextWriter to use to display messages
    /// sent to the FTP server.</param>
    /// <param name="serverOutput">The TextWriter to use to display messages
    /// received from the FTP server.</param>
    /// <param name="callback">The method to call back when upload is complete.</param>
    /// <returns>An IDataTransferAsyncResult that can be used to monitor the upload.</returns>
	public override IDataTransferAsyncResult BeginUpload(TextWriter clientOutput, TextWriter serverOutput, AsyncCallback callback)
		{
		SendType(clientOutput);
		return base.BeginUpload(clientOutput, serverOutput, callback);
		}

	/// <summary>
	/// Sets the transfer type, "A" for ASCII and "I" for binary, before either form of upload.
	/// </summary>
	private void SendType(TextWriter clientOutput)
		{
		clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type, Type == DataTransfer.TransferType.Ascii ? "A" : "I"));
		// The TYPE reply is read but not checked. Reading it keeps it from staying queued
		// ahead of the replies the base upload reads.
		Connection.ReceiveReply();
		}

    #endregion Public Methods

    #region Protected Methods

    /// <summary>
    /// The method is called to open a data connection by the calling in the
    /// inherited class.
    /// </summary>
    /// <param name="socket">The listener socket</param>
    /// <returns>Returns the data connection socket.</returns>
	protected override Socket OpenDataConnection(Socket socket)
		{
		// Accepts the server's connection on the listener that CreateDataConnection returned. The
		// listener is closed afterwards whether or not a connection arrived.
		return OpenActiveDataConnection(socket);
		}

	/// <summary>
    /// This class communicates with the FTP server to create a data socket.
    /// </summary>
    /// <param name="clientOutput">The TextWriter to use to display messages
    /// sent to the FTP server.</param>
    /// <param name="serverOutput">The TextWriter to use to display messages
    /// received from the FTP servr.</param>
    /// <returns>Returns a listening socket to provide to OpenDataConnection</returns>
    /// <remarks>
    /// Active mode establishes the data connection differently from passive mode.
    /// In active mode the client opens a listening socket on a random port and
    /// sends the parameters of the listening socket to the FTP server using the
    /// PORT command.  The server then establishes the data connection to the
    /// socket the client has listening.
    /// </remarks>
	protected override Socket CreateDataConnection(TextWriter clientOutput, TextWriter serverOutput)
		{
		// Active mode opens a local listener and announces it with PORT. This has to happen before
		// the transfer command is sent.
		return CreateActiveDataConnection(clientOutput, serverOutput);
		}

    #endregion Protected Methods
		}
	}
