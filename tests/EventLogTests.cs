/*
 * Writes error entries into a fresh local Mono event log in a temporary folder, points the monitor
 * at that folder and checks what it mails for the eventsList entry under test. The clock starts
 * one or three days after the entries were written, and results are read from the run's output and
 * from the mails sent to each test's own recipient.
 */
using System;
using Xunit;
using Log = System.Diagnostics.EventLog;

namespace VellaNo.Tests
{
    public class EventLogTests
    {
        const string LogName = "ADAM (GalteMex)", Source = "ADAM [GalteMex]";
        /// <summary>
        /// Matches entries by id only; the log name must equal the one the sources are registered
        /// to in EventLog.
        /// </summary>
        const string ById = "{\"LogName\":\"" + LogName + "\",\"EventId\":1988}";

        // A new local event log holding these entries, written now.
        static string EventLog(params (string Source, string Message, int Id)[] entries)
        {
            string folder = Monitor.TempFolder();
            // Set in this process so that the EventLog calls below write into the new folder; the
            // monitor gets the same folder through the eventLogDir argument of Run.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            foreach (var entry in entries)
            {
                // Each source is registered once, and later entries from the same source reuse
                // that registration.
                if (!Log.SourceExists(entry.Source)) Log.CreateEventSource(entry.Source, LogName);
                Log.WriteEntry(entry.Source, entry.Message, System.Diagnostics.EventLogEntryType.Error, entry.Id);
            }
            return folder;
        }

        [Fact]
        public void EachEntryWithTheIdInsideTheWindowIsMailedWithItsDetails()
        {
            string log = EventLog((Source, "first failure", 1988), (Source, "other id", 1989), (Source, "second failure", 1988));
            Monitor.Run(Monitor.Settings("id@localhost", ById), Monitor.At(1), eventLogDir: log);

            string[] mails = Monitor.MailTo("id@localhost");
            Assert.Equal(2, mails.Length);
            Assert.All(mails, mail => Assert.Contains($" for log: {LogName}\n", mail));
            Assert.All(mails, mail => Assert.Contains($"\nEvent ID: 1988\nSource: {Source}\nTime Generated: ", mail));
            Assert.Contains(mails, mail => mail.Contains("\nMessage: first failure"));
            Assert.Contains(mails, mail => mail.Contains("\nMessage: second failure"));
        }

        [Fact]
        public void AnEntryOlderThanTheWindowIsNotMailed()
        {
            string log = EventLog((Source, "old failure", 1988));

            // At(3) is 10:00 three days from today, so the two-day window starts at 10:00
            // tomorrow, after any time today when the entry was written.
            Monitor.Run(Monitor.Settings("old@localhost", ById), Monitor.At(3), eventLogDir: log);

            Assert.Empty(Monitor.MailTo("old@localhost"));
        }

        [Fact]
        public void OnlyTheFirstEntryFromTheSourceWithThePatternAsWrittenIsMailed()
        {
            string log = EventLog(("ADAM [Other]", "replication failed", 1), (Source, "Replication failed", 2),
                (Source, "replication failed once", 3), (Source, "replication failed twice", 4));
            // Only entries from Source whose message contains the lowercase pattern qualify; the
            // entry from the other source and the capitalised message are there to be left out.
            string entry = $"{{\"LogName\":\"{LogName}\",\"sourceName\":\"{Source}\",\"dataPattern\":\"replication\"}}";
            Monitor.Run(Monitor.Settings("pattern@localhost", entry), Monitor.At(1), eventLogDir: log);

            Assert.Contains("\nMessage: replication failed once", Assert.Single(Monitor.MailTo("pattern@localhost")));
        }

        [Fact]
        public void NoLogIsReadWithMonitorReplicationFalse()
        {
            var settings = Monitor.Settings("off@localhost", ById);
            settings["monitorReplication"] = "false";

            var run = Monitor.Run(settings, Monitor.At(1), eventLogDir: EventLog((Source, "failure", 1988)));

            Assert.False(run.Ended);
            Assert.DoesNotContain("Checkig", run.Output);
            Assert.Empty(Monitor.MailTo("off@localhost"));
        }
    }
}
