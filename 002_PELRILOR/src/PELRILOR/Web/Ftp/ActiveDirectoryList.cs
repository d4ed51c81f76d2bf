/*
 * Supplies the active-mode data connection for a directory listing by routing DirectoryList's two
 * data-connection hooks to the active helpers they call.
 */
using System.IO;
using System.Net.Sockets;

namespace PELRILOR.Web.Ftp
{
	public class ActiveDirectoryList : DirectoryList
	{
		public ActiveDirectoryList(FtpConnection ftpConnection) : base (ftpConnection)
		{
		}

		protected override Socket CreateDataConnection(TextWriter clientOutput, TextWriter serverOutput)
		{
			return CreateActiveDataConnection(clientOutput,serverOutput);
		}

		protected override Socket OpenDataConnection(Socket socket)
		{
			return OpenActiveDataConnection(socket);
		}
	}
}
