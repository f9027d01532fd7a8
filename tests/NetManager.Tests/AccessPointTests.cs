using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using NetManager.Devices;
using OBRELIA.Obdario.NetManager.Driver;
using Xunit;

namespace NetManager.Tests
{
    /// <summary>The AP3201 and Parani access point drivers against their stand-ins.</summary>
    public class AccessPointTests
    {
        [Fact]
        public void ModuleBehindAp3201IsCalledAndHandedOver()
        {
            var ap = Start(new Ap3201StandIn(new[] { Module(1) }) { PingInterval = TimeSpan.FromMilliseconds(200) });
            ap.Sdp[3] = ap.Sdp[4] = "SERIALPORT 1 SPP-over-IP"; // a duplicate the driver deletes
            using (var driver = Ap3201(ap))
            {
                // The callback runs for each ready module, and its return values go to rec.Results
                // in order. So Results[0] is the time difference read through the first module's
                // proxy.
                var rec = new Harness.Recorder(driver, e => e.Proxy.ReadTimeDiff());
                driver.Start();
                Assert.True(Harness.Until(() => rec.Results.Count == 1 && ap.Pongs > 0));

                var ready = rec.Ready[0];
                Assert.Equal(-12L, rec.Results[0]);
                Assert.Equal(0x1267u, ready.ModuleAddress);
                Assert.Equal("000B53000001", ((BluetoothAddress)ready.RemoteAddress).MacAddress.ToString());
                Assert.True(rec.Has("Connected"));
                Assert.Equal(0, ap.PageMode);
                // Keys 3 and 4 held the same entry. One value left proves one of them was deleted.
                Assert.Equal(new[] { "SERIALPORT 1 SPP-over-IP" }, ap.Sdp.Values);
                // The indoor locator collects the reports of every driver, so this test's report
                // is picked by its MekmId. Last takes the newest one.
                var status = Harness.IndoorLocator.ModuleStatusReports.Last(r => r.Event.DriverId == driver.MekmId).Event;
                Assert.Equal(ap.Host.ToString(), status.WifiAccessPointAddress);
            }
            ap.Stop();
        }

        [Fact]
        public void ModulesOutsideTheMacOrCodFilterAreNotCalled()
        {
            // Module 1 fails only the CoD filter, since its "000000" is not "001F00". Module 2
            // fails only the MAC filter "^00:0B:53:00:00:01". So neither may be called.
            var ap = Start(new Ap3201StandIn(new[] { Module(1, cod: "000000"), Module(2) }));
            using (var driver = Ap3201(ap))
            {
                driver.MacFilter = new List<string> { "^00:0B:53:00:00:01" };
                driver.CodFilter = new List<string> { "001F00" };
                var rec = new Harness.Recorder(driver);
                driver.Start();
                // Requiring two INQUIRY lines makes sure a later inquiry round also passed, not
                // just the first one, before no CALL is asserted.
                Assert.True(Harness.Until(() => rec.Has("ModuleInfo CoDFilterMismatch 000B53000001") &&
                                        rec.Has("ModuleInfo MacFilterMismatch 000B53000002") && Count(ap, "INQUIRY") >= 2));
                Assert.Equal(0, Count(ap, "CALL"));
            }
            ap.Stop();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)] // NO CARRIER without its message
        public void PageTimeoutIsConnectErrorAndTheModuleIsCalledAgainLater(bool noCarrierMessages)
        {
            var module = Module(1);
            var behind = module.Module;
            module.Module = null;
            var ap = Start(new Ap3201StandIn(new[] { module }) { NoCarrierMessages = noCarrierMessages });
            using (var driver = Ap3201(ap))
            {
                var rec = new Harness.Recorder(driver);
                driver.Start();
                Assert.True(Harness.Until(() => rec.Has("ModuleInfo ConnectError 000B53000001")));
                Assert.Empty(rec.Ready);
                module.Module = behind;
                Assert.True(Harness.Until(() => rec.Ready.Count == 1));
                Assert.True(Count(ap, "CALL 000B53000001") >= 2);
            }
            ap.Stop();
        }

