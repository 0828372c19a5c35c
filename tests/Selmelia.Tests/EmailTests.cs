using Selmelia.Stubs.Servers;
using Selmelia.Utilities;
using Xunit;

namespace Selmelia.Tests;

// The support form's message (SupportPopup.SendEmail_Click → EmailSender.SendEmailAsync) through the SMTP server
// named by SMTP_HOST/SMTP_PORT/SMTP_SSL, here a stand-in on 127.0.0.1. EmailSender reads them once, at first use.
public class EmailTests
{
    private static readonly SmtpServer Smtp = new SmtpServer();

    public EmailTests()
    {
        Environment.SetEnvironmentVariable("SMTP_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("SMTP_PORT", Smtp.Port.ToString());
        Environment.SetEnvironmentVariable("SMTP_SSL", "false");
    }

    [Fact]
    public async Task SupportMessage_ArrivesWithItsBugReport()
    {
        string report = Path.Combine(Path.GetTempPath(), $"bug_report_{Guid.NewGuid():N}.txt");
        File.WriteAllText(report, "Bug Report\n---Message---\nThe preview stays blank.");
        try
        {
            var result = await EmailSender.SendEmailAsync("user@example.com", "Preview stays blank", "See attached bug report file.", new List<string> { report });

            Assert.True(result.Success, result.Message);
            // The server's connection handler adds the message on another thread, so the test
            // waits up to 10 seconds for it.
            Assert.True(Smtp.Messages.TryTake(out var message, TimeSpan.FromSeconds(10)));
            Assert.Contains("Preview stays blank", message);
            // The raw message must name the support recipient, carry the sender's address as
            // Reply-To and mention the attachment's file name.
            Assert.Contains("To: support@feedback-relay.example", message);
            Assert.Contains("Reply-To: user@example.com", message);
            Assert.Contains(Path.GetFileName(report), message);
        }
        finally
        {
            File.Delete(report);
        }
    }

    [Fact]
    public async Task BadAddress_IsRefused()
    {
        // An address without an @ form is refused with the fixed message, and the test does not
        // look for anything at the server.
        var result = await EmailSender.SendEmailAsync("not-an-address", "Preview stays blank", "The preview stays blank after removal.");

        Assert.False(result.Success);
        Assert.Equal("Please enter a valid email address.", result.Message);
    }
}
