using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace PELRILOR.Web.Ftp
	{
	/// <summary>
	/// Implements the ability to get a list of directories and files under a
	/// remote FTP path from an FTP server.
	/// </summary>
	public abstract class DirectoryList : DataTransfer
		{
		#region Public Constructors

		/// <summary>
		/// Creates a DirectoryList object.
		/// </summary>
		/// <param name="ftpConnection">The FtpConnection object to use to perform
		/// FTP commands with.</param>
		public DirectoryList(FtpConnection ftpConnection): base(ftpConnection)
			{
			// Listings default to ASCII. The TYPE sent before each LIST follows the current Type.
			base.Type = DataTransfer.TransferType.Ascii;
			}

		#endregion Public Constructors

		#region Public Methods

		/// <summary>
		/// Performs the FTP LIST command to get a list of the directories and
		/// files under the FTP receive directory in string format.  This method
		/// is used for asynchronous processing.
		/// </summary>
		/// <param name="path">The path to list.  If this parameter is null the
		/// list request is to return for the current working directory.</param>
		/// <param name="clientOutput">The TextWriter to use to display messages
		/// sent to the FTP server.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <param name="callback">The method to call back when operation is
		/// complete.</param>
		/// <returns>An IDataTransferAsyncResult object to use to obtain
		/// performance information regarding the data transfer and/or to
		/// abort the data transfer.</returns>
		public virtual IDataTransferAsyncResult BeginGetList(string path, TextWriter clientOutput, TextWriter serverOutput, AsyncCallback callback)
			{
			Socket dataConnection = null;

			try
				{
				//before we LIST let's make sure that we are in the correct mode...
				if (this.Type == DataTransfer.TransferType.Binary)
					clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type, "I"));
				else
					clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type, "A"));

				//get the response & output it...
				ArpaReply response = Connection.ReceiveReply();
				serverOutput.WriteLine(response);

				//parse the command's status...
				if (!Connection.IsSuccess(FtpCommand.Type, response))
					throw new ApplicationException(response.ToString());

				// Set up after TYPE succeeds and before LIST, which the server carries out over
				// this connection.
				dataConnection = CreateDataConnection(clientOutput, serverOutput);

				//send the list command...
				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.List, path));

				//get the response..
				response = Connection.ReceiveReply();
				// Only reply 150 is accepted. Any other code, including other 1xx replies, throws.
				serverOutput.WriteLine(response);

				//parse the command's status...
				if (response.ReplyCode != 150) //file status okay; about to open data connection
					throw new ApplicationException(response.ToString());

				//do the data transfer in the base class. since the data will be
				//returned in string format we use a memory stream and convert
				//after the transfer is complete...
				return new DataTransferAsyncResult(this, callback, new MemoryStream(), OpenDataConnection(dataConnection), false, base.Type == DataTransfer.TransferType.Ascii, true);
				}
			catch (Exception e)
				{
				// Closes the listener or data socket if any step fails. Null is tolerated.
				CloseSocket(dataConnection);
				throw e;
				}
			}

		/// <summary>
		/// Ends a listing that was started by the BeginGetList method.
		/// </summary>
		/// <param name="asyncResult">The result object that was returned when
		/// the BeginGetList method was called.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <returns>Gets the directory and file listing in string format.</returns>
		public virtual byte[] EndGetList(IDataTransferAsyncResult asyncResult, TextWriter serverOutput)
			{
			if (asyncResult == null)
				throw new ArgumentNullException("asyncResult");

			//in the event that an IDataTransferAsyncResult is constructed by another, cannot
			//complete the List in the BinaryReader anyway...
			if (!(asyncResult is DataTransferAsyncResult && ((DataTransferAsyncResult)asyncResult).Invoker is DirectoryList))
				throw new ArgumentException("This IDataTransferAsyncResult object was not created by calling BeginGetList on this class.");

			//wait for data transfer to complete...
			DataTransferAsyncResult dar = (DataTransferAsyncResult)asyncResult;
			// Join comes before closing the stream and before reading the final reply, which
			// arrives after the data connection closes.
			dar.Thread.Join();

			//close the MemoryStream...
			MemoryStream ms = (MemoryStream)dar.Stream;
			// MemoryStream.ToArray still works after Close, so the listing can be returned below.
			ms.Close();

			//get the command to complete the transfer...
			serverOutput.WriteLine(Connection.ReceiveReply());

			//return the file listing...
			return ms.ToArray();
			}

		/// <summary>
		/// Performs the LIST command on the remote FTP server sending it a command
		/// to list files and directories in the remote destination directory
		/// </summary>
		/// <param name="path">The path to list.  If this parameter is null the
		/// list request is to return for the current working directory.</param>
		/// <param name="clientOutput">The TextWriter to use to display messages
		/// sent to the FTP server.</param>
		/// <param name="serverOutput">The TextWriter to use to display messages
		/// received from the FTP server.</param>
		/// <returns>The listing as a string.</returns>
		public virtual byte[] GetList(string path, TextWriter clientOutput, TextWriter serverOutput)
			{
			Socket dataConnection = null;
			MemoryStream ms = null;

			try
				{
				//before we LIST let's make sure that we are in the correct mode...
				if (this.Type == DataTransfer.TransferType.Binary)
					clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type, "I"));
				else
					clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type, "A"));

				//get the response & output it...
				ArpaReply response = Connection.ReceiveReply();
				serverOutput.WriteLine(response);

				//parse the command's status...
				if (!Connection.IsSuccess(FtpCommand.Type, response))
					throw new ApplicationException(response.ToString());

				dataConnection = CreateDataConnection(clientOutput, serverOutput);

				//send the list command...
				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.List, path));
			
				//get the response..
				response = Connection.ReceiveReply();
				serverOutput.WriteLine(response);

				//parse the command's status...
				if (response.ReplyCode != 150) //file status okay; about to open data connection
					throw new ApplicationException(response.ToString());

				//we are ok to download the data in this object, since we created it...
				ms = new MemoryStream();
				// Passing false keeps ms open so ToArray can read it. The finally below closes it.
				DataTransferAsyncResult dar = new DataTransferAsyncResult(this, null, ms, OpenDataConnection(dataConnection), false, base.Type == DataTransfer.TransferType.Ascii, false);
				// Join comes before reading the LIST completion reply, which the server sends
				// after the data connection closes.
				dar.Thread.Join();

				//get the response from the LIST command...
				serverOutput.WriteLine(Connection.ReceiveReply());

				//return the listing..
				return ms.ToArray();
				}
			finally
				{
				CloseSocket(dataConnection);

				// ms is still null if a failure happened before it was created. The exception from
				// Close on null is swallowed.
				try
					{ms.Close();} //in the event it is open..
				catch{}
				}
			}

		#endregion Public Methods
		}
	}
