using PELRILOR.Web.Ftp;

// The test servers run on Debian (tests/servers.sh).
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace PELRILOR.Tests;

/// <summary>
/// The test servers that tests/servers.sh starts, read from the environment it sets.
/// </summary>
static class Servers
{
    static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException(name + " is not set: run the tests through tests/servers.sh");

    public static string FtpHost => Env("FTP_HOST");
    public static short FtpPort => short.Parse(Env("FTP_PORT"));
    public static string FtpUser => Env("FTP_USER");
    public static string FtpPass => Env("FTP_PASS");
    public static string FtpUrl => "ftp://" + FtpHost + ":" + FtpPort + "/";
    public static string SmtpHost => Env("SMTP_HOST");
    public static string MailUser => Env("MAIL_USER");
    public static string MailPass => Env("MAIL_PASS");
    public static string Pop3Host => Env("POP3_HOST");
    public static short Pop3Port => short.Parse(Env("POP3_PORT"));

    public static FtpConnection Ftp() => FtpConnection.Create(FtpHost, FtpPort, TextWriter.Null, TextWriter.Null, FtpUser, FtpPass);

    /// <summary>The local path of a file the FTP server holds at "/" + name.</summary>
    public static string FtpPath(string name) => Path.Combine(Env("FTP_ROOT"), name);

    /// <summary>A new folder on the FTP server that the FTP user may write in; returns its name.</summary>
    public static string NewFtpDir()
    {
        string name = "tests/" + Guid.NewGuid().ToString("N")[..12];
        Directory.CreateDirectory(FtpPath(name));
        File.SetUnixFileMode(FtpPath(name), (UnixFileMode)0b111_111_111);
        return name;
    }

    /// <summary>Stores a file on the FTP server at "/" + name, writable by the FTP user.</summary>
    public static void PutFtpFile(string name, byte[] data)
    {
        File.WriteAllBytes(FtpPath(name), data);
        File.SetUnixFileMode(FtpPath(name), (UnixFileMode)0b110_110_110);
    }

    public static byte[] RandomBytes(int length)
    {
        byte[] data = new byte[length];
        new Random(length).NextBytes(data);
        return data;
    }

    /// <summary>Waits for the message in the Maildir whose text holds the marker.</summary>
    public static string StoredMail(string marker)
    {
        string maildir = Env("MAILDIR");
        for (int i = 0; i < 100; i++)
        {
            foreach (string f in Directory.GetFiles(maildir, "*", SearchOption.AllDirectories))
            {
                string text;
                try { text = File.ReadAllText(f); }
                catch (FileNotFoundException) { continue; } // dovecot moved it from new to cur
                if (text.Contains(marker))
                    return text;
            }
            Thread.Sleep(100);
        }
        throw new Xunit.Sdk.XunitException("no message holding " + marker + " arrived");
    }
}
