/*
 * Reads SMTP, recipient, interval and check settings from App.config and validates some of them,
 * then loops forever, waking at each minute boundary. On minutes where the interval divides the
 * time of day, it checks two local Windows services and scans the configured event logs. The check
 * methods raise alerts through SendEmail, which mails every address in notifyList. The static
 * fields hold the SMTP settings, recipients and host name; Main fills them once before the loop,
 * so every method that sends mail relies on Main having run first.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.ServiceProcess;
using Newtonsoft.Json;

namespace VellaNo
{
    class Program
    {
        /// <summary>
        /// Set once in Main and read by SendEmail and the alert subjects; nothing changes them
        /// afterwards.
        /// </summary>
        private static string smtpServer;
        private static int smtpPort;
        private static string smtpUsername;
        private static string smtpPassword;
        private static List<string> notifyList;
        private static string monitoredHostname;

        private static void Main(string[] args)
        {
            monitoredHostname = Dns.GetHostName();

            // Read email configuration from App.config
            smtpServer = ConfigurationManager.AppSettings["SmtpServer"];
            // int.Parse throws on a missing or non-numeric value, and since Main does not catch it
            // the process ends.
            smtpPort = int.Parse(ConfigurationManager.AppSettings["SmtpPort"]);
            smtpUsername = ConfigurationManager.AppSettings["SmtpUsername"];
            smtpPassword = ConfigurationManager.AppSettings["SmtpPassword"];

            // Read update frequency from App.config
            int runEveryMinutes;
            // Values below 5 are rejected and Main returns, so the monitor loop never starts.
            if (int.TryParse(ConfigurationManager.AppSettings["runEveryMinutes"], out runEveryMinutes) && runEveryMinutes >= 5)
            {
                Console.WriteLine($"Valid runEveryMinutes value: {runEveryMinutes}");
            }
            else
            {
                Console.WriteLine("Invalid or missing runEveryMinutes value. It should be an integer equal to or greater than 10.");
                return;
            }

            // Read email addresses from App.config
            string emailAddresses = ConfigurationManager.AppSettings["notifyList"];
            if (!string.IsNullOrEmpty(emailAddresses))
            {
                // Entries are split on ';'; empty entries, as from a trailing separator, are dropped.
                notifyList = new List<string>(emailAddresses.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            else
            {
                Console.WriteLine("notifyList is empty or missing in App.config.");
                return;
            }

            // Services to monitor
            bool monitorADLDS = bool.Parse(ConfigurationManager.AppSettings["monitorADLDS"]);
            bool monitorAPI = bool.Parse(ConfigurationManager.AppSettings["monitorAPI"]);
            bool monitorReplication = bool.Parse(ConfigurationManager.AppSettings["monitorReplication"]);

            int daysBack;
            // The day count bounds how far back CheckEventLogAndSendEmail looks, for example 3
            // means entries generated in the last 72 hours.
            if (int.TryParse(ConfigurationManager.AppSettings["checkLastDays"], out daysBack) && daysBack >= 1 && daysBack <= 365)
            {
                Console.WriteLine($"Valid checkLastDays value: {daysBack}");
            }
            else
            {
                Console.WriteLine("Invalid or missing checkLastDays value. It should be an integer between 1 and 365.");
                return;
            }


            // Read the eventsList from App.config
            string eventsListJson = ConfigurationManager.AppSettings["eventsList"];
            // Expects a JSON array of objects whose keys match EventEntry's properties; Json.NET
            // matches names case-insensitively, and an entry without EventId keeps 0, which
            // selects source-and-pattern matching.
            List<EventEntry> eventsList = JsonConvert.DeserializeObject<List<EventEntry>>(eventsListJson);
          


            // Loops for the life of the process, waking at the start of each minute.
            while (true)
            {
                DateTime now = DateTime.Now;
                // Minutes since local midnight, 0 to 1439, for example 10:30 gives 630. With
                // runEveryMinutes 15 that divides evenly and the checks run, while 10:37 (637)
                // does not. Midnight always qualifies, so an interval of 7 runs at 23:55 (1435)
                // and again only five minutes later at 00:00.
                int currentTimeInMinutes = now.Hour * 60 + now.Minute;

                if (currentTimeInMinutes % runEveryMinutes == 0)
                {
                    if (monitorAPI)
                    {
                        CheckServiceAndSendEmail("GalteMexAuthenticationService", "GalteMex API Service");
                    }

                    if (monitorADLDS)
                    {
                        CheckServiceAndSendEmail("ADAM_GalteMex", "GalteMex AD LDS");
                    }



                    if(monitorReplication)
                    {
                        // Each configured entry is scanned separately and may send its own alerts.
                        foreach (var logEvent in eventsList)
                        {
                            Console.WriteLine($"Checkig for events in LogName: {logEvent.LogName}, EventId: {logEvent.EventId}");
                            CheckEventLogAndSendEmail( logEvent, daysBack);
                        }
                    }

                    
                }

                // Sleep until the next minute starts, so that the time the checks take does not add up
                System.Threading.Thread.Sleep(60000 - (int)(DateTime.Now.TimeOfDay.TotalMilliseconds % 60000));
            }
        }

        private static void CheckServiceAndSendEmail(string serviceName, string friendlyName)
        {
            // Refers to a service on the local machine by its service name; reading Status for a
            // name that does not exist throws InvalidOperationException.
            ServiceController sc = new ServiceController(serviceName);

            try
            {
                // Any state other than Running, such as Stopped, Paused or StartPending, raises an
                // alert.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    // Service is running
                    Console.WriteLine($"{friendlyName}({serviceName}) is running");
                }
                else
                {
                    // Service is not running
                    Console.WriteLine($"{friendlyName}({serviceName}) is not running");

                    string subject = $"GalteMex monitor alert in server {monitoredHostname} for service: {friendlyName}";
                    string body = $"The service {friendlyName} is not running. Log into the server {monitoredHostname}, open the services window, look for GalteMex API and start it.";

                    SendEmail(subject, body, null);
                }
            }
            catch (InvalidOperationException e)
            {
                // A failed status query is only logged, so no email is sent for it.
                Console.WriteLine("Error: " + e.Message);
            }
            finally
            {
                sc.Dispose();
            }
        }

     

        /// <summary>
        /// Every entry within the window matches again on each run, so the same event is reported
        /// on every scheduled run until it is older than daysBack days.
        /// </summary>
        private static void CheckEventLogAndSendEmail(EventEntry logEvent, int daysBack)
        {
            // The window start uses local time, the same clock as TimeGenerated.
            DateTime startTime = DateTime.Now.AddDays(-daysBack);

            using (EventLog eventLog = new EventLog(logEvent.LogName))
            {
                // Reads every entry in the log on each run, whatever its age, and applies the time
                // filter per entry.
                foreach (EventLogEntry entry in eventLog.Entries)
                {
                    // A non-zero EventId selects ID matching; otherwise the source name and
                    // message pattern are used.
                    if (logEvent.EventId != 0)
                    {
                        // There is no break here, so three matching entries produce three alerts,
                        // each sent to every recipient.
                        if (entry.EventID == logEvent.EventId && entry.TimeGenerated >= startTime)
                        {
                            string subject = $"GalteMex monitor alert in server {monitoredHostname} for log: {logEvent}";
                            string body = $"The GalteMex monitor has found the following alert in the server's Event Viewer. If you already have taken a corrective action, please ignore this message";
                            SendEmail(subject, body, entry);
                        }


                    }
                    else
                    {

                        // Display the search pattern for better visibility
                        Console.WriteLine($"Checking {logEvent.LogName} log for events with source '{logEvent.sourceName}' and EventData containing '{logEvent.dataPattern}'");

                        // Both the source comparison and the Contains check below are
                        // case-sensitive ordinal comparisons.
                        if (entry.Source == logEvent.sourceName && entry.TimeGenerated >= startTime)
                        {
                            // Only the rendered message text is searched for the pattern.
                            if (entry.Message.Contains(logEvent.dataPattern))
                            {
                                string subject = $"GalteMex monitor alert in server {monitoredHostname} for log: {logEvent}";
                                string body = $"The GalteMex monitor has found the following alert in the server's Event Viewer. If you already have taken a corrective action, please ignore this message";
                                SendEmail(subject, body, entry);
                                // Found a matching event, send email and exit the loop.
                                break;
                            }
                        }


                    }




                }
            }
        }



        /// <summary>
        /// entry is null for service alerts, giving just the subject and body; a log entry adds its
        /// details to the body.
        /// </summary>
        private static void SendEmail(string subject, string body, EventLogEntry entry)
        {
            using (SmtpClient smtpClient = new SmtpClient(smtpServer))
            {
                smtpClient.Port = smtpPort;
                smtpClient.Credentials = new NetworkCredential(smtpUsername, smtpPassword);
                // SSL is always on, so the server at smtpPort must accept encrypted connections.
                smtpClient.EnableSsl = true;


                // Append the event information to the body
                if (entry != null)
                {

                    string eventDetails = "The following replication error event was detected in the ADAM log:" + Environment.NewLine + Environment.NewLine;
                    eventDetails += $"Event ID: {entry.EventID}{Environment.NewLine}";
                    eventDetails += $"Source: {entry.Source}{Environment.NewLine}";
                    eventDetails += $"Time Generated: {entry.TimeGenerated}{Environment.NewLine}";
                    eventDetails += $"Message: {entry.Message}{Environment.NewLine}";
                    // The separator uses "\n" while the detail lines use Environment.NewLine.
                    body = body + "\n\n" + eventDetails;
                }


                // One message per recipient, so a send failure for one address does not stop the
                // others.
                foreach (string recipient in notifyList)
                {
                    // The sender is smtpUsername, so it must parse as an email address; a
                    // FormatException from this constructor is outside the try below.
                    using (MailMessage mailMessage = new MailMessage(smtpUsername, recipient))
                    {
                        mailMessage.Subject = subject;
                        mailMessage.Body = body;

                        try
                        {
                            smtpClient.Send(mailMessage);
                            Console.WriteLine($"Email notification sent successfully to {recipient}");
                        }
                        catch (Exception ex)
                        {
                            // Failures are logged and not retried; the alert is repeated only if
                            // the next scheduled check matches again.
                            Console.WriteLine($"Failed to send email notification: {ex.Message}");
                        }
                    }
                }
            }
        }
    }
}
