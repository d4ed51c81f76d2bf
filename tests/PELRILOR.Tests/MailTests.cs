/*
 * Sends mail through a real SMTP server and reads it back, either as the server's stored copy
 * through Servers.StoredMail or over POP3. The tests check headers, MIME structure, dot lines,
 * authentication and deletion. Each test stamps its subject with a fresh marker, so it can pick
 * out its own message in the shared mailbox. Three tests need no server: one drives the MIME
 * parser on hand-made text under a timeout, one checks address equality, and one round-trips
 * quoted-printable text.
 */
using System.Globalization;
using PELRILOR.Web.Mail;
using PELRILOR.Web.Mail.Mime;
using PELRILOR.Web.Pop3;
using Xunit;

namespace PELRILOR.Tests;

/// <summary>
/// The mail tests share one mailbox, so they run one after another.
/// </summary>
[Collection("mailbox")]
public class MailTests
{
    /// <summary>
    /// A random 32-hex-digit token. Placed in a subject, it picks out this test's message from
    /// whatever else the mailbox holds.
    /// </summary>
    static string Marker() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Fills in sender, one receiver and subject on any message type and returns it, so callers can
    /// add more setup.
    /// </summary>
    static T Message<T>(T msg, string subject) where T : ArpaTextMessage
    {
        msg.From = new ArpaMailAddress("Me", "me@x.test");
        msg.To.Add(new ArpaMailAddress("Bob", "bob@x.test"));
        msg.Subject = subject;
        return msg;
    }

    static Pop3 Mailbox() => Pop3.Connect(Servers.Pop3Host, Servers.Pop3Port, Servers.MailUser, Servers.MailPass);

    /// <summary>The id and text of the message in the mailbox that holds the marker.</summary>
    static (string id, string text) Fetch(Pop3 pop3, string marker)
    {
        // Retrieves messages in list order until one holds the marker. A miss fails the test
        // instead of returning nothing.
        foreach (Message m in pop3.List(""))
        {
            string text = pop3.Retrieve(m.Id);
            if (text.Contains(marker))
                return (m.Id, text);
        }
        throw new Xunit.Sdk.XunitException("no message holding " + marker + " in the mailbox");
    }

    /// <summary>
    /// Searches only the header block, which ends at the first empty line, and returns the text
    /// after "Name: ". If no header matches, First throws.
    /// </summary>
    static string Header(string text, string name) =>
        text.Split("\r\n").TakeWhile(l => l != "").First(l => l.StartsWith(name + ": ")).Substring(name.Length + 2);

    [Fact]
    public void TextMessageReachesEveryReceiverAndShowsAllButBcc()
    {
        string marker = Marker();
        ArpaTextMessage msg = Message(new ArpaTextMessage(), "text " + marker);
        // A second To, one Cc and one Bcc, so every kind of receiver is exercised.
        msg.To.Add(new ArpaMailAddress("Alice", "alice@x.test"));
        msg.Cc.Add(new ArpaMailAddress("Carol", "carol@x.test"));
        msg.Bcc.Add(new ArpaMailAddress("Dan", "dan@x.test"));
        msg.Message = "hello";
        msg.Date = new DateTime(2026, 12, 13, 10, 0, 0);

        // The Date header is RFC 822's English whatever the culture.
        CultureInfo culture = CultureInfo.CurrentCulture;
        // Under German culture, culture-dependent formatting would give German day and month
        // names. The finally restores the culture for the other tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { Smtp.Send(Servers.SmtpHost, msg); }
        finally { CultureInfo.CurrentCulture = culture; }

        // Line ends in the stored copy are normalized to CR LF, whatever they were, so Header can
        // split on CR LF.
        string stored = Servers.StoredMail(marker).Replace("\r\n", "\n").Replace("\n", "\r\n");
        System.Net.Mail.MailAddressCollection to = new System.Net.Mail.MailAddressCollection();
        // System.Net.Mail parses the To header, so the check does not depend on how the two
        // addresses are ordered or quoted.
        to.Add(Header(stored, "To"));
        Assert.Equal(new[] { "alice@x.test", "bob@x.test" }, to.Select(a => a.Address).OrderBy(a => a));
        Assert.Equal("\"Carol\" <carol@x.test>", Header(stored, "Cc"));
        Assert.Equal("text " + marker, Header(stored, "Subject"));
        Assert.StartsWith("Sun, 13 Dec 2026 10:00:00 ", Header(stored, "Date"));
        // Once the X-RcptTo line is removed, dan@ must not appear in any header. X-RcptTo must
        // still name him, so Bcc is delivered but not shown.
        Assert.DoesNotContain("dan@", stored.Substring(0, stored.IndexOf("\r\n\r\n")).Replace("X-RcptTo: " + Header(stored, "X-RcptTo"), ""));
        Assert.Contains("dan@x.test", Header(stored, "X-RcptTo"));
    }

