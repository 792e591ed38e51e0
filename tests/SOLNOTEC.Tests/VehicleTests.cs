/*
 * Loads the first vehicle from vehicles.json into a TeslaVehicle, then checks what derive makes of
 * it: status, start and stop flags, settings and detail lines. It also checks that streamed values
 * change that state and may return an alert, that temperatures are turned into half degrees
 * Celsius, and that a setting change shows at once and passes the old value to applyHook.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class VehicleTests
    {
        private static TeslaVehicle blueCar()
        {
            // vehicles.json is read from the test output folder, and only its first element is
            // used.
            JObject doc = (JObject)JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "vehicles.json")))[0];
            TeslaVehicle car = new TeslaVehicle(Cloud.Blue, "Blue Car");
            // Order matters: mark the car reachable, load the document, then derive, which
            // computes everything the tests assert.
            car.enter(true);
            car.enter(doc);
            car.derive();
            return car;
        }

        private static SOLNOTECApplianceSetting setting(TeslaVehicle car, string id)
        {
            return car.settings.First(x => x.id == id);
        }

        [Fact]
        public void DocumentGivesStatusSettingsAndDetails()
        {
            TeslaVehicle car = blueCar();

            Assert.Equal(SOLNOTECApplianceStatus.paused, car.status);
            Assert.Equal(TeslaVehicle.cPluggedIn, car.statusText);
            Assert.True(car.canStart);
            Assert.False(car.canStop);
            Assert.True(setting(car, TeslaVehicle.sLock).isOn);
            Assert.Equal(80, setting(car, TeslaVehicle.sLimit).value);
            Assert.Equal(TeslaVehicle.cCelsius, setting(car, TeslaVehicle.sTemp).units);
            // The detail lines must match in this exact order.
            Assert.Equal(new[] { "Charge limit 80%", "Outside 11 C", "Cabin Off at 21 C", "Odometer 19385 km", "Software 2026.44.1" }, car.details);

            // unreachable: offline, and nothing can be started or set
            car.enter(false);
            car.derive();
            Assert.Equal(SOLNOTECApplianceStatus.offline, car.status);
            Assert.False(car.canStart);
            Assert.All(car.settings, x => Assert.False(x.enabled));
        }

        [Fact]
        public void StreamedValuesChangeChargingAndOpeningsAndUnpluggingRaisesAnAlert()
        {
            TeslaVehicle car = blueCar();

            // A streamed update with nothing to report returns null rather than an alert.
            Assert.Null(car.enter(JObject.Parse(@"{""DetailedChargeState"":""DetailedChargeStateCharging"",""ACChargingPower"":7.2,
                ""FdWindow"":""WindowStatePartiallyOpen"",""RdWindow"":""WindowStateClosed"",""DoorState"":{""DriverFront"":true}}"), DateTime.Now));
            car.derive();
            Assert.Equal(SOLNOTECApplianceStatus.running, car.status);
            Assert.True(car.canStop);
            Assert.Contains("Charging at 7.2 kW and 16 amps", car.details);
            Assert.Contains("Open: Driver Door, Driver Window", car.details);

            // Unplugging returns the cUnplugged text as the alert, and afterwards neither start
            // nor stop is offered.
            Assert.Equal(TeslaVehicle.cUnplugged, car.enter(JObject.Parse(@"{""DetailedChargeState"":""DetailedChargeStateDisconnected""}"), DateTime.Now));
            car.derive();
            Assert.False(car.canStart);
            Assert.False(car.canStop);
        }

        [Fact]
        public void TemperatureIsSentInHalfDegreesCelsius()
        {
            TeslaVehicle car = blueCar();
            // 21.3 rounds to the nearest half degree, 21.5.
            Assert.Equal(21.5, car.toCelsius(21.3));

            // With gui_temperature_units set to F, input is read as Fahrenheit: (72 - 32) * 5 / 9
            // is about 22.2, which rounds to 22.
            car.enter(JObject.Parse(@"{""gui_settings"":{""gui_temperature_units"":""F""}}"));
            Assert.Equal(22, car.toCelsius(72));
        }

        [Fact]
        public void SettingShowsAtOnceAndHandsThePreviousValueOn()
        {
            TeslaVehicle car = blueCar();
            object[] sent = null;
            // The hook only records its arguments, so nothing leaves the car object.
            car.applyHook = (c, id, value, flag, level) => sent = new object[] { id, value, flag, level };

            car.setSettingValue(TeslaVehicle.sLimit, 90.4);

            // The setting shows the rounded 90 at once, while the hook gets the raw 90.4, a null
            // flag and the previous 80 as a double.
            Assert.Equal(90, setting(car, TeslaVehicle.sLimit).value);
            Assert.Equal(new object[] { TeslaVehicle.sLimit, 90.4, null, 80d }, sent);
        }
    }
}
