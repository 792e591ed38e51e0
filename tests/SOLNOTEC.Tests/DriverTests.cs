/*
 * xUnit tests that run SOLNOTECTeslemetry against a CloudServer on this machine, each with its own
 * Cloud. Each test links the driver, then checks the devices, settings and callbacks it reports
 * against the cars' documents as the server holds them. Commands go out either with sendCommand or
 * by changing a vehicle's setting. They come back through the server's answers and its streaming
 * feed. The blue car can take commands, and the red one is reported asleep.
 */
using System.Collections.Concurrent;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class DriverTests
    {
        [Fact]
        public void LinkListsBothCarsAndSendCommandChangesTheCarOnTheServer()
        {
            using (Cloud cloud = new Cloud())
            using (SOLNOTECTeslemetry driver = cloud.Driver())
            {
                ConcurrentBag<string> added = new ConcurrentBag<string>();
                driver.onAdd = car => added.Add(((TeslaVehicle)car).vin);

                Assert.True(driver.Link());
                // Both cars arrive through onAdd in no set order, so the VINs are sorted before
                // comparing.
                Assert.Equal(new[] { Cloud.Blue, Cloud.Red }, added.OrderBy(x => x));
                TeslaVehicle blue = driver.Devices[Cloud.Blue];
                // the document's gui_settings give kilometres for the blue car
                Assert.Contains("Odometer 19385 km", blue.details);
                Assert.Equal(SOLNOTECApplianceStatus.paused, blue.status);
                Assert.Equal(TeslaVehicle.cAsleep, driver.Devices[Cloud.Red].state);

                // 70 lies within the server's check of at least 50 and at most
                // charge_limit_soc_max, so set_charge_limit stores it.
                Assert.True(driver.sendCommand(Cloud.Blue, "limit", 70));
                Assert.Equal(70, (int)cloud.Data(Cloud.Blue)["charge_state"]["charge_limit_soc"]);
                Assert.Contains("Charge limit 70%", blue.details);

                // On the server only actuate_trunk with which_trunk front sets ft to 1.
                Assert.True(driver.sendCommand(Cloud.Blue, TeslaVehicle.cFrunk));
                Assert.Equal(1, (int)cloud.Data(Cloud.Blue)["vehicle_state"]["ft"]);
            }
        }

        [Fact]
        public void CarSettingGoesThroughTheQueueAndComesBackOnTheStream()
        {
            using (Cloud cloud = new Cloud())
            using (SOLNOTECTeslemetry driver = cloud.Driver())
            {
                driver.Link();
                TeslaVehicle blue = driver.Devices[Cloud.Blue];

                // The change is sent later, so the test waits for the stored lock to clear. Then
                // it waits until streamedWithin(10) holds, since door_unlock also publishes a
                // Locked line on the stream.
                blue.setSetting(TeslaVehicle.sLock, false);

                Assert.True(Cloud.Until(() => !(bool)cloud.Data(Cloud.Blue)["vehicle_state"]["locked"]));
                Assert.True(Cloud.Until(() => blue.streamedWithin(10)));
                Assert.False(blue.settings.First(x => x.id == TeslaVehicle.sLock).isOn);
            }
        }

        [Fact]
        public void PollingReadsEveryCarAgain()
        {
            using (Cloud cloud = new Cloud())
            using (SOLNOTECTeslemetry driver = cloud.Driver())
            {
                int updates = 0;
                // With a one-second poll, two updates of the red car show that the cars are read
                // again after Link.
                driver.pollingSeconds = 1;
                driver.onUpdate = car => { if (((TeslaVehicle)car).vin == Cloud.Red) updates++; };

                driver.Link();

                Assert.True(Cloud.Until(() => updates >= 2));
            }
        }

        [Fact]
        public void CheckLoginTellsAcceptedRefusedAndUnknown()
        {
            using (Cloud cloud = new Cloud())
            {
                SOLNOTECTeslemetry driver = cloud.Driver();
                Assert.True(driver.checkLogin(Cloud.Token));
                Assert.False(driver.checkLogin("wrong"));
                // A blank token counts as refused, like a wrong one.
                Assert.False(driver.checkLogin(" "));

                // Nothing listens on this port, so there is no answer at all, which gives null
                // rather than false.
                driver.baseUrl = "http://localhost:" + Cloud.FreePort();
                Assert.Null(driver.checkLogin(Cloud.Token));
            }
        }

        [Fact]
        public void RefusedTokenIsReportedAndNothingIsListed()
        {
            using (Cloud cloud = new Cloud())
            using (SOLNOTECTeslemetry driver = cloud.Driver("wrong"))
            {
                int invalid = 0;
                driver.onInvalidToken = () => invalid++;

                // The server answers 401 to the wrong token, which is reported once through
                // onInvalidToken.
                Assert.False(driver.Link());
                Assert.Equal(1, invalid);
                Assert.True(driver.wasRefused);
                Assert.Empty(driver.Devices);

                driver.token = "";
                // An empty token is reported as refused too, raising the count to 2.
                Assert.False(driver.Link());
                Assert.Equal(2, invalid);
            }
        }

        [Fact]
        public void FailedCommandPutsThePreviousValueBackAndSaysWhy()
        {
            using (Cloud cloud = new Cloud())
            using (SOLNOTECTeslemetry driver = cloud.Driver())
            {
                ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
                driver.onError = errors.Enqueue;
                driver.Link();
                TeslaVehicle blue = driver.Devices[Cloud.Blue];
                SOLNOTECApplianceSetting limit = blue.settings.First(x => x.id == TeslaVehicle.sLimit);

                // declined by the car: the reason is told and the limit goes back
                blue.setSettingValue(TeslaVehicle.sLimit, 20);
                // 20 is below the server's minimum of 50, so the command comes back with result
                // false and this reason.
                Assert.True(Cloud.Until(() => errors.Any(e => e.EndsWith("invalid charge limit"))));
                // 80 is the limit the setting held before the refused change.
                Assert.True(Cloud.Until(() => limit.value == 80));

                // an asleep car answers 408
                Assert.False(driver.sendCommand(Cloud.Red, TeslaVehicle.sLock, 1));
                // The red car's 408 is reported as no answer, and its lock setting stays off.
                Assert.Contains(errors, e => e.EndsWith("Tesla sent no answer to the command at all"));
                Assert.False(driver.Devices[Cloud.Red].settings.First(x => x.id == TeslaVehicle.sLock).isOn);

                // The server would answer "unknown command dance", so the expected error text
                // comes from the driver.
                Assert.False(driver.sendCommand(Cloud.Blue, "dance"));
                Assert.Contains(errors, e => e.EndsWith("out of bounds dance"));

                // once wound up, a command is not sent and the value goes back
                driver.Dispose();
                blue.setSetting(TeslaVehicle.sLock, false);
                Assert.Contains(errors, e => e.EndsWith("not linked to the service"));
                Assert.True(blue.settings.First(x => x.id == TeslaVehicle.sLock).isOn);
            }
        }

        [Fact]
        public void LostServiceLeavesEveryCarUnavailable()
        {
            // No using block here, so the server can be disposed in mid-test while the driver goes
            // on.
            Cloud cloud = new Cloud();
            using (SOLNOTECTeslemetry driver = cloud.Driver())
            {
                driver.Link();
                TeslaVehicle blue = driver.Devices[Cloud.Blue];
                Assert.True(blue.isAvailable);

                // Once the listener is closed, requests get no answer. The wait allows 20 seconds
                // rather than the default 10 for both cars to go unavailable.
                cloud.Dispose();

                Assert.True(Cloud.Until(() => !blue.isAvailable && !driver.Devices[Cloud.Red].isAvailable, 20));
                Assert.Equal(SOLNOTECApplianceStatus.offline, blue.status);
            }
        }
    }
}
