/*
 * Exercises the Office 365 backup through three requests against tenant t1, whose token endpoint
 * is a local TokenServer that BRIMEREL_HOSTS pairs with the login host. Each run writes a request
 * and dispatches it through one shared monitor. The assertions then read the status, the files
 * under dest, the progress file and the header-tagged logs in env.Common. All runs share dest, the
 * term file and the log folder, so later checks also see what earlier runs left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Stubs.Office365;
using Xunit;

namespace BrimeRel.Tests
{
    public class Office365Tests
    {
        [Fact]
        public void MailboxesBackedUpStoppedAndLoginChecked()
        {
            using (TestEnv env = new TestEnv())
            {
                string tenants = env.Data + "tenants/", dest = env.Data + "dest";
                foreach (string box in new[] { "alice@contoso.com", "bob@contoso.com" })
                {
                    // Each mailbox is a folder under the tenant's folder, holding one .eml whose
                    // subject names the mailbox.
                    Directory.CreateDirectory(tenants + "t1/" + box);
                    File.WriteAllText(tenants + "t1/" + box + "/1.eml", "Subject: hi " + box);
                }
                using (TokenServer server = new TokenServer(tenants))
                {
                    // The value pairs the login host name with the local server's port.
                    Environment.SetEnvironmentVariable("BRIMEREL_HOSTS", "login.microsoftonline.com=127.0.0.1:" + server.Port);
                    Environment.SetEnvironmentVariable("STUB_O365_TENANTS", tenants);
                    Environment.SetEnvironmentVariable("STUB_O365_PROGRESS_DIR", env.Common);
                    AdvMonitor monitor = env.Monitor();
                    // Each call re-reads every file in env.Common and keeps only those starting
                    // with "[HEADER:]", so the result covers the logs of all earlier runs too.
                    Func<string> log = () => string.Concat(Directory.GetFiles(env.Common).Select(File.ReadAllText).Where(t => t.StartsWith("[HEADER:]")));
                    Action<string, string, string> run = (tenant, selectAll, mailboxes) => {
                        // Fields are joined by '\b'. dest appears twice, the second time before
                        // "||" and the mailbox list, whose entries are also '\b'-separated.
                        env.Request("u", "1\badmin@contoso.com\b" + tenant + "\b" + dest + "\b" + selectAll + "\bO365 [Local]\b" + dest + "||" + mailboxes, "term.txt", "Office 365");
                        env.Dispatch(monitor);
                    };

                    // select-all: the tenant's list (through the token endpoint) replaces the named one
                    run("tenant=t1", "TRUE", "nobody@contoso.com");
                    Assert.Equal("1", env.Status);
                    Assert.Equal("alice@contoso.com\nbob@contoso.com\n", env.Read(IDComponent.Constants.ALLMAILBOXFILE).Replace("\r", ""));
                    foreach (string box in new[] { "alice", "bob" })
                    {
                        Assert.StartsWith("X-Ofl-Item: 1.eml", File.ReadAllText(dest + "/contoso.com/" + box + "/" + box + ".ofl"));
                        Assert.Contains("Success=true", File.ReadAllText(dest + "/contoso.com/" + box + "/backup.ini"));
                    }
                    // LoadXml throws on malformed text, so this line checks that the progress file
                    // is well-formed XML.
                    new XmlDocument().LoadXml(env.Read("Office365Progress_ui.txt"));
                    Assert.Contains("completedfiles=", env.Tcp);

                    // an unknown mailbox fails with its reason; "3" in the term file stops before the next one
                    File.WriteAllText(env.Data + "term.txt", "3");
                    run("tenant=t1", "false", "ghost@contoso.com\bcarol@contoso.com");
                    Assert.Equal("3", env.Status);
                    Assert.Contains("ghost@contoso.com failed: " + dest + " \nReason: The remote server returned an error: (404) Not Found.", log());
                    // Because log() spans every run so far, this shows carol never reached any
                    // log.
                    Assert.DoesNotContain("carol", log());

                    // The tenant field lacks the "tenant=" prefix. The term file still holds "3",
                    // yet the expected status is "1".
                    run("t1", "false", "alice@contoso.com");
                    Assert.Contains("unable to log in to the tenant", log());
                    Assert.Equal("1", env.Status);
                }
            }
        }
    }
}
