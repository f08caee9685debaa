using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace VellaNo.Tests
{
    public class ServiceTests
    {
        static string Services(string service, string status)
        {
            string folder = Monitor.TempFolder();
            File.WriteAllText(Path.Combine(folder, service), status);
            return folder;
        }

        [Fact]
        public void StoppedServiceMailsEachRecipientOfAListEndingInASeparatorAndRunningServiceSendsNothing()
        {
            // The list ends in a separator, and both addresses must still get exactly one mail
            // each.
            var settings = Monitor.Settings("stopped1@localhost;stopped2@localhost;");
            settings["monitorAPI"] = settings["monitorADLDS"] = "true";
            string services = Services("ADAM_GalteMex", "Stopped");
            File.WriteAllText(Path.Combine(services, "GalteMexAuthenticationService"), "Running");

            var run = Monitor.Run(settings, Monitor.At(1), serviceStatusDir: services);

            Assert.Contains("GalteMex API Service(GalteMexAuthenticationService) is running", run.Output);
            Assert.Contains("GalteMex AD LDS(ADAM_GalteMex) is not running", run.Output);
            // The monitor runs on this machine, so its host name in the subject and body matches
            // this one.
            string host = Dns.GetHostName();
            foreach (string recipient in new[] { "stopped1@localhost", "stopped2@localhost" })
            {
                string mail = Assert.Single(Monitor.MailTo(recipient));
                Assert.Contains($"From: {Monitor.Username}\nTo: {recipient}\nSubject: GalteMex monitor alert in server {host} for service: GalteMex AD LDS\n", mail);
                Assert.Contains($"The service GalteMex AD LDS is not running. Log into the server {host},", mail);
            }
            Assert.Contains("Checkig for events", run.Output);
        }

        [Theory]
        [InlineData("monitorAPI", "GalteMexAuthenticationService", "ADAM_GalteMex")]
        [InlineData("monitorADLDS", "ADAM_GalteMex", "GalteMexAuthenticationService")]
        public void OnlyFlaggedServicesAreCheckedAndAnUnknownOneDoesNotStopTheRun(string flag, string unknown, string unflagged)
        {
            var settings = Monitor.Settings("unknown@localhost");
            settings[flag] = "true";

            var run = Monitor.Run(settings, Monitor.At(1), serviceStatusDir: Services(unflagged, "Stopped"));

            Assert.Contains($"Error: Service {unknown} was not found on computer '.'.\nCheckig for events", run.Output);
            // Output names services as Name(service), so the missing text shows that the unflagged
            // service was never read.
            Assert.DoesNotContain(unflagged + ")", run.Output);
            Assert.Empty(Monitor.MailTo("unknown@localhost"));
        }

        [Fact]
        public void RefusedLoginIsReportedForEachRecipientAndTheRunGoesOn()
        {
            var settings = Monitor.Settings("refused1@localhost;refused2@localhost");
            // The stub mail server was started with the real password, so this login is refused.
            settings["SmtpPassword"] = "wrong";
            settings["monitorADLDS"] = "true";

            var run = Monitor.Run(settings, Monitor.At(1), serviceStatusDir: Services("ADAM_GalteMex", "Stopped"));

            Assert.Equal(2, Regex.Matches(run.Output, "Failed to send email notification: ").Count);
            Assert.Contains("Checkig for events", run.Output);
            Assert.Empty(Monitor.MailTo("refused1@localhost"));
        }
    }
}
