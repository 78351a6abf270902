using System.Collections.Generic;
using System.Net;
using DALRITRO.Server.WindowsService;
using SC.Common;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    public class ComputerActionTests
    {
        [Fact]
        public void DirectTest_StopsAtTheCancelSignalAndFinishesCancelled()
        {
            var range = new IPAddressRangeEx { IPCount = 1, IPAddressList = new List<string> { "10.0.0.1" } };
            var action = new ComputerDirectTest("127.0.0.1", "Admin", range, "admin", "pwd", null, null, false);
            var started = new List<string>();
            ComputerActionFinishedEventArgs finished = null;
            action.ComputerActionStartEvent += (s, e) => started.Add(e.IP);
            action.ComputerActionFinishedEvent += (s, e) => finished = e;

            // CancelScanEvent is static and shared by every action in the process. It is set
            // before Execute so the first cancel check sees it, and reset in finally so later
            // tests are not cancelled.
            ComputerAction.CancelScanEvent.Set();
            try
            {
                action.Execute();
            }
            finally
            {
                ComputerAction.CancelScanEvent.Reset();
            }

            // No start event is raised: the cancel check comes before the range's only address is
            // reached.
            Assert.Empty(started);
            // Even a cancelled run raises the finished event, and it carries the console user
            // given to the constructor.
            Assert.True(finished.IsCancelled);
            Assert.Equal("Admin", finished.ConsoleUserName);
        }

        [Fact]
        public void ConvertNameToIP_KeepsAnAddressAndGivesEmptyForAnUnknownName()
        {
            Assert.Equal("10.0.0.5", ComputerAction.ConvertNameToIP("10.0.0.5"));
            // The reserved .invalid suffix never resolves, so this covers the failed lookup, which
            // gives an empty string rather than an exception.
            Assert.Equal(string.Empty, ComputerAction.ConvertNameToIP("no-such-host.invalid"));
        }

        [Fact]
        public void IsThisServerAddress_KnowsThisMachineButNotAnotherAddress()
        {
            Assert.True(ComputerAction.IsThisServerAddress(Dns.GetHostName()));
            Assert.False(ComputerAction.IsThisServerAddress("203.0.113.7"));
        }

        [Fact]
        public void IsDomainUser_SplitsDomainAccountsAndGivesBareNamesTheLocalComputer()
        {
            ComputerAction.DomainUser user;
            Assert.True(ComputerAction.IsDomainUser(@"CORP\admin", out user));
            Assert.Equal("CORP", user.DomainName);
            Assert.Equal("admin", user.UserName);

            // A name without a backslash is not a domain account, and its domain becomes "." for
            // the local computer.
            Assert.False(ComputerAction.IsDomainUser("admin", out user));
            Assert.Equal(".", user.DomainName);
        }

        [Fact]
        public void GetProperErrorMessage_SaysWhenTheClientBelongsToAnotherServer()
        {
            // With the last flag true, the other-server sentence and the registration error are
            // added after the message, and each part ends with a period.
            string text = ComputerAction.GetProperErrorMessage("Access is denied", false, null, "Not registered", true);

            Assert.Equal("Access is denied. The client software on the remote computer is registered to another Management Server. Registration error: Not registered.", text);
        }

        [Fact]
        public void GetDomainNameFormOUPath_JoinsTheDomainParts()
        {
            // Only the DC parts are kept, joined with dots; the OU parts are dropped.
            Assert.Equal("corp.example.com", ADHelper.GetDomainNameFormOUPath("OU=Sales,OU=HQ,DC=corp,DC=example,DC=com"));
        }
    }
}
