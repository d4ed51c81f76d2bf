namespace PELRILOR.Web.Ftp
	{
	/// <summary>
	/// The FTP commands that an FtpConnection sends. Each member's name, upper-cased, is the
	/// verb written on the wire (FtpCommand.Stor is sent as "STOR").
	/// </summary>
	public enum FtpCommand
		{
		User,
		Pass,
		Cwd,
		Pwd,
		Type,
		Port,
		Pasv,
		List,
		Retr,
		Stor,
		Appe,
		Rest,
		Dele,
		Rnfr,
		Rnto,
		Mkd,
		Rmd,
		Syst,
		Noop,
		Size,
		}
	}
