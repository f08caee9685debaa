/*
 * Runs the monitor with one setting changed and checks whether it stops at startup or goes on to
 * the event checks, with the clock starting at 10:00 tomorrow.
 */
using Xunit;

namespace VellaNo.Tests
{
    public class StartupTests
    {
        [Theory]
        [InlineData("runEveryMinutes", "4", "Invalid or missing runEveryMinutes value.")]
        [InlineData("runEveryMinutes", "x", "Invalid or missing runEveryMinutes value.")]
        [InlineData("notifyList", null, "notifyList is empty or missing in App.config.")]
        [InlineData("checkLastDays", "0", "Invalid or missing checkLastDays value.")]
        [InlineData("checkLastDays", "366", "Invalid or missing checkLastDays value.")]
        public void InvalidSettingEndsTheProgramBeforeAnyCheck(string key, string value, string message)
        {
            var settings = Monitor.Settings("startup@localhost");
            // A null value leaves the key out of the config file.
            settings[key] = value;

            var run = Monitor.Run(settings, Monitor.At(1));

            Assert.True(run.Ended);
            Assert.Contains(message, run.Output);
            Assert.DoesNotContain("Checkig", run.Output);
        }

        [Theory]
        [InlineData("5", true)]
        [InlineData("7", false)]
        public void ChecksRunWhenMinutesSinceMidnightDivideByRunEveryMinutes(string runEveryMinutes, bool runs)
        {
            var settings = Monitor.Settings("startup@localhost");
            settings["runEveryMinutes"] = runEveryMinutes;

            // At(1) is 10:00, 600 minutes after midnight: 600 divides by 5 but leaves 5 over with
            // 7, so only the first case checks events.
            var run = Monitor.Run(settings, Monitor.At(1));

            // In both cases the monitor keeps waiting for its next turn, so the ten-second limit
            // ends it.
            Assert.False(run.Ended);
            Assert.Contains($"Valid runEveryMinutes value: {runEveryMinutes}\nValid checkLastDays value: 2\n", run.Output);
            Assert.Equal(runs, run.Output.Contains("Checkig for events in LogName: ADAM (GalteMex), EventId: 7"));
        }
    }
}
