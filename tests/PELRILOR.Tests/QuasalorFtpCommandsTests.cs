/*
 * Runs the FTP calls of QuasalorFtpCommands against the server that Servers describes, and checks
 * both the files under FTP_ROOT and the result and message returned through out parameters.
 * FakeFtpServer handles the failure cases: its handler answers the verbs it chooses and records
 * every command sent. The cases checked expect an empty message on success and, on failure, -1
 * with the server's reply code in the message.
 */
using System.Collections;
using System.Data.SqlTypes;
using valtaLio.FTP;
using Xunit;

namespace PELRILOR.Tests;

public class QuasalorFtpCommandsTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own commands object and a
    /// new temporary local folder.
    /// </summary>
    readonly QuasalorFtpCommands ftp = new QuasalorFtpCommands();
    readonly string local = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void UploadUnderATemporaryNameRenamesItAndCopiesTheLocalFile()
    {
        string dir = Servers.NewFtpDir();
        byte[] data = Servers.RandomBytes(10_000);
        File.WriteAllBytes(Path.Combine(local, "up.bin"), data);

        // Success is expected to return the byte count, 10000 here, as the result, and to leave no
        // up.tmp behind.
        ftp.FtpUploadFile(out int result, out string msg, false, Servers.FtpUrl, Servers.FtpUser, Servers.FtpPass, dir, "up.bin", local, "up.bin", "up.tmp", Path.Combine(local, "copy"), false);

        Assert.Equal("", msg);
        Assert.Equal(data.Length, result);
        Assert.Equal(data, File.ReadAllBytes(Servers.FtpPath(dir + "/up.bin")));
        Assert.False(File.Exists(Servers.FtpPath(dir + "/up.tmp")));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(local, "copy", "up.bin")));

        // A server that refuses the file once it has all of it: a result, not an exception.
        using FakeFtpServer server = new FakeFtpServer((verb, arg, s) =>
        {
            // Returning false leaves the verb to FakeFtpServer; STOR is taken here, with 552 sent
            // only after Receive has read the whole upload.
            if (verb != "STOR") return false;
            s.Reply("150 Ok to send data");
            s.Receive();
            s.Reply("552 Exceeded storage allocation");
            return true;
        });
        ftp.FtpUploadFile(out result, out msg, false, server.Url, "u", "p", "d", "up.bin", local, "up.bin", "", "", false);
        Assert.Equal(-1, result);
        Assert.Contains("552", msg);
    }

    [Fact]
    public void GetFileCopiesTheDownloadOnTheServerAndDeletesTheSource()
    {
        string dir = Servers.NewFtpDir();
        byte[] data = Servers.RandomBytes(10_000);
        Servers.PutFtpFile(dir + "/in.bin", data);

        // With the final true, the source is expected to move to dir/done under its own name,
        // while the local copy is named got.bin.
        ftp.FtpGetFile(out int result, out string msg, false, Servers.FtpUrl, Servers.FtpUser, Servers.FtpPass, dir + "/in.bin", "got.bin", local, dir + "/done", true);

        Assert.Equal("", msg);
        Assert.Equal(data.Length, result);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(local, "got.bin")));
        Assert.Equal(data, File.ReadAllBytes(Servers.FtpPath(dir + "/done/in.bin")));
        Assert.False(File.Exists(Servers.FtpPath(dir + "/in.bin")));

        // No local folder and a bare name: the current folder.
        string name = Guid.NewGuid().ToString("N") + ".bin";
        Servers.PutFtpFile(dir + "/" + name, data);
        // The folder goes in the URL and the path is just the name, so an empty local folder puts
        // the file in the current directory, which is why it is deleted.
        ftp.FtpGetFile(out result, out msg, false, Servers.FtpUrl + dir, Servers.FtpUser, Servers.FtpPass, name, "", "", "", false);
        Assert.Equal("", msg);
        Assert.Equal(data, File.ReadAllBytes(name));
        File.Delete(name);
    }

    [Fact]
    public void CreateDirMakesEveryLevelAndLogsWithThePasswordMasked()
    {
        string dir = Servers.NewFtpDir();
        List<string> log = new List<string>();
        // With the third argument true, each action's ActionInfo is collected so the masking of
        // the password can be checked.
        ftp.OnQuasalorFtpCommandsAction += (sender, e) => log.Add(e.ActionInfo);

        ftp.FtpCreateDir(out int result, out string msg, true, Servers.FtpUrl, Servers.FtpUser, Servers.FtpPass, dir + "/a/b");

        Assert.Equal(0, result);
        Assert.True(Directory.Exists(Servers.FtpPath(dir + "/a/b")));
        Assert.Contains(log, l => l.Contains("usr: [" + Servers.FtpUser + "] pwd: [***]"));
        Assert.DoesNotContain(log, l => l.Contains(Servers.FtpPass));

        // Below the login folder, as the upload's path is, not from the root.
        using FakeFtpServer server = new FakeFtpServer((verb, arg, s) => false);
        // The commands are expected to be relative, with no leading slash, one per level starting
        // from the outermost.
        ftp.FtpCreateDir(out result, out msg, false, server.Url, "u", "p", "a/b");
        Assert.Equal(new[] { "MKD a", "MKD a/b" }, server.Commands.Where(c => c.StartsWith("MKD")));
    }

    [Fact]
    public void DeletingAMissingFileGivesMinusOneAndAMessage()
    {
        ftp.FtpDeleteFile(out int result, out string msg, false, Servers.FtpUrl, Servers.FtpUser, Servers.FtpPass, Servers.NewFtpDir() + "/missing.txt");

        Assert.Equal(-1, result);
        Assert.Contains("550", msg);
    }

    static object[] Row(object line)
    {
        // Only status, name, stem, extension and size are kept, and a null size becomes a null
        // object so rows compare directly.
        QuasalorFtpCommands.FillRow_FtpListDir(line, out SqlChars status, out SqlChars fullLine, out SqlChars name, out SqlChars nameWithoutExt, out SqlChars ext, out SqlInt32 size,
            out SqlDateTime created, out SqlBoolean isDir, out SqlChars dirName, out SqlChars group, out SqlChars permissions, out SqlBoolean isLink, out SqlChars owner);
        return new object[] { new string(status.Value), new string(name.Value), new string(nameWithoutExt.Value), new string(ext.Value), size.IsNull ? null : size.Value };
    }

    [Fact]
    public void ListDirRowsGiveTheFileAndAnUnreachableHostGivesAnErrorRow()
    {
        string dir = Servers.NewFtpDir();
        Servers.PutFtpFile(dir + "/data.tar.gz", new byte[1234]);
        // 3L << 30 is 3,221,225,472 bytes, above int.MaxValue of 2,147,483,647.
        using (FileStream big = File.Create(Servers.FtpPath(dir + "/big.iso")))
            big.SetLength(3L << 30); // sparse: no disk taken

        // The extension is split at the last dot only, so data.tar.gz gives data.tar and gz.
        IEnumerable lines = QuasalorFtpCommands.FtpListDir(Servers.FtpUrl.TrimEnd('/'), Servers.FtpUser, Servers.FtpPass, dir);

        // A size beyond the INT column is NULL in a row of its own.
        Assert.Equal(new[] { new object[] { "ok", "big.iso", "big", "iso", null }, new object[] { "ok", "data.tar.gz", "data.tar", "gz", 1234 } },
            lines.Cast<object>().Select(Row).OrderBy(r => r[1]));
        // Port 1 on loopback is expected to refuse the connection, and the failure comes back as
        // the first row rather than as a thrown exception.
        object error = QuasalorFtpCommands.FtpListDir("ftp://127.0.0.1:1", "u", "p", "").Cast<object>().First();
        Assert.Equal("dgCLR.Exception", Row(error)[0]);
    }
}