    [Fact]
    public void SendWithAUserAuthenticatesAndAWrongPasswordIsRefused()
    {
        string marker = Marker();

        // Passing user and password makes the send authenticate. Finding the marker in the stored
        // mail shows it arrived.
        Smtp.Send(Servers.SmtpHost, Message(new ArpaTextMessage(), "auth " + marker), Servers.MailUser, Servers.MailPass);
        Assert.Contains("auth " + marker, Servers.StoredMail(marker));

        ApplicationException e = Assert.Throws<ApplicationException>(() => Smtp.Send(Servers.SmtpHost, Message(new ArpaTextMessage(), "refused"), Servers.MailUser, "wrong"));
        // The refusal's exception message names 235, the SMTP reply for a successful
        // authentication.
        Assert.Contains("235", e.Message);
    }

    [Fact]
    public void MimeMessageComesBackWithItsPartsAlternativeAndAttachment()
    {
        string marker = Marker();
        byte[] bytes = Servers.RandomBytes(5000);
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "data.bin");
        File.WriteAllBytes(file, bytes);
        MimeMessage msg = Message(new MimeMessage(), "mime " + marker);
        msg.Priority = MailPriority.High;
        msg.MimeParts.Add(new MimePartContent("text/plain", "", msg.Boundary, "plain text"));
        // The alternative part gets a new boundary of its own and sits under the message's
        // boundary.
        MultipartAlternative alternative = new MultipartAlternative(MimeMessage.GenerateBoundary(), msg.Boundary);
        alternative.AddContentType(MultipartAlternative.TextHtml, "<p>html</p>", null);
        alternative.AddContentType(MultipartAlternative.TextPlain, "alternative text", null);
        msg.MimeParts.Add(alternative);
        msg.MimeParts.Add(new FileAttachment(file, msg.Boundary));

        Smtp.Send(Servers.SmtpHost, msg);
        Pop3 pop3 = Mailbox();
        string text = Fetch(pop3, marker).text;
        pop3.Quit();

