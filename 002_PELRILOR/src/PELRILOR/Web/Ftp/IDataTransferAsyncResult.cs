using System;
using System.Threading;

namespace PELRILOR.Web.Ftp
	{
	/// <summary>
	/// The result of an asynchronous upload, download or listing, handed to the caller's
	/// AsyncCallback when the transfer thread ends.
	/// </summary>
	public interface IDataTransferAsyncResult : IAsyncResult
		{
		/// <summary>
		/// Gets the Thread used to upload or download data.
		/// </summary>
		Thread Thread { get; }

		/// <summary>
		/// Gets the number of bytes transferred so far.
		/// </summary>
		long BytesTransferred { get; }

		/// <summary>
		/// Aborts the download or upload.
		/// </summary>
		void Abort();
		}
	}
