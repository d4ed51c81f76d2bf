namespace PELRILOR.Web.Mail
{
	/// <summary>
	/// The priority of a message; each value is the one written in its X-Priority header.
	/// </summary>
	public enum MailPriority
	{
		Highest		= 1,
		High		= 2,
		Normal		= 3,
		Low			= 4,
		Lowest		= 5,
	}
}