        Assert.Equal("2", Header(text, "X-Priority"));
        // The inner Parse reads the whole text as one part. The outer Parse splits it at its
        // boundary into the three parts that were added.
        MimePartContent[] parts = MimePartContent.Parse(MimePartContent.Parse(text));
        // Anything after ';' is dropped, so parameters such as a boundary do not affect the
        // comparison.
        Assert.Equal(new[] { "text/plain", "multipart/alternative", "application/octet-stream" }, parts.Select(p => p.ContentType.Split(';')[0]));
        Assert.StartsWith("plain text", parts[0].Content);
        MimePartContent[] inner = MimePartContent.Parse(parts[1]);
        // HTML was added first, but plain text is expected first, so the order written is not the
        // order added.
        Assert.Equal(new[] { "text/plain", "text/html" }, inner.Select(p => p.ContentType));
        Assert.Equal(new[] { "alternative text", "<p>html</p>" }, inner.Select(p => p.Content.Trim()));
        // The attachment's content is Base64 of the file's bytes.
        Assert.Equal(bytes, Convert.FromBase64String(parts[2].Content));
    }

    /// <summary>Runs a parse that must end, and fails if it has not within seconds.</summary>
    static T Ends<T>(Func<T> parse)
    {
        // Task.Run keeps a looping parse from hanging the test; after the timeout the task is left
        // running.
        Task<T> task = Task.Run(parse);
        Assert.True(task.Wait(5000), "the parse did not end");
        return task.Result;
    }

    [Fact]
    public void MimeParseTakesBareBoundariesHeadersWithoutASpaceAndTextThatEndsEarly()
    {
        // Covers a bare boundary value, a header with no space after its colon, a folded header,
        // and a last part with no closing boundary.
        MimePartContent whole = MimePartContent.Parse("Content-Type: multipart/mixed; boundary=b1\r\n\r\n--b1\r\nContent-Type:text/plain\r\n\r\none\r\n" +
            "--b1\r\nContent-Type: text/html\r\nX-Note: a\r\n folded\r\n\r\ntwo\r\nlast line");
        Assert.Equal("b1", whole.Boundary);
        MimePartContent[] parts = Ends(() => MimePartContent.Parse(whole));
        Assert.Equal(new[] { "text/plain", "text/html" }, parts.Select(p => p.ContentType));
        // The last part runs to the end of the text, and each of its lines comes back with a line
        // end.
        Assert.Equal("two\nlast line\n", parts[1].Content.Replace("\r\n", "\n"));

        // Parts that the text ends in, in the body or in the headers.
        Assert.Equal("body\n", Ends(() => MimePartContent.Parse(new MimePartContent("multipart/mixed", "b2", "", "--b2\r\nContent-Type: text/plain\r\n\r\nbody"))).Single().Content.Replace("\r\n", "\n"));
        // Text that stops right after a part's headers still yields that part, with its content
        // type.
        Assert.Equal("text/plain", Ends(() => MimePartContent.Parse(new MimePartContent("multipart/mixed", "b3", "", "--b3\r\nContent-Type: text/plain"))).Single().ContentType);
        // Empty text throws an exception instead of giving an empty part.
        Assert.Throws<ApplicationException>(() => MimePartContent.Parse(""));
    }

    [Fact]
    public void AddressesAreOneByAddressInHashSetsAndCopyOutAsAddresses()
    {
        // Equality and hashing ignore the display name and the case of the address, so the set
        // keeps only one.
        Assert.Single(new HashSet<ArpaMailAddress> { new ArpaMailAddress("A", "a@x.test"), new ArpaMailAddress("B", "A@X.test") });
        MailAddressCollection to = new MailAddressCollection();
        to.Add(new ArpaMailAddress("A", "a@x.test"));
        IMailAddress[] copy = new IMailAddress[1];
        to.CopyTo(copy, 0);
        Assert.Equal("a@x.test", copy[0].Address);
    }

    [Fact]
    public void LinesThatBeginWithADotComeBackAsSent()
    {
        string marker = Marker();
        ArpaTextMessage msg = Message(new ArpaTextMessage(), "dots " + marker);
        // A line starting with a dot must be dot-stuffed on the SMTP side and unstuffed on the
        // POP3 side to come back unchanged.
        msg.Message = "first\r\n.hidden\r\nlast";

        Smtp.Send(Servers.SmtpHost, msg);
        Pop3 pop3 = Mailbox();
        (string id, string text) = Fetch(pop3, marker);
        // Top with five body lines reads the dot line through a second POP3 command.
        string top = pop3.Top(id, 5);
        pop3.Quit();

        Assert.Contains("\r\n\r\nfirst\r\n.hidden\r\nlast\r\n", text);
        Assert.Contains("\r\n.hidden\r\n", top);
    }

    [Fact]
    public void ListGivesTheSizesAndDeleteThenQuitRemovesAMessage()
    {
        string marker = Marker();
        Smtp.Send(Servers.SmtpHost, Message(new ArpaTextMessage(), "list " + marker));
        Pop3 pop3 = Mailbox();
        string id = Fetch(pop3, marker).id;

        Message[] all = pop3.List("");
        Message[] one = pop3.List(id);
        // LIST with an id returns a single entry whose size matches that message's entry in the
        // full list.
        Assert.Equal(all.Single(m => m.Id == id).Length, Assert.Single(one).Length);
        Assert.True(one[0].Length > 0);
        // Delete only marks the message; Quit commits the deletion, which the second session
        // checks.
        pop3.Delete(id);
        pop3.Quit();

        pop3 = Mailbox();
        Assert.DoesNotContain(pop3.List(""), m => pop3.Retrieve(m.Id).Contains(marker));
        pop3.Quit();
    }

    [Fact]
    public void WrongPop3PasswordRaisesAnError()
    {
        Assert.Throws<ApplicationException>(() => Pop3.Connect(Servers.Pop3Host, Servers.Pop3Port, Servers.MailUser, "wrong"));
    }

    [Fact]
    public void QuotedPrintableRoundTripsATabAnEqualsSignAndANonAsciiCharacter()
    {
        // Long enough for two soft breaks, each of which would cut an escape.
        string line = "a\tb=c \u00e9" + string.Concat(Enumerable.Repeat("\u00e9t\u00e9 \u00e0 ", 9));

        string encoded = FileAttachment.ToQuotedPrintable(line);

        // Tab, '=' and a space followed by more text are escaped, and é becomes the single byte
        // =E9.
        Assert.StartsWith("a=09b=3Dc=20=E9=E9t=E9=20=E0=20", encoded);
        // The final CR LF is cut off before splitting, so only the encoded lines remain.
        string[] lines = encoded.Substring(0, encoded.Length - 2).Split("\r\n");
        // Three lines means two soft breaks, and no line may exceed 76 characters.
        Assert.Equal(3, lines.Length);
        Assert.All(lines, l => Assert.True(l.Length <= 76 && !l.Contains('\n'), l));
        Assert.EndsWith("\r\n", encoded);
        // Decoding returns the original text with a CR LF added at the end.
        Assert.Equal(line + "\r\n", FileAttachment.FromQuotedPrintable(encoded));
    }
}
