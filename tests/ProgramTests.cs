/*
 * Starts the program through ServiceTest and checks two things. First, the recent hardware manager
 * registers as the activity manager's only client, and stopping the program logs its
 * unregistration. Second, every log line has fixed columns, and the console gets the same text.
 */
using System;
using System.IO;
using System.ServiceModel;
using torneTec.PlatformManagement.Service.Access;
using torneTec.PlatformManagement.Service.Contracts;
using Xunit;

namespace torneTec.PlatformManagement.Service.Tests
{
    public class ProgramTests : ServiceTest
    {
        [RetryFact]
        public void TheStartHostsBothServicesAndTheStopUnsubscribes()
        {
            // A fresh program has exactly one client, the recent hardware manager, and an empty
            // list, because the test base deletes the list file before the program starts.
            Assert.Equal("RecentHardwareManager", Assert.Single(Channel<IActivityManager>(AddressHelper.ActivityManagerAddress).GetClients()).Name);
            Assert.Empty(Channel<IRecentHardwareManager>(AddressHelper.RecentHardwareManagerAddress).GetItems(null, true));

            // Stop disposes the program, so the unsubscription must already be in the log when the
            // file is read next.
            Stop();
            string[] lines = File.ReadAllLines(LogFile);
            // The log opens with a date-and-time header and a separator line.
            Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d$", lines[0]);
            Assert.Equal("===================", lines[1]);
            // Two more lines follow the unregistration line, and they are not checked.
            Assert.EndsWith("The client RecentHardwareManager has been unregistered from service subscription.", lines[lines.Length - 3]);
        }

        [RetryFact]
        public void LogLinesStandInColumnsOnTheConsoleAndInTheLog()
        {
            // The console is captured so its text can be compared with the log, and the finally
            // block restores it even when an assertion fails.
            StringWriter console = new StringWriter();
            TextWriter standardOutput = Console.Out;
            Console.SetOut(console);
            try
            {
                ClientInfo info = new ClientInfo { Name = "X" };
                // A ClientInfo with only a Name has no BaseAddress, so the subscription is refused
                // with a SubscriptionFault.
                Assert.Throws<FaultException<SubscriptionFault>>(() => Channel<IPmServiceSubscription>(AddressHelper.ActivityManagerSubscriptionAddress).Subscribe(info));
                Stop();
            }
            finally
            {
                Console.SetOut(standardOutput);
            }

            string[] lines = File.ReadAllLines(LogFile);
            int first = Array.FindIndex(lines, line => line.EndsWith("The client X has not been registered properly as service:"));
            // The source name is padded to 30 columns ("ActivityManager" has 15 characters plus 15
            // spaces) and the level to 8 ("Error" plus 3 spaces). The time "hh:mm:ss " follows, so
            // message text starts at column 30 + 8 + 9 = 47.
            Assert.Matches(@"^ActivityManager {15}Error {3}\d\d:\d\d:\d\d The client X", lines[first]);
            // A message continued on a second line is indented to column 47, so it lines up under
            // the first line's text.
            Assert.Equal(new string(' ', 47) + "The ClientInfo contains an invalid BaseAddress.", lines[first + 1]);
            Assert.Contains(lines[first] + Environment.NewLine + lines[first + 1] + Environment.NewLine, console.ToString());
        }
    }
}