        [Fact]
        public void AccessPointGoneIsReportedAndReconnected()
        {
            // No modules at all, so the only link is the one to the access point itself.
            var ap = Start(new Ap3201StandIn(new ApModule[0]));
            using (var driver = Ap3201(ap))
            {
                var rec = new Harness.Recorder(driver);
                driver.Start();
                Assert.True(Harness.Until(() => rec.Has("Connected")));
                ap.Stop();
                Assert.True(Harness.Until(() => rec.Has("Disconnected")));
                // cannot be reached while it is away: the indoor locator is told of the error state
                Assert.True(Harness.Until(() => rec.Has("ConnectError")));
                Assert.Contains(Harness.IndoorLocator.ErrorStates, e => e.DriverId == driver.MekmId && e.IsError);
                // Restarting on the same host keeps the address the driver was built with valid. A
                // second Connected event proves the reconnection.
                ap.Start(ap.Host);
                Assert.True(Harness.Until(() => rec.Times("Connected") == 2));
            }
            ap.Stop();
        }

        [Fact]
        public void ModuleNearerToAnotherAp3201IsLeftToIt()
        {
            // Module 1 is seen by both access points, at -50 here and at -80 at the far one.
            // Module 2 is seen only by the far one. The near driver must have module 1 ready
            // before the far driver starts, and the far driver then ends with module 2 and no CALL
            // for module 1.
            var near = Start(new Ap3201StandIn(new[] { Module(1, -50) }));
            var far = Start(new Ap3201StandIn(new[] { Module(1, -80), Module(2, -70) }));
            using (var nearDriver = Ap3201(near))
            using (var farDriver = Ap3201(far))
            {
                var nearRec = new Harness.Recorder(nearDriver);
                var farRec = new Harness.Recorder(farDriver);
                nearDriver.Start();
                Assert.True(Harness.Until(() => nearRec.Ready.Count == 1));
                farDriver.Start();
                Assert.True(Harness.Until(() => farRec.Ready.Count == 1));
                Assert.Equal("000B53000002", farRec.Ready[0].RemoteAddress.ToString());
                Assert.Equal(0, Count(far, "CALL 000B53000001"));
            }
            near.Stop();
            far.Stop();
        }

        [Fact]
        public void ActiveModuleRingsInOnPageMode3WithoutInquiry()
        {
            var ap = Start(new Ap3201StandIn(new[] { Module(1, active: true) }));
            using (var driver = Ap3201(ap, true))
            {
                var rec = new Harness.Recorder(driver);
                driver.Start();
                Assert.True(Harness.Until(() => rec.Ready.Count == 1));
                Assert.Equal(3, ap.PageMode);
                Assert.Equal(0, Count(ap, "INQUIRY") + Count(ap, "CALL"));
            }
            ap.Stop();
        }

        [Fact]
        public void CallQueueStopsAtSevenLinksAndGoesOnWhenOneEnds()
        {
            var ap = Start(new Ap3201StandIn(Enumerable.Range(1, 8).Select(n => Module(n))));
            var release = new ManualResetEventSlim();
            using (var driver = Ap3201(ap))
            {
                // Each ready module's callback blocks for up to 20 s on release. This keeps its
                // link open, so the seven links stay taken.
                var rec = new Harness.Recorder(driver, e => release.Wait(20000));
                driver.Start();
                Assert.True(Harness.Until(() => rec.Ready.Count == 7));
                // The sleep gives the driver time to place an eighth call if it would. The next
                // lines then demand exactly seven calls and seven links.
                Thread.Sleep(500);
                Assert.Equal(7, Count(ap, "CALL"));
                Assert.Equal(7, ap.Links.Count);
                // Releasing the callbacks lets the links end, after which the eighth module must
                // be called and become ready.
                release.Set();
                Assert.True(Harness.Until(() => rec.Ready.Count == 8));
            }
            ap.Stop();
        }

