using PELRILOR.Web.Mail;
using PELRILOR.Web.Mail.Mime;
using Xunit;

namespace PELRILOR.Tests;

/// <summary>
/// The mail tests share one mailbox, so they run one after another.
/// </summary>
[Collection("mailbox")]
public class MailTests
{
    static string Marker() => Guid.NewGuid().ToString("N");

    [Fact]
    public void SentTextMessageArrivesWithItsToAndSubject()
    {
        string marker = Marker();
        ArpaTextMessage msg = new ArpaTextMessage();
        msg.From = new ArpaMailAddress("Me", "me@x.test");
        msg.To.Add(new ArpaMailAddress("Bob", "bob@x.test"));
        msg.Subject = "text " + marker;
        msg.Message = "hello";

        Smtp.Send(Servers.SmtpHost, msg);

        string stored = Servers.StoredMail(marker);
        Assert.Contains("To: \"Bob\" <bob@x.test>", stored);
        Assert.Contains("Subject: text " + marker, stored);
    }

    [Fact]
    public void MimeMessageWithHighPriorityCarriesXPriority2()
    {
        string marker = Marker();
        MimeMessage msg = new MimeMessage();
        msg.From = new ArpaMailAddress("Me", "me@x.test");
        msg.To.Add(new ArpaMailAddress("bob@x.test"));
        msg.Subject = "mime " + marker;
        msg.Priority = MailPriority.High;
        msg.MimeParts.Add(new MimePartContent("text/plain", "", msg.Boundary, "body"));

        Smtp.Send(Servers.SmtpHost, msg);

        Assert.Contains("X-Priority: 2", Servers.StoredMail(marker));
    }
}
