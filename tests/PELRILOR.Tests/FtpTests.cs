/*
 * Tests the FTP client end to end. Most tests work in a fresh folder on a real server prepared
 * through Servers, and check results by reading the served files straight from disk through
 * Servers.FtpPath. Where a real server cannot be made to give a certain reply or timing,
 * FakeFtpServer scripts one verb and handles login, PASV and PORT itself. Each test closes its
 * FtpConnection when done. The last tests call parsing code directly: the FileNode parsers, and
 * the passive-reply parser reached through a small DataTransfer subclass.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PELRILOR.Web.Ftp;
using Xunit;

namespace PELRILOR.Tests;

public class FtpTests
{
    [Fact]
    public void PassiveGetListWithCallbackReturnsTheFolderEntries()
    {
        // Each test gets its own folder, so tests do not see each other's files. Paths given to
        // the FTP client carry a leading slash; those given to Servers helpers do not.
        string dir = Servers.NewFtpDir();
        Servers.PutFtpFile(dir + "/a.txt", Encoding.ASCII.GetBytes("abc"));
        // The subfolder is made on disk, so the listing holds one file entry and one directory
        // entry to tell apart.
        Directory.CreateDirectory(Servers.FtpPath(dir + "/sub"));
        FtpConnection conn = Servers.Ftp();
        PassiveDirectoryList list = new PassiveDirectoryList(conn);
        // The callback sets this on the transfer thread. The event makes the test wait for it
        // instead of racing it.
        IDataTransferAsyncResult called = null;
        using ManualResetEventSlim done = new ManualResetEventSlim();

        // BeginGetList returns at once. The callback later gets the same result object, which
        // Assert.Same checks below.
        IDataTransferAsyncResult result = list.BeginGetList("/" + dir, TextWriter.Null, TextWriter.Null, r => { called = (IDataTransferAsyncResult)r; done.Set(); });
        Assert.True(done.Wait(10000));
        // EndGetList is given the callback's result only after the wait, so the whole listing has
        // arrived.
        byte[] data = list.EndGetList(called, TextWriter.Null);
        conn.Close();

        Assert.Same(result, called);
        Assert.True(called.IsCompleted);
        // BytesTransferred counts the listing's bytes, so it equals the length of the data
        // EndGetList returned.
        Assert.Equal(data.Length, called.BytesTransferred);
        FileNode[] nodes = new UnixFileNode().FromFtpList(Encoding.ASCII.GetString(data), "/" + dir);
        // The listing comes in the server's order, so names are sorted before they are compared.
        Assert.Equal(new[] { "a.txt", "sub" }, nodes.Select(n => n.Name).OrderBy(n => n));
        Assert.True(nodes.Single(n => n.Name == "sub").IsDirectory);
    }

    /// <summary>
    /// Writes the bytes to a new temporary file and returns its path, as the local side of an
    /// upload.
    /// </summary>
    static string LocalFile(byte[] data)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void RefusedLoginRaisesAnError()
    {
        // A refused login makes Create throw. The message starts with the server's reply code, 530
        // being FTP's "not logged in".
        ApplicationException e = Assert.Throws<ApplicationException>(() => FtpConnection.Create(Servers.FtpHost, Servers.FtpPort, TextWriter.Null, TextWriter.Null, Servers.FtpUser, "wrong"));
        Assert.StartsWith("530", e.Message);
    }

    [Fact]
    public void PassiveAsyncDownloadGivesIdenticalBytes()
    {
        string dir = Servers.NewFtpDir();
        // Three million random bytes span many socket reads, so any lost or reordered block would
        // change the file.
        byte[] data = Servers.RandomBytes(3_000_000);
        Servers.PutFtpFile(dir + "/big.bin", data);
        string local = Path.GetTempFileName();
        FtpConnection conn = Servers.Ftp();
        PassiveFileDownload download = new PassiveFileDownload(conn, local, "/" + dir + "/big.bin", FileTransfer.TransferMode.Overwrite);

        // With no callback, EndDownload is called at once and has to wait for the transfer thread
        // before it returns the byte count.
        long count = download.EndDownload(download.BeginDownload(TextWriter.Null, TextWriter.Null, null), TextWriter.Null);
        conn.Close();

        Assert.Equal(data.Length, count);
        Assert.Equal(data, File.ReadAllBytes(local));
    }

    [Fact]
    public void AppendUploadAddsTheLocalFileToTheRemoteOne()
    {
        string dir = Servers.NewFtpDir();
        // The remote file already holds "old\n". Append mode sends APPE, so the upload lands after
        // that text.
        Servers.PutFtpFile(dir + "/log.txt", Encoding.ASCII.GetBytes("old\n"));
        FtpConnection conn = Servers.Ftp();

        new PassiveFileUpload(conn, LocalFile(Encoding.ASCII.GetBytes("new\n")), "/" + dir + "/log.txt", FileTransfer.TransferMode.Append).Upload(TextWriter.Null, TextWriter.Null);
        conn.Close();

        Assert.Equal("old\nnew\n", File.ReadAllText(Servers.FtpPath(dir + "/log.txt")));

        // A server may start APPE with 125, its data connection being open already.
        byte[] got = null;
        using FakeFtpServer server = new FakeFtpServer((verb, arg, s) =>
        {
            // Only APPE is scripted here; every other verb gets the fake server's default success
            // reply.
            if (verb != "APPE") return false;
            // This sends 125 where a server usually sends 150, so the client has to accept either
            // preliminary reply before it sends data.
            s.Reply("125 Data connection already open; transfer starting");
            // Receive reads until the client closes the data connection, so the 226 reply goes out
            // only after the whole upload.
            got = s.Receive();
            s.Reply("226 Transfer complete");
            return true;
        });
        conn = server.Connect();
        // A bare name is enough here, since the fake server ignores paths.
        new PassiveFileUpload(conn, LocalFile(Encoding.ASCII.GetBytes("new\n")), "log.txt", FileTransfer.TransferMode.Append).Upload(TextWriter.Null, TextWriter.Null);
        conn.Close();
        Assert.Equal("new\n", Encoding.ASCII.GetString(got));
    }

    [Fact]
    public void ResumeUploadCompletesThePartTheServerHolds()
    {
        string dir = Servers.NewFtpDir();
        byte[] data = Servers.RandomBytes(100_000);
        // The server holds the first 30,000 of the 100,000 bytes. Resume mode has to send only the
        // rest.
        Servers.PutFtpFile(dir + "/part.bin", data[..30_000]);
        FtpConnection conn = Servers.Ftp();

        long sent = new PassiveFileUpload(conn, LocalFile(data), "/" + dir + "/part.bin", FileTransfer.TransferMode.Resume).Upload(TextWriter.Null, TextWriter.Null);
        conn.Close();

        // 100,000 − 30,000 = 70,000, so Upload counts only the bytes that went over the wire, not
        // the whole file.
        Assert.Equal(70_000, sent);
        Assert.Equal(data, File.ReadAllBytes(Servers.FtpPath(dir + "/part.bin")));
    }

    [Fact]
    public void ActiveAsyncUploadStoresBinaryBytes()
    {
        string dir = Servers.NewFtpDir();
        byte[] data = Servers.RandomBytes(100_000);
        // A CR LF pair sits every 1,000 bytes. A text-mode transfer could rewrite these line ends,
        // so an exact match shows the data went as binary.
        for (int i = 0; i < data.Length; i += 1000) { data[i] = 13; data[i + 1] = 10; }
        FtpConnection conn = Servers.Ftp();
        ActiveFileUpload upload = new ActiveFileUpload(conn, LocalFile(data), "/" + dir + "/up.bin", FileTransfer.TransferMode.Overwrite);

        // In active mode the client listens and the server connects back for the data.
        upload.EndUpload(upload.BeginUpload(TextWriter.Null, TextWriter.Null, null), TextWriter.Null);
        conn.Close();

        Assert.Equal(data, File.ReadAllBytes(Servers.FtpPath(dir + "/up.bin")));
    }

    [Fact]
    public void WindowsFileNodeParsesTheNameAndDeletesThatFile()
    {
        string dir = Servers.NewFtpDir();
        Servers.PutFtpFile(dir + "/SETUP.EXE", new byte[10]);
        // A DOS-style listing line: date, 12-hour time with AM/PM, size and name. The asserts show
        // "95" read as 1995 and 02:51PM as 14:51.
        FileNode node = new WindowsFileNode().Parse("02-09-95  02:51PM               39316 SETUP.EXE", "/" + dir);
        Assert.Equal("SETUP.EXE", node.Name);
        // The extension keeps its leading dot.
        Assert.Equal(".EXE", node.Extension);
        Assert.Equal(39316, node.Length);
        Assert.Equal(new DateTime(1995, 2, 9, 14, 51, 0), node.LastWriteTime);
        FtpConnection conn = Servers.Ftp();

        // Delete uses the listing object's connection to remove the file at the path Parse built
        // from the folder.
        node.Delete(new PassiveDirectoryList(conn), TextWriter.Null, TextWriter.Null);
        conn.Close();

        Assert.False(File.Exists(Servers.FtpPath(dir + "/SETUP.EXE")));
    }

    [Fact]
    public void UnixDeleteRemovesSymbolicLinksAndNeverWhatTheyPointTo()
    {
        string dir = Servers.NewFtpDir();
        foreach (string d in new[] { "/keep", "/sub" })
        {
            Directory.CreateDirectory(Servers.FtpPath(dir + d));
            // Mode 0b111_111_111 is rwxrwxrwx, so the FTP user can change these folders whichever
            // user created them.
            File.SetUnixFileMode(Servers.FtpPath(dir + d), (UnixFileMode)0b111_111_111);
        }
        Servers.PutFtpFile(dir + "/keep/k.txt", new byte[3]);
        Servers.PutFtpFile(dir + "/sub/a.txt", new byte[3]);
        // The targets are paths as the FTP user sees them.
        File.CreateSymbolicLink(Servers.FtpPath(dir + "/lnk"), "/" + dir + "/keep");
        // A second link lives inside sub. Deleting sub has to remove this link without following
        // it into keep.
        File.CreateSymbolicLink(Servers.FtpPath(dir + "/sub/lnk"), "/" + dir + "/keep");
        FtpConnection conn = Servers.Ftp();
        PassiveDirectoryList list = new PassiveDirectoryList(conn);
        FileNode[] nodes = new UnixFileNode().FromFtpList(Encoding.ASCII.GetString(list.GetList("/" + dir, TextWriter.Null, TextWriter.Null)), "/" + dir);

        // The link's FullName is its own path, and its target comes back as SymbolicLinkTo.
        UnixFileNode link = (UnixFileNode)nodes.Single(n => n.Name == "lnk");
        Assert.Equal("/" + dir + "/lnk", link.FullName);
        Assert.Equal("/" + dir + "/keep", link.SymbolicLinkTo);
        // Clones compare equal to their originals and hash alike, so the union adds nothing and
        // the count stays at nodes.Length.
        Assert.Equal(nodes.Length, nodes.Union(nodes.Select(n => (FileNode)n.Clone())).Count());
        link.Delete(list, TextWriter.Null, TextWriter.Null);
        // Deleting sub recursively removes its file and its link, while keep and k.txt remain.
        nodes.Single(n => n.Name == "sub").Delete(list, TextWriter.Null, TextWriter.Null);
        conn.Close();

        // Only keep is left: lnk and sub are both gone.
        Assert.Equal(new[] { "keep" }, Directory.GetFileSystemEntries(Servers.FtpPath(dir)).Select(Path.GetFileName));
        Assert.True(File.Exists(Servers.FtpPath(dir + "/keep/k.txt")));
    }

    [Fact]
    public void DownloadsReachAServerThatConnectsBackLateOrNamesAnAddressWithNoHostName()
    {
        byte[] data = Servers.RandomBytes(1000);
        using FakeFtpServer server = new FakeFtpServer((verb, arg, s) =>
        {
            if (verb != "RETR") return false;
            s.Reply("150 Opening data connection");
            // The server connects back 300 ms after its 150 reply, so the active client has to
            // wait for a late connection.
            Thread.Sleep(300);
            using (Socket d = s.Data()) d.Send(data);
            s.Reply("226 Transfer complete");
            return true;
        });
        FtpConnection conn = server.Connect();
        string local = Path.GetTempFileName();

        new ActiveFileDownload(conn, local, "f.bin", FileTransfer.TransferMode.Overwrite).Download(TextWriter.Null, TextWriter.Null);
        Assert.Equal(data, File.ReadAllBytes(local));

        File.Delete(local);
        server.DataAddress = IPAddress.Parse("127.0.0.2");
        new PassiveFileDownload(conn, local, "f.bin", FileTransfer.TransferMode.Overwrite).Download(TextWriter.Null, TextWriter.Null);
        conn.Close();
        Assert.Equal(data, File.ReadAllBytes(local));
    }

    [Fact]
    public void AsyncDownloadThatTheServerCutsOffRaisesTheError()
    {
        using FakeFtpServer server = new FakeFtpServer((verb, arg, s) =>
        {
            if (verb != "RETR") return false;
            s.Reply("150 Opening data connection");
            Socket d = s.Data();
            d.Send(new byte[1000]);
            // Linger on with a zero timeout makes Close send a TCP reset instead of a normal end
            // of data.
            d.LingerState = new LingerOption(true, 0);
            d.Close(); // a reset, not an end of the data
            s.Reply("426 Connection closed; transfer aborted");
            return true;
        });
        FtpConnection conn = server.Connect();
        PassiveFileDownload download = new PassiveFileDownload(conn, Path.GetTempFileName(), "f.bin", FileTransfer.TransferMode.Overwrite);

        // The socket error raised on the transfer thread has to surface from EndDownload.
        Assert.ThrowsAny<SocketException>(() => download.EndDownload(download.BeginDownload(TextWriter.Null, TextWriter.Null, null), TextWriter.Null));
        conn.Close();
    }

    /// <summary>
    /// Exposes the protected passive-reply parser. The overrides only fill in the abstract members
    /// and are never used here.
    /// </summary>
    sealed class PassiveReply : DataTransfer
    {
        public PassiveReply() : base(null) { }
        protected override Socket OpenDataConnection(Socket socket) => socket;
        protected override Socket CreateDataConnection(TextWriter clientOutput, TextWriter serverOutput) => null;
        public int Port(string param) { CreatePassiveParameter(param, out _, out int port); return port; }
    }

    [Fact]
    public void PassiveParameterGivesAPortAbove32767() => Assert.Equal(40000, new PassiveReply().Port("127,0,0,1,156,64"));

    [Fact]
    public void UnixFileNodeToStringShowsTheWholeSizeAndLinks()
    {
        // A nine-digit size and a four-digit link count are wider than the usual listing columns.
        FileNode node = new UnixFileNode().Parse("-rw-r--r-- 1234 owner group 123456789 Jan 05  2020 big.tar.gz", "/d");

        // The extension runs from the name's first dot, so it is .tar.gz rather than .gz.
        Assert.Equal(".tar.gz", node.Extension);
        // Owner and group are padded to eight characters, while size and link count are written in
        // full.
        Assert.Equal("-rw-r--r-- 1234 owner    group    123456789 Jan 05  2020 big.tar.gz", node.ToString());
    }
}
