using System;

namespace PELRILOR.Web.Mail
{
	/// <summary>
	/// A mail message that Smtp can send.
	/// </summary>
	public interface IMailMessage
	{
		/// <summary>
		/// The sender.
		/// </summary>
		IMailAddress From { get; }

		/// <summary>
		/// The receivers.
		/// </summary>
		MailAddressCollection To { get; }

		/// <summary>
		/// The carbon copy receivers.
		/// </summary>
		MailAddressCollection Cc { get; }

		/// <summary>
		/// The blind carbon copy receivers.
		/// </summary>
		MailAddressCollection Bcc { get; }

		/// <summary>
		/// Writes the message, headers and body, to the stream.
		/// </summary>
		/// <param name="stream">The stream to write to.</param>
		void ToData(ArpaClientStream stream);
	}
}
