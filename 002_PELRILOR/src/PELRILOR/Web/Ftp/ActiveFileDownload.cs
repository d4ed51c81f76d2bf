/*
 * Downloads a file over an active-mode data connection after first setting the FTP transfer type:
 * "A" for ASCII, "I" for binary image. The blocking and asynchronous paths both send the type
 * command, write what the connection returns to clientOutput and the reply to serverOutput, and
 * throw unless the reply is a success. Only then do they hand over to FileDownload. The two
 * connection hooks pick the active variants.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Timers;

namespace PELRILOR.Web.Ftp
{
	public class ActiveFileDownload : FileDownload
	{
		public ActiveFileDownload(FtpConnection ftpConnection, string localFilename, string remoteFilename, FileTransfer.TransferMode transferMode) : 
			base(ftpConnection,localFilename,remoteFilename,transferMode)
		{
		}

		public override IDataTransferAsyncResult BeginDownload(TextWriter clientOutput, TextWriter serverOutput, AsyncCallback callback)
		{
			ArpaReply response;

			// Any type other than Ascii is sent as image ("I"), so the file's bytes are
			// transferred unchanged.
			if( this.Type == DataTransfer.TransferType.Ascii )
			{
				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type,"A"));
				response			= Connection.ReceiveReply();
			}
			else 
			{
				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type,"I"));
				response			= Connection.ReceiveReply();
			}

			serverOutput.WriteLine(response);
			
			// The transfer starts only after the server accepts the type; a rejected reply becomes
			// an ApplicationException carrying the reply text.
			if( ! Connection.IsSuccess(FtpCommand.Type, response) )
				throw new ApplicationException(response.ToString());

			return base.BeginDownload (clientOutput, serverOutput, callback);
		}

		public override long Download(TextWriter clientOutput, TextWriter serverOutput)
		{
			ArpaReply response;

			if( this.Type == DataTransfer.TransferType.Ascii )
			{
				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type,"A"));
				response			= Connection.ReceiveReply();
			}
			else 
			{
				clientOutput.WriteLine(Connection.SendCommand(FtpCommand.Type,"I"));
				response			= Connection.ReceiveReply();
			}

			serverOutput.WriteLine(response);
			
			if( ! Connection.IsSuccess(FtpCommand.Type, response) )
				throw new ApplicationException(response.ToString());

			// Same type negotiation as BeginDownload, then the blocking transfer, returning
			// whatever the base Download returns.
			return base.Download (clientOutput, serverOutput);
		}

		protected override Socket OpenDataConnection(Socket socket)
		{
			return OpenActiveDataConnection(socket);
		}
		
		protected override Socket CreateDataConnection(TextWriter clientOutput, TextWriter serverOutput)
		{
			return CreateActiveDataConnection(clientOutput,serverOutput);
		}
	}
}
