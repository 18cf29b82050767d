using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

namespace Obrotro.VirtApp.Tests
{
    public class AppVServiceTests
    {
        /// <summary>
        /// These names must match the pipe names in the replies character for character.
        /// </summary>
        private const string BrokerAgentPipe = "galretiaAppVSeviceBrokerAgentPipe";
        private const string UserPipe = "galretiaAppVSeviceUserPipe";

        [Fact]
        public async Task Requests_ReachTheServiceOnTheirPipes()
        {
            using (var machine = new StubMachine())
            using (var service = StubMachine.StartStandIn("AppVService"))
            {
                try
                {
                    // Isolation-group updates and cache cleanup go over the broker-agent pipe with
                    // an empty payload; package adds and MSIX registration go over the user pipe.
                    Assert.Equal(BrokerAgentPipe + " UpdateIsolationGroups: ", AppVService.UpdateIsolationGroupsFromBrokerAgent().MessageBody);
                    Assert.Equal(BrokerAgentPipe + " CleanupCache: ", AppVService.CleanUpAppVCache().MessageBody);
                    Assert.Equal(UserPipe + " AddAppVPackage: " + PackagedApplicationTests.AppVStartDetails, AppVService.AddAppVPackageFromUser(PackagedApplicationTests.AppVStartDetails).MessageBody);
                    Assert.Equal(UserPipe + " RegisterAppAttachMsixPackage: a;b", AppVService.RegisterAppAttachMsixPackage("a;b").MessageBody);
                    // The payload is given as UTF-8 bytes, and the é coming back intact shows they
                    // are decoded as UTF-8.
                    Assert.Equal(BrokerAgentPipe + " StartPackageDiscovery: {\"server\":\"é\"}", AppVService.StartPackageDiscovery(Encoding.UTF8.GetBytes("{\"server\":\"é\"}")).MessageBody);

                    var sessionData = new Dictionary<string, string> { ["UserSid"] = "S-1-5-21-1-1001", ["Other"] = "x", ["AvailablePackagedAppIds"] = "Reader,Notes" };
                    var response = AppVService.PublishAtLogon(sessionData);
                    // Without the PublishPackagedApplicationsAtLogon feature the request still
                    // succeeds, but says False and leaves out the SID and the app ids; the
                    // unrelated Other key never appears.
                    Assert.Equal((true, BrokerAgentPipe + " PublishPackagedApplicationAtLogon: False::"), (response.Success, response.MessageBody));

                    machine.Write("registry.json", new Dictionary<string, Dictionary<string, string[]>>
                    {
                        [@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\VirtualDesktopAgent\State"] = new Dictionary<string, string[]> { ["EnabledFeatures"] = new[] { "PublishPackagedApplicationsAtLogon" } },
                    });
                    // With the feature listed under the agent's state key, the body carries True,
                    // the UserSid value and AvailablePackagedAppIds, separated by colons.
                    Assert.Equal(BrokerAgentPipe + " PublishPackagedApplicationAtLogon: True:S-1-5-21-1-1001:Reader,Notes", AppVService.PublishAtLogon(sessionData).MessageBody);

                    Assert.Equal(BrokerAgentPipe + " UpdateIsolationGroups: ", service.StandardOutput.ReadLine());
                }
                finally
                {
                    service.Kill();
                    service.WaitForExit();
                }

                // With the service gone, a request gives up instead of holding the pipe's lock for good.
                var request = Task.Run(AppVService.CleanUpAppVCache);
                // The one-minute delay only guards the test: the request must finish first, and it
                // must finish by throwing TimeoutException.
                Assert.Same(request, await Task.WhenAny(request, Task.Delay(TimeSpan.FromMinutes(1))));
                await Assert.ThrowsAsync<TimeoutException>(() => request);
            }
        }
    }
}
