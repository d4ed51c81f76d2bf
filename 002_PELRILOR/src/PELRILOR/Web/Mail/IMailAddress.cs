using System;

namespace PELRILOR.Web.Mail
{
	/// <summary>
	/// A mail address with a display name.
	/// </summary>
	public interface IMailAddress: ICloneable
	{
		/// <summary>
		/// The display name.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// The mail address.
		/// </summary>
		string Address { get; }
	}
}
