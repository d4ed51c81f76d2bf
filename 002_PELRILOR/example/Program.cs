using System;
using System.IO;
using System.Text;
using PELRILOR.Web.Ftp;
using PELRILOR.Web.Mail;
using PELRILOR.Web.Mail.Mime;
using PELRILOR.Web.Pop3;

namespace PELRILOR.Example
{
	/// <summary>
	/// Uploads a file by FTP and lists the folder, mails the file as an attachment, and reads the
	/// mailbox by POP3, against servers named on the command line.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if(args.Length != 10)
			{
				Console.WriteLine("usage: FTP-HOST FTP-PORT FTP-USER FTP-PASSWORD SMTP-HOST POP3-HOST POP3-PORT POP3-USER POP3-PASSWORD FILE");
				return 2;
			}
			string file = args[9];
			string name = Path.GetFileName(file);

			// FTP: upload the file, then list the folder it went to.
			FtpConnection ftp = FtpConnection.Create(args[0], short.Parse(args[1]), TextWriter.Null, TextWriter.Null, args[2], args[3]);
			long sent = new PassiveFileUpload(ftp, file, name, FileTransfer.TransferMode.Overwrite).Upload(TextWriter.Null, TextWriter.Null);
			string cwd = ftp.CurrentWorkingDirectory;
			Console.WriteLine("Uploaded " + name + " (" + sent + " bytes) to " + cwd + ", which holds:");
			byte[] list = new PassiveDirectoryList(ftp).GetList(null, TextWriter.Null, TextWriter.Null);
			foreach(FileNode node in new UnixFileNode().FromFtpList(Encoding.ASCII.GetString(list), cwd))
			{
				Console.WriteLine("  " + node);
			}
			ftp.Close();

			// SMTP: mail the file to the POP3 user.
			MimeMessage message = new MimeMessage();
			message.From = new ArpaMailAddress("PELRILOR example", args[7] + "@" + args[5]);
			message.To.Add(new ArpaMailAddress(args[7], args[7] + "@" + args[5]));
			message.Subject = "PELRILOR example: " + name;
			message.MimeParts.Add(new MimePartContent("text/plain", "", message.Boundary, name + " is attached."));
			message.MimeParts.Add(new FileAttachment(file, message.Boundary));
			Smtp.Send(args[4], message);
			Console.WriteLine("Mailed " + name + " to " + args[7] + " through " + args[4]);

			// POP3: the messages in the mailbox, and the Subject of the newest.
			Pop3 pop3 = Pop3.Connect(args[5], short.Parse(args[6]), args[7], args[8]);
			Message[] messages = pop3.List("");
			Console.WriteLine("Mailbox of " + args[7] + ": " + messages.Length + " message(s)");
			foreach(Message m in messages)
			{
				Console.WriteLine("  " + m);
			}
			if(messages.Length > 0)
			{
				foreach(string line in pop3.Top(messages[messages.Length - 1].Id, 0).Split("\r\n"))
				{
					if(line.StartsWith("Subject: "))
					{
						Console.WriteLine("Newest message's " + line);
					}
				}
			}
			pop3.Quit();
			return 0;
		}
	}
}
