using System;
using System.Net;
using System.Net.Sockets;

namespace PELRILOR.Web 
{
	/// <summary>
	/// A listener for the arpa protocol.
	/// </summary>
	public class ArpaListener: TcpListener
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="ip">The IP address to listen on.</param>
		/// <param name="port">The port to listen on.</param>
		public ArpaListener(IPAddress ip, int port):base(ip, port)
		{
		}

		/// <summary>
		/// Creates a new arpa listener.
		/// </summary>
		/// <param name="ip">The IP address or host name to listen on.</param>
		/// <param name="port">The port to listen on.</param>
		/// <returns>An ArpaListener</returns>
		public static ArpaListener CreateListener(string ip, int port)
		{
			// AddressList[0] is whichever address the resolver lists first, IPv4 or IPv6; an empty
			// list throws IndexOutOfRangeException.
			IPHostEntry h = Dns.GetHostEntry(ip);
			return (new ArpaListener(h.AddressList[0], port));
		}

		/// <summary>
		/// An IAsyncCallback that returns an ArpaClientStream when called.
		/// </summary>
		/// <param name="callback">An AsyncCallback.</param>
		/// <returns>The IAsyncResult object.</returns>
		public IAsyncResult BeginAccept(AsyncCallback callback)
		{
			// The listening socket travels as the async state. Start must have been called first
			// so the socket is listening.
			return (this.Server.BeginAccept(callback, this.Server));
		}

		/// <summary>
		/// Ends an ArpaListener connection attempt.
		/// </summary>
		/// <param name="result">IAsyncResult object reprenting the pending connection.</param>
		/// <returns>An ArpaClientStream.</returns>
		public ArpaClientStream EndAccept(IAsyncResult result)
		{
			// true makes the stream own the accepted socket, so closing the stream closes the
			// socket too.
			return (new ArpaClientStream(this.Server.EndAccept(result), true));
		}
	}
}
