using System.Text;
using PELRILOR.Web.Ftp;
using Xunit;

namespace PELRILOR.Tests;

public class FtpTests
{
    [Fact]
    public void PassiveGetListWithCallbackReturnsTheFolderEntries()
    {
        string dir = Servers.NewFtpDir();
        File.WriteAllText(Servers.FtpPath(dir + "/a.txt"), "abc");
        Directory.CreateDirectory(Servers.FtpPath(dir + "/sub"));
        FtpConnection conn = Servers.Ftp();
        PassiveDirectoryList list = new PassiveDirectoryList(conn);
        IDataTransferAsyncResult called = null;
        using ManualResetEventSlim done = new ManualResetEventSlim();

        IDataTransferAsyncResult result = list.BeginGetList("/" + dir, TextWriter.Null, TextWriter.Null, r => { called = (IDataTransferAsyncResult)r; done.Set(); });
        Assert.True(done.Wait(10000));
        byte[] data = list.EndGetList(called, TextWriter.Null);
        conn.Close();

        Assert.Same(result, called);
        Assert.True(called.IsCompleted);
        Assert.Equal(data.Length, called.BytesTransferred);
        FileNode[] nodes = new UnixFileNode().FromFtpList(Encoding.ASCII.GetString(data), "/" + dir);
        Assert.Equal(new[] { "a.txt", "sub" }, nodes.Select(n => n.Name).OrderBy(n => n));
        Assert.True(nodes.Single(n => n.Name == "sub").IsDirectory);
    }
}