        [Fact]
        public void ModuleBehindParaniConnectsWithItsDtInfoAndItsIdleSlotIsDisconnected()
        {
            var parani = Start(new ParaniStandIn(new[] { Module(1) }));
            // This endpoint is the driver's own listening address. The Parani's SERV setting must
            // name it (934).
            var listen = new IPEndPoint(IPAddress.Loopback, Harness.FreePort());
            using (var driver = Parani(parani, listen))
            {
                // The excluded channels come back in the AFH setting as "1 6".
                driver.ExcludedWifiChannels = new uint[] { 1, 6 };
                var rec = new Harness.Recorder(driver, e => e.Proxy.ReadTimeDiff());
                driver.Start();
                Assert.True(Harness.Until(() => rec.Results.Count == 1));

                var address = (BluetoothAddress)rec.Ready[0].RemoteAddress;
                Assert.Equal("000B53000001", address.MacAddress.ToString());
                Assert.Equal("Forklift 1", address.FriendlyName);
                Assert.Equal(-12L, rec.Results[0]);
                Assert.Equal(listen.ToString(), parani.Settings["SERV"]);
                Assert.Equal("1 6", parani.Settings["AFH"]);
                Assert.Equal("on 20 5 0x9E8B33", parani.Settings["PINQ"]);
                // Assert.Throws demands exactly System.Exception, not a subclass. Setting
                // InquiryInterval on this driver must throw that.
                Assert.Throws<Exception>(() => driver.InquiryInterval = 5);
                // the module is no longer needed: its slot is disconnected at a later poll
                Assert.True(Harness.Until(() => parani.Links.Count == 0 && Count(parani, "DISC 0") == 1));
                Quiet(parani);
            }
            parani.Stop();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConnectToModuleConnectsAFilteredModuleWithinQuickConnectTimeout(bool expired)
        {
            var parani = Start(new ParaniStandIn(new[] { Module(1) }));
            using (var driver = Parani(parani, new IPEndPoint(IPAddress.Loopback, Harness.FreePort())))
            {
                // "^AA" keeps the module out of normal connecting. The test asserts that
                // ConnectToModule connects it anyway while QuickConnectTimeout has not run out.
                driver.MacFilter = new List<string> { "^AA" };
                driver.QuickConnectTimeout = expired ? 1u : 10u;
                driver.ConnectionRetryInterval = 1; // the expired quick connect's ConnectError holds the module back so long
                var rec = new Harness.Recorder(driver);
                driver.ConnectToModule(new BluetoothAddress(PhysicalAddress.Parse("000B53000001"), null));
                // In the expired case, Start comes only after a 1.5 s sleep. The test relies on
                // this to outlast a QuickConnectTimeout of 1, so the filter applies again: a
                // MacFilterMismatch and no CONN line.
                if (expired)
                {
                    Thread.Sleep(1500);
                }
                driver.Start();
                if (expired)
                {
                    Assert.True(Harness.Until(() => rec.Has("ModuleInfo MacFilterMismatch 000B53000001")));
                    Assert.Equal(0, Count(parani, "CONN"));
                }
                else
                {
                    Assert.True(Harness.Until(() => rec.Ready.Count == 1));
                }
                Quiet(parani);
            }
            parani.Stop();
        }

        [Theory]
        [InlineData("SERV")]
        [InlineData("SCAN")]
        public void ParaniConfigurationChangedBySomeoneElseIsAnErrorAndDisconnects(string setting)
        {
            var parani = Start(new ParaniStandIn(new ApModule[0]));
            using (var driver = Parani(parani, new IPEndPoint(IPAddress.Loopback, Harness.FreePort())))
            {
                var rec = new Harness.Recorder(driver);
                driver.Start();
                Assert.True(Harness.Until(() => rec.Has("Connected")));
                parani.Settings[setting] = setting == "SCAN" ? "inquiry page" : new IPEndPoint(IPAddress.Loopback, 1).ToString();
                // two minutes later: the next configuration check
                typeof(AbstractAccessPointDriver).GetField("LastConfigurationCheck", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(driver, DateTime.MinValue);
                Assert.True(Harness.Until(() => rec.Has("Error ERROR AccessPointConfigurationChanged") && rec.Has("Disconnected")));
                Quiet(parani);
            }
            parani.Stop();
        }

        [Fact]
        public void BadParaniStatThreeTimesRebootsItAndIsReported()
        {
            // The assertions expect this status to be asked three times by STAT, then one REBOOT
            // and a WARNING, and after that a new Connected.
            var parani = Start(new ParaniStandIn(new ApModule[0]) { Status = 2 });
            using (var driver = Parani(parani, new IPEndPoint(IPAddress.Loopback, Harness.FreePort())))
            {
                var rec = new Harness.Recorder(driver);
                driver.Start();
                Assert.True(Harness.Until(() => rec.Has("Error WARNING AccessPointConfigurationChanged")));
                Assert.Equal(3, Count(parani, "STAT"));
                Assert.Equal(1, Count(parani, "REBOOT"));
                // after the reboot the access point is sound again
                Assert.True(Harness.Until(() => rec.Has("Connected")));
                Quiet(parani);
            }
            parani.Stop();
        }

        private static ApModule Module(int n, int rssi = -60, string cod = "001F00", bool active = false)
        {
            var state = Harness.Sample();
            state.V6.Fitted = false;
            return new ApModule
            {
                Mac = $"00:0B:53:00:00:{n:X2}", Name = "Forklift " + n, Cod = cod, Rssi = rssi, Active = active,
                Module = Harness.StandIn(state)
            };
        }

        /// <summary>Starts the access point on a loopback address of its own (its port is fixed).</summary>
        private static T Start<T>(T accessPoint) where T : AccessPointStandIn
        {
            Harness.Init();
            accessPoint.Output = null;
            // Retries with a new Harness.Loopback address whenever starting throws
            // SocketException, and returns at the first success. Any other exception ends the loop
            // and fails the test.
            while (true)
            {
                try
                {
                    accessPoint.Start(Harness.Loopback());
                    return accessPoint;
                }
                catch (SocketException)
                {
                }
            }
        }

        private static Ap3201Driver Ap3201(AccessPointStandIn ap, bool active = false)
        {
            // PollPeriod 1 and ConnectionRetryInterval 1 keep the waits of the tests short. The
            // active flag goes straight to the driver.
            return new Ap3201Driver("AP3201 test", Guid.NewGuid(), ap.Host.ToString(), active) { PollPeriod = 1, ConnectionRetryInterval = 1 };
        }

        private static ParaniDriver Parani(AccessPointStandIn ap, IPEndPoint listen)
        {
            // Only PollPeriod is shortened here. The test that needs a short
            // ConnectionRetryInterval sets it itself.
            return new ParaniDriver("Parani test", Guid.NewGuid(), ap.Host.ToString(), listen, false) { PollPeriod = 1 };
        }

        private static int Count(AccessPointStandIn ap, string prefix)
        {
            // Counts the received lines that start with prefix, compared ordinally, under a lock
            // on the list. Quiet passes the empty prefix, which counts every line.
            lock (ap.Received)
            {
                return ap.Received.Count(l => l.StartsWith(prefix, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Waits until the driver is between two polls: ParaniDriver's Stop does not wait for a running poll, and both
        /// would read the console (one of them then waits out the 30 s read timeout).
        /// </summary>
        private static void Quiet(AccessPointStandIn ap)
        {
            // Repeats until no new line arrives during one 300 ms sleep. This is how the test
            // decides the driver is between two polls.
            int lines;
            do
            {
                lines = Count(ap, "");
                Thread.Sleep(300);
            } while (Count(ap, "") != lines);
        }
    }
}
