using System.Net;
using System.Net.Sockets;
using PELRILOR.Web.Ftp;

namespace PELRILOR.Tests;

/// <summary>
/// A scripted FTP peer on 127.0.0.1, for the replies and timings that vsftpd does not give on
/// demand. It logs in any user, opens a passive listener on DataAddress, takes PORT, and hands
/// every other command to the test's answer; one that returns false gets a plain success reply.
/// </summary>
sealed class FakeFtpServer : IDisposable
{
    readonly TcpListener control;
    readonly Func<string, string, FakeFtpServer, bool> answer;
    TcpListener passive;
    IPEndPoint port;
    StreamWriter writer;

    public IPAddress DataAddress = IPAddress.Loopback;
    public readonly List<string> Commands = new List<string>();

    public FakeFtpServer(Func<string, string, FakeFtpServer, bool> answer)
    {
        this.answer = answer;
        // FtpConnection takes the port as a short, so the first free one from 20000 on.
        for (int p = 20000; ; p++)
        {
            try { control = new TcpListener(IPAddress.Loopback, p); control.Start(); break; }
            catch (SocketException) { }
        }
        Task.Run(Serve);
    }

    public short Port => (short)((IPEndPoint)control.LocalEndpoint).Port;
    public string Url => "ftp://127.0.0.1:" + Port + "/";

    public FtpConnection Connect() => FtpConnection.Create("127.0.0.1", Port, TextWriter.Null, TextWriter.Null, "u", "p");

    void Serve()
    {
        // One connection after another, as FtpWebRequest opens one a request.
        while (true)
        {
            using TcpClient client = control.AcceptTcpClient();
            StreamReader reader = new StreamReader(client.GetStream());
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            Reply("220 ready");
            for (string line; (line = reader.ReadLine()) != null;)
            {
                string verb = line.Split(' ')[0].ToUpperInvariant(), arg = line.Substring(verb.Length).Trim();
                lock (Commands) Commands.Add(line);
                switch (verb)
                {
                    case "USER": Reply("331 password please"); break;
                    case "PASS": Reply("230 logged in"); break;
                    case "PWD": Reply("257 \"/home/u\" is the current directory"); break;
                    case "PASV":
                        passive = new TcpListener(DataAddress, 0);
                        passive.Start();
                        int p = ((IPEndPoint)passive.LocalEndpoint).Port;
                        Reply("227 Entering Passive Mode (" + DataAddress.ToString().Replace('.', ',') + "," + p / 256 + "," + p % 256 + ")");
                        break;
                    case "PORT":
                        string[] n = arg.Split(',');
                        port = new IPEndPoint(IPAddress.Parse(string.Join('.', n[..4])), int.Parse(n[4]) * 256 + int.Parse(n[5]));
                        passive = null;
                        Reply("200 PORT ok");
                        break;
                    default:
                        if (!answer(verb, arg, this))
                            Reply(verb == "MKD" ? "257 created" : verb == "CWD" ? "250 ok" : verb == "QUIT" ? "221 bye" : "200 ok");
                        break;
                }
            }
        }
    }

    public void Reply(string text) => writer.WriteLine(text);

    /// <summary>The data connection: the client's, after PASV; one to the client, after PORT.</summary>
    public Socket Data()
    {
        if (passive != null)
            return passive.AcceptSocket();
        Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        s.Connect(port);
        return s;
    }

    /// <summary>Reads the data connection to its end.</summary>
    public byte[] Receive()
    {
        using Socket s = Data();
        using MemoryStream m = new MemoryStream();
        new NetworkStream(s).CopyTo(m);
        return m.ToArray();
    }

    public void Dispose()
    {
        control.Stop();
        passive?.Stop();
    }
}
