namespace PELRILOR.Web.Ftp {
	using System;
	using System.Net.Sockets;
	using System.IO;

	/// <summary>
	/// A directory list in which a data connection is initiated with the client.
	/// </summary>
	/// <seealso cref="ActiveDirectoryList"/>
	public class PassiveDirectoryList : DirectoryList {

		/// <summary>
		/// Creates a new instance of the class
		/// </summary>
		/// <param name="ftpConnection">The code base of the FTP connection to work with.</param>
		/// <exception cref="ArgumentNullException">
		/// Thrown when <i>ftpConnection</i> is a null reference.
		/// </exception>
		public PassiveDirectoryList(FtpConnection ftpConnection) : base(ftpConnection) { }

		/// <summary>
		/// Creates a data connection that will be opened for a directory list operation.
		/// </summary>
		/// <param name="clientOutput">The TextWriter that can be used to send console output to interested parties.</param>
		/// <param name="serverOutput">The TextWriter that can be used to send communication with the server.</param>
		/// <returns>
		/// An OnLine socket with which an PELRILOR.Web.ArpaClient can communicate in its 
		/// native language with.
		/// </returns>
		protected override Socket CreateDataConnection(TextWriter clientOutput, TextWriter serverOutput) {
			// In passive mode the client opens the data socket itself, so all connecting happens
			// in CreatePassiveDataConnection.
			return CreatePassiveDataConnection(clientOutput, serverOutput);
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
			// The socket was already connected by CreateDataConnection, so opening it again is a
			// no-op.
			return socket;  // No "connection", all of the connecting was done in CreateDataConnection
		}
	}
}
