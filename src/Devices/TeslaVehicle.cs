/*
 * Turns one vehicle's reported data into an appliance: the enter overloads take a sectioned data
 * document or a flat set of named measurements, and they overwrite a stored field only when the
 * incoming value parses. derive maps the stored fields to status, status text, stage, timer, door,
 * temperature, setting bounds and detail lines. Start, stop, commands and settings all reach the
 * private signal, which updates local state at once, re-derives and passes the request with its
 * prior value to applyHook. The internal signal records confirmations, with non-null pending
 * values from apply taking precedence. alert reports plug-in changes, and stateLock guards the
 * shared fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A Tesla vehicle as an appliance.
    /// </summary>
    /// <remarks>
    /// A <see cref="TeslaVehicle"/> is keyed by its VIN. Cabin climate,
    /// charging, locks, sentry, the charge port, the frunk and trunk are
    /// modelled as the appliance's settings and commands.
    /// </remarks>
    public partial class TeslaVehicle : SOLNOTECApplianceDevice
    {
        //=====================================================================

        #region Constants

        /// <summary>
        /// The vehicle is plugged in.
        /// </summary>
        public const string cPluggedIn = "Plugged In";

        /// <summary>
        /// The vehicle is unplugged.
        /// </summary>
        public const string cUnplugged = "Unplugged";

        /// <summary>
        /// The vehicle locked.
        /// </summary>
        public const string sLock = "lock";

        /// <summary>
        /// The cabin climate.
        /// </summary>
        public const string sClimate = "climate";

        /// <summary>
        /// Sentry mode.
        /// </summary>
        public const string sSentry = "sentry";

        /// <summary>
        /// The charge port door.
        /// </summary>
        public const string sPort = "port";

        /// <summary>
        /// The charge limit, as a percent.
        /// </summary>
        public const string sLimit = "limit";

        /// <summary>
        /// The charge rate, in amps.
        /// </summary>
        public const string sAmps = "amps";

        /// <summary>
        /// The target cabin temperature.
        /// </summary>
        public const string sTemp = "temp";

        /// <summary>
        /// The cargo bay over the front wheels.
        /// </summary>
        public const string cFrunk = "frunk";

        /// <summary>
        /// The cargo bay behind the rear seats.
        /// </summary>
        public const string cTrunk = "trunk";

        /// <summary>
        /// Flash the lights.
        /// </summary>
        public const string cFlash = "flash";

        /// <summary>
        /// Honk the horn.
        /// </summary>
        public const string cHonk = "honk";

        /// <summary>
        /// Wake the vehicle.
        /// </summary>
        public const string cWake = "wake";

        /// <summary>
        /// Start.
        /// </summary>
        public const string cStart = "start";

        /// <summary>
        /// Stop.
        /// </summary>
        public const string cStop = "stop";

        /// <summary>
        /// The doors and trunks that count for <see cref="derive"/>'s open door.
        /// </summary>
        private static readonly string[] doors = { cDriverFront, cPassengerFront, cDriverRear, cPassengerRear, cRearTrunk, cFrontTrunk };

        /// <summary>Called with each control the device is asked to change.</summary>
        internal Action<TeslaVehicle, string, double, bool?, double?> applyHook;
        /// <summary>The battery level, as a percent.</summary>
        private int? _batteryLevel;
        /// <summary>The remaining driving range, in miles.</summary>
        private double? _rangeMiles;
        /// <summary>The charge limit, as a percent.</summary>
        private int? _chargeLimit;
        /// <summary>The maximum charge limit, as a percent.</summary>
        private int _chargeLimitMax = 100;
        /// <summary>The charge rate, in amps.</summary>
        private int? _chargeAmps;
        /// <summary>The maximum charge rate, in amps.</summary>
        private int? _chargeAmpsMax;
        /// <summary>The charger power, in kilowatts.</summary>
        private double? _chargerKw;
        /// <summary>The minutes left to a full charge.</summary>
        private double? _minutesToFull;
        /// <summary>The charge port is open.</summary>
        private bool? _portOpen;
        /// <summary>The cabin temperature, as the vehicle reports it.</summary>
        private double? _insideC;
        /// <summary>The outdoor temperature, as the vehicle reports it.</summary>
        private double? _outsideC;
        /// <summary>The target cabin temperature, as the vehicle reports it.</summary>
        private double? _setC;
        /// <summary>The minimum target temperature the vehicle allows, in Celsius.</summary>
        private double _minC = 15d;
        /// <summary>The maximum target temperature the vehicle allows, in Celsius.</summary>
        private double _maxC = 28d;
        /// <summary>The cabin climate is running.</summary>
        private bool? _climateOn;
        /// <summary>The vehicle is doors-locked.</summary>
        private bool? _locked;
        /// <summary>Sentry mode is on.</summary>
        private bool? _sentryOn;
        /// <summary>The odometer, in miles.</summary>
        private double? _odometerMiles;
        /// <summary>The vehicle reports kilometers.</summary>
        private bool _metric = false;
        /// <summary>The vehicle reports Celsius.</summary>
        private bool _celsius = false;
        /// <summary>Whether the plug-in state has been known before.</summary>
        private bool _pluggedInKnown = false;
        /// <summary>The moment of the newest reading.</summary>
        private DateTime _lastStream = DateTime.MinValue;
        /// <summary>Whether each door or window is open, by opening.</summary>
        private readonly Dictionary<string, bool> openings = new Dictionary<string, bool>();
        /// <summary>The last recorded value of each control, by control id.</summary>
        private readonly Dictionary<string, double?> pending = new Dictionary<string, double?>();
        /// <summary>Serializes reads and writes of the vehicle state.</summary>
        internal readonly object stateLock = new object();

        #endregion

        #region Construction

        /// <summary>
        /// Creates a Tesla vehicle appliance.
        /// </summary>
        /// <param name="vin">The vehicle identification number.</param>
        /// <param name="name">The friendly name.</param>
        public TeslaVehicle(string vin, string name)
        {
            // constants
            ID = vin;
            // The VIN serves as both the appliance id and the serial number, so the vin property
            // simply reads ID back.
            SerialNumber = vin;
            // A null or blank name falls back to a fixed prefix plus the VIN; otherwise the name
            // is trimmed, so Name is never blank after construction.
            Name = String.IsNullOrWhiteSpace(name) ? "Tesla " + vin : name.Trim();
            Manufacturer = "Tesla";
            Model = String.Empty;
            applianceType = "Vehicle";

            // defaults
            isAvailable = true;
            // These capability flags are fixed here; the per-moment values behind them (stage,
            // secondsRemaining, isDoorOpen, temperature, canStart, canStop) are filled in by
            // derive.
            hasStage = true;
            hasTimer = true;
            hasDoor = true;
            hasTemperature = true;
            hasStart = true;
            hasStop = true;

            // These are the only two names alert can return, and it records the chosen one in
            // lastAlert.
            alerts = new List<string>() { cPluggedIn, cUnplugged };

            // The setting ids are the keys that signal, desired and derive switch on. derive looks
            // up all seven with First, so removing an entry makes those lookups throw. Number
            // values are in display units: the limit in percent, amps in amps, and the temperature
            // in Fahrenheit until derive sees celsius and rewrites the units, step and bounds.
            settings = new List<SOLNOTECApplianceSetting>()
            {
                new SOLNOTECApplianceSetting()
                   { id = sLock, name = cLocked },
                new SOLNOTECApplianceSetting()
                   { id = sClimate, name = "Climate Control" },
                new SOLNOTECApplianceSetting()
                   { id = sSentry, name = "Sentry Mode" },
                new SOLNOTECApplianceSetting()
                   { id = sPort, name = "Charge Port Door" },
                new SOLNOTECApplianceSetting()
                   { id = sLimit, name = "Charge Limit", isNumber = true,
                     min = 50, max = 100, step = 1, units = cPercent, value = 80 },
                new SOLNOTECApplianceSetting()
                   { id = sAmps, name = "Charge Amps", isNumber = true,
                     min = 0, max = 48, step = 1, units = cAmps, value = 0 },
                new SOLNOTECApplianceSetting()
                   { id = sTemp, name = "Cabin Temperature", isNumber = true,
                     min = 59, max = 82, step = 1, units = cFahrenheit, value = 70 }
            };

            // Command ids pass through setCommand to signal with a value of 0; signal's switch has
            // no case for them, so they change no local state and only reach applyHook.
            commands = new List<SOLNOTECApplianceCommand>()
            {
                new SOLNOTECApplianceCommand()
                   { id = cFlash, name = "Flash Lights" },
                new SOLNOTECApplianceCommand()
                   { id = cHonk, name = "Honk Horn" },
                new SOLNOTECApplianceCommand()
                   { id = cFrunk, name = "Open Frunk" },
                new SOLNOTECApplianceCommand()
                   { id = cTrunk, name = "Open Trunk" },
                new SOLNOTECApplianceCommand()
                   { id = cWake, name = "Wake Vehicle" }
            };

            // Deriving once here fills status, setting enablement and the detail list before any
            // vehicle data arrives. With no readings, the limit keeps 80 with a maximum of 100,
            // amps gets a maximum of 48, and the temperature keeps 70 within 59 to 82.
            derive();
        }

        #endregion

        #region Public properties

        /// <summary>
        /// The vehicle identification number.
        /// </summary>
        public string vin
        {
            // Reads ID, which the constructor set to the VIN.
            get { return ID; }
        }

        /// <summary>
        /// The vehicle is awake and in radio range.
        /// </summary>
        public bool isReachable
        {
            // Only enter(bool) changes this; derive treats false as offline whatever state says,
            // which disables every setting and command.
            get { return _isReachable; }
        }
        /// <summary>
        /// Backing store for <see cref="isReachable"/>.</summary>
        private bool _isReachable = true;

        private void setReachable(bool value)
        {
            // Called only from enter(bool), which holds stateLock; like the other private setters
            // here, it takes no lock itself.
            _isReachable = value;
        }

        /// <summary>
        /// The vehicle state: online, asleep or offline.
        /// </summary>
        public string state
        {
            // Both enter(string) and enter(JObject) store this lowercased; enter(JObject,
            // DateTime?) sets it to cOnline for a recent reading. derive reports unknown status
            // while it is empty and no charging or plug state applies.
            get { return _state; }
        }
        /// <summary>
        /// Backing store for <see cref="state"/>.</summary>
        private string _state = String.Empty;

        private void setState(string value)
        {
            _state = value;
        }

        /// <summary>
        /// The battery level, as a percent.
        /// </summary>
        public int? batteryLevel
        {
            get { return _batteryLevel; }
        }

        /// <summary>
        /// Every caller of this and the other private setters runs inside stateLock, in one of the
        /// enter overloads.
        /// </summary>
        private void setBatteryLevel(int? value)
        {
            _batteryLevel = value;
        }

        /// <summary>
        /// The remaining driving range, in miles.
        /// </summary>
        public double? rangeMiles
        {
            get { return _rangeMiles; }
        }

        private void setRangeMiles(double? value)
        {
            _rangeMiles = value;
        }

        /// <summary>
        /// The charging state: Disconnected, Stopped, Charging or Complete.
        /// </summary>
        public string chargingState
        {
            // Empty until a charging-state text arrives, and isPluggedIn reads the empty value as
            // unknown. Neither enter overload writes an empty value here, because text returns
            // null for empty strings.
            get { return _chargingState; }
        }
        /// <summary>
        /// Backing store for <see cref="chargingState"/>.</summary>
        private string _chargingState = String.Empty;

        private void setChargingState(string value)
        {
            _chargingState = value;
        }

        /// <summary>
        /// The charge limit, as a percent.
        /// </summary>
        public int? chargeLimit
        {
            get { return _chargeLimit; }
        }

        private void setChargeLimit(int? value)
        {
            _chargeLimit = value;
        }

        /// <summary>
        /// The maximum charge limit, as a percent.
        /// </summary>
        public int chargeLimitMax
        {
            // Unlike chargeLimit this is never null: it starts at 100 and is replaced only by a
            // parsed value. derive uses it, floored at 50, as the limit setting's maximum.
            get { return _chargeLimitMax; }
        }

        private void setChargeLimitMax(int value)
        {
            _chargeLimitMax = value;
        }

        /// <summary>
        /// The charge rate, in amps.
        /// </summary>
        public int? chargeAmps
        {
            get { return _chargeAmps; }
        }

        private void setChargeAmps(int? value)
        {
            _chargeAmps = value;
        }

        /// <summary>
        /// The maximum charge rate, in amps.
        /// </summary>
        public int? chargeAmpsMax
        {
            // Null until reported; derive then falls back to 48 amps as the amps setting's
            // maximum, and does the same for zero or negative values.
            get { return _chargeAmpsMax; }
        }

        private void setChargeAmpsMax(int? value)
        {
            _chargeAmpsMax = value;
        }

        /// <summary>
        /// The charger power, in kilowatts.
        /// </summary>
        public double? chargerKw
        {
            get { return _chargerKw; }
        }

        private void setChargerKw(double? value)
        {
            _chargerKw = value;
        }

        /// <summary>
        /// The minutes left to a full charge.
        /// </summary>
        public double? minutesToFull
        {
            get { return _minutesToFull; }
        }

        private void setMinutesToFull(double? value)
        {
            _minutesToFull = value;
        }

        /// <summary>
        /// The charge port is open.
        /// </summary>
        public bool? portOpen
        {
            get { return _portOpen; }
        }

        private void setPortOpen(bool? value)
        {
            _portOpen = value;
        }

        /// <summary>
        /// The cabin temperature.
        /// </summary>
        public double? insideC
        {
            // derive and temperatureOf pass this through fromCelsius, so the stored number is read
            // as Celsius whatever the celsius flag says; only the displayed value changes unit.
            // outsideC and setC are handled the same way.
            get { return _insideC; }
        }

        private void setInsideC(double? value)
        {
            _insideC = value;
        }

        /// <summary>
        /// The outdoor temperature.
        /// </summary>
        public double? outsideC
        {
            get { return _outsideC; }
        }

        private void setOutsideC(double? value)
        {
            _outsideC = value;
        }

        /// <summary>
        /// The target cabin temperature.
        /// </summary>
        public double? setC
        {
            get { return _setC; }
        }

        private void setSetC(double? value)
        {
            _setC = value;
        }

        /// <summary>
        /// The coolest target the vehicle allows.
        /// </summary>
        public double minC
        {
            // Starts at 15, which derive shows as 59 in Fahrenheit; a climate section's
            // min_avail_temp replaces it.
            get { return _minC; }
        }

        private void setMinC(double value)
        {
            _minC = value;
        }

        /// <summary>
        /// The warmest target the vehicle allows.
        /// </summary>
        public double maxC
        {
            get { return _maxC; }
        }

        private void setMaxC(double value)
        {
            _maxC = value;
        }

        /// <summary>
        /// The cabin climate is running.
        /// </summary>
        public bool? climateOn
        {
            get { return _climateOn; }
        }

        private void setClimateOn(bool? value)
        {
            _climateOn = value;
        }

        /// <summary>
        /// The vehicle is doors-locked.
        /// </summary>
        public bool? locked
        {
            get { return _locked; }
        }

        private void setLocked(bool? value)
        {
            _locked = value;
        }

        /// <summary>
        /// Sentry mode is on.
        /// </summary>
        public bool? sentryOn
        {
            get { return _sentryOn; }
        }

        private void setSentryOn(bool? value)
        {
            _sentryOn = value;
        }

        /// <summary>
        /// The odometer, in miles.
        /// </summary>
        public double? odometerMiles
        {
            get { return _odometerMiles; }
        }

        private void setOdometerMiles(double? value)
        {
            _odometerMiles = value;
        }

        /// <summary>
        /// The vehicle reports kilometers.
        /// </summary>
        public bool metric
        {
            // Only changes how miles() formats distances; rangeMiles and odometerMiles stay stored
            // as reported.
            get { return _metric; }
        }

        private void setMetric(bool value)
        {
            _metric = value;
        }

        /// <summary>
        /// The vehicle reports Celsius.
        /// </summary>
        public bool celsius
        {
            // Governs conversion in both directions: while false, toCelsius reads user input as
            // Fahrenheit and fromCelsius shows stored values in Fahrenheit.
            get { return _celsius; }
        }

        private void setCelsius(bool value)
        {
            _celsius = value;
        }

        /// <summary>
        /// The most recent vehicle data received.
        /// </summary>
        public DateTime lastStream
        {
            // Advanced only by enter(JObject, DateTime?) and never moved backwards. Until then it
            // is DateTime.MinValue, so streamedWithin returns false for any ordinary window.
            get { return _lastStream; }
        }

        private void setLastStream(DateTime value)
        {
            _lastStream = value;
        }

        /// <summary>
        /// The battery is taking charge from the grid.
        /// </summary>
        public bool isCharging
        {
            // Both the charging and the starting texts count, so a car that is just starting to
            // charge already shows as running in derive and blocks canStart. The comparisons are
            // exact and case-sensitive.
            get { return chargingState == cCharging || chargingState == cStarting; }
        }

        /// <summary>
        /// The vehicle is plugged in, or null if the state is not known.
        /// </summary>
        public bool? isPluggedIn
        {
            get
            {
                // Three-valued: null while no charging state has been seen, false for the
                // disconnected text, and true for any other text, including stopped or complete.
                // alert and derive both rely on the null case.
                return chargingState.Length == 0 ? null
                    : chargingState != cDisconnected;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Sends the start command.
        /// </summary>
        public override void setStart()
        {
            // Start and stop carry a value of 0 and hit no case in signal's switch, so they only
            // log, re-derive and reach applyHook.
            onConsole?.Invoke("Tesla.Vehicle:" + ID + " setStart");
            signal(cStart, 0d);
        }

        /// <summary>
        /// Sends the stop command.
        /// </summary>
        public override void setStop()
        {
            onConsole?.Invoke("Tesla.Vehicle:" + ID + " setStop");
            signal(cStop, 0d);
        }

        /// <summary>
        /// Runs a command on the vehicle.
        /// </summary>
        /// <param name="id">
        /// The flash, honk, frunk, trunk or wake command.
        /// </param>
        public override void setCommand(string id)
        {
            onConsole?.Invoke("Tesla.Vehicle:" + ID + " setCommand " + id);
            // The id is passed through unchecked. An id that matches a setting, such as the lock
            // id, would also update that setting's local state in signal, with value 0.
            signal(id, 0d);
        }

        /// <summary>
        /// Switches a vehicle setting.
        /// </summary>
        /// <param name="id">The setting.</param>
        /// <param name="on">The new on/off state.</param>
        public override void setSetting(string id, bool on)
        {
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} setSetting {1} = {2}", ID, id, on));
            // Switches travel as 1 or 0, which signal turns back into a bool by testing against
            // zero.
            signal(id, on ? 1d : 0d);
        }

        /// <summary>
        /// Sets a vehicle setting to a value.
        /// </summary>
        /// <param name="id">The setting.</param>
        /// <param name="value">The new value.</param>
        public override void setSettingValue(string id, double value)
        {
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} setSettingValue {1} = {2}",
                ID, id, value));
            // The value is in the setting's display unit; signal rounds the limit and amps and
            // converts the temperature to Celsius.
            signal(id, value);
        }

        /// <summary>
        /// Hands a desired control to the controller's apply hook.
        /// </summary>
        /// <remarks>
        /// The desired value is rendered optimistically and the controller
        /// reconciles the confirmed value once the vehicle agrees.
        /// </remarks>
        /// <param name="id">The control.</param>
        /// <param name="value">The desired value.</param>
        private void signal(string id, double value)
        {
            // Applies the request locally before anything is sent, so the appliance shows the new
            // value at once. A later confirmation through the internal signal or a new data
            // reading overwrites it.
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} signal {1} = {2}", ID, id, value));

            bool? on;
            double? previous;
            // desired runs before the switch below so that previous holds the value from before
            // this request. Reversing the order would hand applyHook the new value as the previous
            // one.
            desired(id, out on, out previous);

            lock (stateLock)
            {
                // Ids without a case, such as commands, start and stop, leave the state untouched.
                // The limit and amps use Math.Round, which rounds halves to even: 80.5 becomes 80
                // and 81.5 becomes 82.
                switch (id)
                {
                    case sLock: _locked = value != 0d; break;
                    case sClimate: _climateOn = value != 0d; break;
                    case sSentry: _sentryOn = value != 0d; break;
                    case sPort: _portOpen = value != 0d; break;
                    case sLimit: _chargeLimit = (int)Math.Round(value); break;
                    case sAmps: _chargeAmps = (int)Math.Round(value); break;
                    // The temperature arrives in the display unit. With celsius false, 72 becomes
                    // (72 − 32) × 5 / 9 = 22.22, and rounding to the half degree gives 22.
                    case sTemp: _setC = toCelsius(value); break;
                }
            }
            // derive takes stateLock itself after the block above has released it, so the derived
            // fields reflect the request before the hook runs.
            derive();

            // The hook gets the device, the id, the requested value, the prior switch state and
            // the prior number value. It runs outside stateLock and is skipped when no hook is
            // set.
            applyHook?.Invoke(this, id, value, on, previous);
        }

        /// <summary>
        /// Records a control's confirmed state.
        /// </summary>
        /// <remarks>
        /// The value is already in the control's own unit: 1 or 0 for
        /// a switch, a percent for the charge limit, amps for the charge
        /// rate, Celsius for the cabin temperature. A control the
        /// device keeps an own value of overrides it.
        /// </remarks>
        /// <param name="id">The control.</param>
        /// <param name="on">The switch state.</param>
        /// <param name="value">The value.</param>
        internal void signal(string id, bool? on, double? value)
        {
            onConsole?.Invoke(
                "Tesla.Vehicle:" + ID + " signal " + id);

            lock (stateLock)
            {
                double? own;
                // A pending entry with a value replaces both arguments: on becomes true for any
                // nonzero number, and value becomes the number. Because apply refreshes pending on
                // every data document or value set, a confirmation passes through as given only
                // for ids whose pending entry is null or not yet recorded.
                if (pending.TryGetValue(id, out own) && own.HasValue)
                {
                    on = own.Value != 0d;
                    value = own.Value;
                }

                switch (id)
                {
                    case sLock: _locked = on; break;
                    case sClimate: _climateOn = on; break;
                    case sSentry: _sentryOn = on; break;
                    case sPort: _portOpen = on; break;
                    // The cast truncates toward zero, so a confirmed 80.9 stores 80; a null value
                    // clears the field, and charging() then leaves the limit line out.
                    case sLimit: _chargeLimit = value.HasValue ? (int)value.Value : null; break;
                    case sAmps: _chargeAmps = value.HasValue ? (int)value.Value : null; break;
                    // Stored as given, already in Celsius, with no half-degree rounding.
                    case sTemp: _setC = value; break;
                }
            }
            // Re-derives outside the lock, as the other signal does.
            derive();
        }

        /// <summary>
        /// The current value of a control, by control name.
        /// </summary>
        /// <param name="id">The control.</param>
        /// <param name="on">The switch state.</param>
        /// <param name="value">The value.</param>
        internal void desired(string id, out bool? on, out double? value)
        {
            onConsole?.Invoke(
                "Tesla.Vehicle:" + ID + " desired " + id);

            lock (stateLock)
            {
                // Both outputs start null, so an unknown id returns two nulls; switch ids fill
                // only on, and number ids fill only value.
                on = null;
                value = null;

                switch (id)
                {
                    case sLock: on = locked; break;
                    case sClimate: on = climateOn; break;
                    case sSentry: on = sentryOn; break;
                    case sPort: on = portOpen; break;
                    // When the vehicle has not reported a limit or amps yet, the setting's current
                    // value stands in, so value is never null for these two ids.
                    case sLimit: value = chargeLimit.HasValue ? chargeLimit.Value : settingValue(sLimit); break;
                    case sAmps: value = chargeAmps.HasValue ? chargeAmps.Value : settingValue(sAmps); break;
                    // With no reported target, the setting's display value is converted: with
                    // celsius false, the default 70 gives (70 − 32) × 5 / 9 = 21.11, which rounds
                    // to 21.
                    case sTemp: value = setC.HasValue ? setC.Value : toCelsius(settingValue(sTemp)); break;
                }
            }
        }

        /// <summary>
        /// A setting's current value, in its own unit.
        /// </summary>
        /// <param name="id">The setting.</param>
        /// <returns>The value.</returns>
        private double settingValue(string id)
        {
            onConsole?.Invoke(
                "Tesla.Vehicle:" + ID + " settingValue " + id);
            // First throws InvalidOperationException when no setting has this id; desired asks
            // only for the limit, amps and temperature ids, which the constructor creates.
            return settings.First(x => x.id == id).value;
        }

        /// <summary>
        /// Records the current value of each control, for a later confirmation
        /// to keep.
        /// </summary>
        private void apply()
        {
            onConsole?.Invoke("Tesla.Vehicle:" + ID + " apply");
            // Runs only from the enter overloads, which hold stateLock. Every control id gets an
            // entry, and unknown values are stored as null, which the internal signal skips.
            pending[sLock] = asNumber(locked);
            pending[sClimate] = asNumber(climateOn);
            pending[sSentry] = asNumber(sentryOn);
            pending[sPort] = asNumber(portOpen);
            // The limit and amps are widened to double; a null stays null.
            pending[sLimit] = chargeLimit;
            pending[sAmps] = chargeAmps;
            pending[sTemp] = setC;
        }

        /// <summary>
        /// Converts a switch state to 1 or 0, or keeps it unknown.
        /// </summary>
        /// <param name="on">The switch state.</param>
        /// <returns>1 or 0, or null if the state is unknown.</returns>
        private static double? asNumber(bool? on)
        {
            // True gives 1, false gives 0, and null stays null.
            return on.HasValue ? (on.Value ? 1d : 0d) : null;
        }

        /// <summary>
        /// Whether the newest vehicle data arrived within the given window.
        /// </summary>
        /// <param name="minutes">The window, in minutes.</param>
        /// <returns>True if the vehicle streamed within the window.</returns>
        public bool streamedWithin(int minutes)
        {
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} streamedWithin {1}", ID, minutes));
            lock (stateLock)
            {
                // The window is inclusive. A negative window is false for any past reading, and a
                // lastStream in the future gives a negative gap, which counts as within.
                return (DateTime.Now - lastStream) <= TimeSpan.FromMinutes(minutes);
            }
        }

        /// <summary>
        /// Converts a temperature in the display unit to Celsius.
        /// </summary>
        /// <param name="value">The temperature, in the display unit.</param>
        /// <returns>The temperature, rounded to the nearer half degree.</returns>
        internal double toCelsius(double value)
        {
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} toCelsius {1}", ID, value));
            // Rounds to the nearest half degree by doubling, rounding and halving, with Math.Round
            // sending exact halves to even: 71 °F gives 21.67, doubled 43.33, rounded 43, so 21.5.
            // Celsius input is only rounded: 21.3 gives 21.5.
            return Math.Round((celsius ? value : (value - 32d) * 5d / 9d) * 2d) / 2d;
        }

        /// <summary>
        /// Records whether the vehicle is reachable.
        /// </summary>
        /// <param name="reachable">True if the vehicle is reachable.</param>
        internal void enter(bool reachable)
        {
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} enter {1}", ID, reachable));
            lock (stateLock)
            {
                // derive is not called here, so the offline status follows on the next derive.
                setReachable(reachable);
            }
        }

        /// <summary>
        /// Records the vehicle state.
        /// </summary>
        /// <param name="value">The state, such as online or asleep.</param>
        internal void enter(string value)
        {
            onConsole?.Invoke("Tesla.Vehicle:" + ID + " enter " + value);
            // Null, empty or whitespace input is ignored, so a blank report can't wipe a known
            // state; otherwise " Online " is stored as "online".
            string normalized = (value ?? String.Empty).Trim().ToLowerInvariant();
            if (normalized.Length == 0)
            {
                return;
            }
            lock (stateLock)
            {
                setState(normalized);
            }
        }

        /// <summary>
        /// Records a vehicle data document.
        /// </summary>
        /// <param name="data">
        /// The vehicle data, with its charge, climate, vehicle and settings
        /// sections.
        /// </param>
        /// <returns>The alert raised by the change, if any.</returns>
        internal string enter(JObject data)
        {
            onConsole?.Invoke("Tesla.Vehicle:" + ID + " enter");

            // A null document changes nothing and raises no alert.
            if (data == null)
            {
                return null;
            }

            // a vehicle document, separated by section
            JObject charge = data["charge_state"] as JObject;
            // Each section that is absent or not an object becomes null, and its whole block below
            // is skipped, so the fields from that section keep their last values.
            JObject climate = data["climate_state"] as JObject;
            JObject vehicle = data["vehicle_state"] as JObject;
            JObject config = data["gui_settings"] as JObject;

            lock (stateLock)
            {
                // state
                bool? wasPluggedIn = isPluggedIn;
                string stateText = text(data["state"]);
                if (stateText != null)
                {
                    // Stored lowercase, matching what enter(string) stores.
                    setState(stateText.ToLowerInvariant());
                }
                // display_name fills Name only while Name is blank; a vehicle_name in the vehicle
                // section below overwrites Name unconditionally.
                if (text(data["display_name"]) != null && String.IsNullOrWhiteSpace(Name))
                {
                    Name = text(data["display_name"]);
                }
                if (config != null)
                {
                    // Each unit flag changes only when its text is present, so a document without
                    // them keeps the earlier units.
                    string distanceUnit = text(config["gui_distance_units"]);
                    string temperatureUnit = text(config["gui_temperature_units"]);
                    if (distanceUnit != null)
                    {
                        setMetric(distanceUnit.StartsWith(cKmUnit,
                            StringComparison.OrdinalIgnoreCase));
                    }
                    if (temperatureUnit != null)
                    {
                        setCelsius(temperatureUnit.Equals(cUnitC,
                            StringComparison.OrdinalIgnoreCase));
                    }
                }

                // battery and range
                if (charge != null)
                {
                    // From here each value follows one pattern: a value that parses replaces the
                    // stored one, and an absent or unparsable value keeps it, so a reading never
                    // clears a field back to null.
                    int? level = whole(charge["battery_level"]);
                    setBatteryLevel(level.HasValue ? level : batteryLevel);

                    double? value = num(charge["battery_range"]);
                    setRangeMiles(value.HasValue ? value : rangeMiles);

                    string chargeText = text(charge["charging_state"]);
                    if (chargeText != null)
                    {
                        setChargingState(chargeText);
                    }

                    level = whole(charge["charge_limit_soc"]);
                    setChargeLimit(level.HasValue ? level : chargeLimit);

                    level = whole(charge["charge_limit_soc_max"]);
                    // The maximum is not nullable, so the fallback reads its current value, which
                    // starts at 100.
                    setChargeLimitMax(level.HasValue ? level.Value : chargeLimitMax);

                    level = whole(charge["charge_current_request"]);
                    setChargeAmps(level.HasValue ? level : chargeAmps);

                    level = whole(charge["charge_current_request_max"]);
                    setChargeAmpsMax(level.HasValue ? level : chargeAmpsMax);

                    value = num(charge["charger_power"]);
                    setChargerKw(value.HasValue ? value : chargerKw);

                    value = num(charge["minutes_to_full_charge"]);
                    setMinutesToFull(value.HasValue ? value : minutesToFull);

                    // the port door
                    bool? on = flag(charge["charge_port_door_open"]);
                    // flag accepts booleans, numbers and the open or closed words; anything else
                    // keeps the previous port state.
                    setPortOpen(on.HasValue ? on : portOpen);
                }

                // climate
                if (climate != null)
                {
                    double? value = num(climate["inside_temp"]);
                    setInsideC(value.HasValue ? value : insideC);

                    value = num(climate["outside_temp"]);
                    setOutsideC(value.HasValue ? value : outsideC);

                    value = num(climate["driver_temp_setting"]);
                    setSetC(value.HasValue ? value : setC);

                    value = num(climate["min_avail_temp"]);
                    // The allowed range sets the temperature setting's bounds in derive.
                    setMinC(value.HasValue ? value.Value : minC);

                    value = num(climate["max_avail_temp"]);
                    setMaxC(value.HasValue ? value.Value : maxC);

                    // the cabin climate
                    bool? on = flag(climate["is_climate_on"]);
                    setClimateOn(on.HasValue ? on : climateOn);
                }

                // vehicle
                if (vehicle != null)
                {
                    bool? on = flag(vehicle["locked"]);
                    setLocked(on.HasValue ? on : locked);

                    on = flag(vehicle["sentry_mode"]);
                    setSentryOn(on.HasValue ? on : sentryOn);

                    double? value = num(vehicle["odometer"]);
                    setOdometerMiles(value.HasValue ? value : odometerMiles);

                    string version = text(vehicle["car_version"]);
                    if (version != null)
                    {
                        // Only the text before the first space is kept; a version with no space is
                        // kept whole.
                        FirmwareVersion = version.Split(' ')[0];
                    }

                    string vehicleName = text(vehicle["vehicle_name"]);
                    if (vehicleName != null)
                    {
                        Name = vehicleName;
                    }

                    // All four doors, both trunks and all four windows are read from the vehicle
                    // section; an absent or unreadable value leaves that opening's earlier state
                    // in place.
                    setOpening(cDriverFront, vehicle[cStateDriverFront]);
                    setOpening(cPassengerFront, vehicle[cStatePassengerFront]);
                    setOpening(cDriverRear, vehicle[cStateDriverRear]);
                    setOpening(cPassengerRear, vehicle[cStatePassengerRear]);
                    setOpening(cRearTrunk, vehicle[cStateRearTrunk]);
                    setOpening(cFrontTrunk, vehicle[cStateFrontTrunk]);
                    setOpening(cDriverFrontWindow, vehicle[cStateDriverFrontWindow]);
                    setOpening(cPassengerFrontWindow, vehicle[cStatePassengerFrontWindow]);
                    setOpening(cDriverRearWindow, vehicle[cStateDriverRearWindow]);
                    setOpening(cPassengerRearWindow, vehicle[cStatePassengerRearWindow]);
                }

                // record the values a confirmation keeps
                apply();
                // wasPluggedIn was taken before any field changed, so alert compares the charging
                // state from before this document with the one after it. apply first copies the
                // new values into pending. The derived appliance fields change only when derive
                // next runs.
                return alert(wasPluggedIn);
            }
        }

        /// <summary>
        /// Records one flat value set, off the aggregated data stream.
        /// </summary>
        /// <remarks>
        /// The flat shape carries every value by measurement name, with no
        /// sections to walk.
        /// </remarks>
        /// <param name="values">The flat value set, by measurement name.</param>
        /// <param name="read">The time of the first datum, or null if none.</param>
        /// <returns>The alert raised by the change, if any.</returns>
        internal string enter(JObject values, DateTime? read)
        {
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} enter {1} {2}", ID, values?.Count, read));

            if (values == null)
            {
                return null;
            }

            string alertName;
            lock (stateLock)
            {
                // state, from a fresh reading
                bool? wasPluggedIn = isPluggedIn;
                // A null read time means the values count as read now.
                DateTime time = read.HasValue ? read.Value : DateTime.Now;
                // lastStream only moves forward, so a value set that arrives late with an older
                // read time doesn't move it back.
                if (time > lastStream)
                {
                    setLastStream(time);
                }
                // A reading less than two minutes old marks the vehicle online; older readings
                // leave state as it was. A read time in the future also passes this test.
                if (DateTime.Now - time < TimeSpan.FromMinutes(2))
                {
                    setState(cOnline);
                }

                // Properties are handled in document order, and unknown names are ignored. Each
                // case keeps the stored value when the token gives nothing, unless noted.
                foreach (JProperty property in values.Properties())
                {
                    JToken token = property.Value;
                    switch (property.Name)
                    {
                        case cBatteryLevel:
                            int? level = whole(token);
                            setBatteryLevel(level.HasValue ? level : batteryLevel);
                            break;

                        // This name only fills a battery level that is still unknown. If both
                        // names come in one set, the cBatteryLevel value stands in either order,
                        // as long as it parses.
                        case cBatteryLevelSoc:
                            if (batteryLevel == null)
                            {
                                setBatteryLevel(whole(token));
                            }
                            break;

                        case cRange:
                            double? range = num(token);
                            setRangeMiles(range.HasValue ? range : rangeMiles);
                            break;

                        // Like the battery fallback above, this range only fills a range that is
                        // still unknown.
                        case cRangeIdeal:
                            if (rangeMiles == null)
                            {
                                setRangeMiles(num(token));
                            }
                            break;

                        case cChargingState:
                            // enumText strips the cChargingState prefix when the text carries one,
                            // so the stored charging state is the bare name that isCharging and
                            // statusOf compare.
                            string chargeText = enumText(token, cChargingState);
                            if (chargeText != null)
                            {
                                setChargingState(chargeText);
                            }
                            break;

                        case cChargeLimitSoc:
                            int? limit = whole(token);
                            setChargeLimit(limit.HasValue ? limit : chargeLimit);
                            break;

                        case cChargeCurrent:
                            int? amps = whole(token);
                            setChargeAmps(amps.HasValue ? amps : chargeAmps);
                            break;

                        case cChargeCurrentMax:
                            int? ampsMax = whole(token);
                            setChargeAmpsMax(ampsMax.HasValue ? ampsMax : chargeAmpsMax);
                            break;

                        // Both names feed chargerKw. A cPower value updates it only when it is
                        // positive, so zero or negative readings keep the last charger power; a
                        // cChargerPower value is taken as is, including zero.
                        case cPower:
                        case cChargerPower:
                            double? power = num(token);
                            if (power.HasValue && (power.Value > 0d
                                || property.Name == cChargerPower))
                            {
                                setChargerKw(power);
                            }
                            break;

                        case cEstHours:
                            double? hours = num(token);
                            if (hours.HasValue)
                            {
                                // Hours become minutes: 1.5 gives 90. An absent value keeps the
                                // previous estimate.
                                setMinutesToFull(hours.Value * 60d);
                            }
                            break;

                        case cPortDoor:
                            bool? port = flag(token);
                            setPortOpen(port.HasValue ? port : portOpen);
                            break;

                        case cLocked:
                            bool? lockState = flag(token);
                            setLocked(lockState.HasValue ? lockState : locked);
                            break;

                        case cSentryMode:
                            // Any sentry name other than cOff, compared without case, counts as
                            // on.
                            string sentry = enumText(token, cSentryModePrefix);
                            if (sentry != null)
                            {
                                setSentryOn(!sentry.Equals(cOff,
                                    StringComparison.OrdinalIgnoreCase));
                            }
                            break;

                        case cCabinHeat:
                            // The climate switch counts as on for any cabin-heat name other than
                            // cOff, compared without case.
                            string heat = enumText(token, cCabinHeatPrefix);
                            if (heat != null)
                            {
                                setClimateOn(!heat.Equals(cOff,
                                    StringComparison.OrdinalIgnoreCase));
                            }
                            break;

                        case cSetTemp:
                            double? target = num(token);
                            setSetC(target.HasValue ? target : setC);
                            break;

                        case cCarInside:
                            double? inside = num(token);
                            setInsideC(inside.HasValue ? inside : insideC);
                            break;

                        case cCarOutside:
                            double? outside = num(token);
                            setOutsideC(outside.HasValue ? outside : outsideC);
                            break;

                        case cOdometer:
                            double? odometer = num(token);
                            setOdometerMiles(odometer.HasValue ? odometer : odometerMiles);
                            break;

                        case cCarType:
                            string vehicleName = text(token);
                            if (vehicleName != null)
                            {
                                Name = vehicleName;
                            }
                            break;

                        case cCarVersion:
                            string version = text(token);
                            if (version != null)
                            {
                                FirmwareVersion = version.Split(' ')[0];
                            }
                            break;

                        case cDistanceUnit:
                            string distanceUnit = text(token);
                            if (distanceUnit != null)
                            {
                                // Metric when the text contains cKilometers anywhere, ignoring
                                // case; the document overload tests for a leading cKmUnit instead.
                                setMetric(distanceUnit.IndexOf(cKilometers,
                                    StringComparison.OrdinalIgnoreCase) >= 0);
                            }
                            break;

                        case cTemperatureUnit:
                            string temperatureUnit = text(token);
                            if (temperatureUnit != null)
                            {
                                // Celsius when the text contains cCelsiusName anywhere, ignoring
                                // case; the document overload needs an exact match with cUnitC.
                                setCelsius(temperatureUnit.IndexOf(cCelsiusName,
                                    StringComparison.OrdinalIgnoreCase) >= 0);
                            }
                            break;

                        case cDoorState:
                            // The door readings arrive as one nested object, and a value that
                            // isn't an object is skipped. The windows come under separate names
                            // below.
                            JObject doorState = token as JObject;
                            if (doorState == null)
                            {
                                break;
                            }
                            setOpening(cDriverFront, doorState[cDoorDriverFront]);
                            setOpening(cPassengerFront, doorState[cDoorPassengerFront]);
                            setOpening(cDriverRear, doorState[cDoorDriverRear]);
                            setOpening(cPassengerRear, doorState[cDoorPassengerRear]);
                            setOpening(cRearTrunk, doorState[cDoorRearTrunk]);
                            setOpening(cFrontTrunk, doorState[cDoorFrontTrunk]);
                            break;

                        // Each window reading is a single value, passed straight to setOpening.
                        case cStreamDriverFrontWindow:
                            setOpening(cDriverFrontWindow, token);
                            break;

                        case cStreamPassengerFrontWindow:
                            setOpening(cPassengerFrontWindow, token);
                            break;

                        case cStreamDriverRearWindow:
                            setOpening(cDriverRearWindow, token);
                            break;

                        case cStreamPassengerRearWindow:
                            setOpening(cPassengerRearWindow, token);
                            break;
                    }
                }

                // record the values a confirmation keeps
                apply();
                // As in the document overload, wasPluggedIn predates this value set; the alert
                // name is kept here and returned after the lock is released.
                alertName = alert(wasPluggedIn);
            }
            // Null when the plug state didn't change or was not yet known.
            return alertName;
        }

        /// <summary>
        /// Records whether a door or window is open, off one reading's value.
        /// </summary>
        /// <param name="name">The opening.</param>
        /// <param name="token">The reading's value.</param>
        private void setOpening(string name, JToken token)
        {
            onConsole?.Invoke("Tesla.Vehicle:" + ID + " setOpening " + name);

            // a missing or unknown reading
            if (token == null || token.Type == JTokenType.Null)
            {
                // A JSON null or absent token leaves the opening's earlier state, as does a token
                // that text can't read.
                return;
            }

            // text returns null for non-values such as objects and arrays, and for empty strings.
            string word = text(token);
            if (word == null)
            {
                return;
            }

            // numbers and switch words both count
            double? number = num(token);
            bool isOpen;
            // A number wins first: 0 is closed, and any other number is open.
            if (number.HasValue)
            {
                isOpen = number.Value != 0d;
            }
            else if (word.Equals(cOpen, StringComparison.OrdinalIgnoreCase))
            {
                isOpen = true;
            }
            else if (word.Equals(cClosed, StringComparison.OrdinalIgnoreCase))
            {
                isOpen = false;
            }
            else
            {
                // Any other word counts as open unless it contains cClosedPart, ignoring case.
                isOpen = word.IndexOf(cClosedPart, StringComparison.OrdinalIgnoreCase) < 0;
            }

            // The entry is created the first time an opening is seen and never removed, so an
            // opening keeps showing its last reported state.
            openings[name] = isOpen;
        }

        /// <summary>
        /// The alert raised by a change in the plug-in state.
        /// </summary>
        /// <param name="wasPluggedIn">The plug-in state before the change, if known.</param>
        /// <returns>The alert name, or null if nothing changed.</returns>
        private string alert(bool? wasPluggedIn)
        {
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} alert {1}", ID, wasPluggedIn));
            string alertName = null;

            bool? pluggedIn = isPluggedIn;
            // An alert needs a known state before and after that differ, and _pluggedInKnown must
            // already be set by an earlier call. For example, a first stopped state gives no alert
            // but sets the flag; a later disconnected text gives was true, now false, so
            // cUnplugged.
            if (_pluggedInKnown && wasPluggedIn.HasValue && pluggedIn.HasValue
                && wasPluggedIn.Value != pluggedIn.Value)
            {
                alertName = pluggedIn.Value ? cPluggedIn : cUnplugged;
            }
            if (pluggedIn.HasValue)
            {
                // Set once and never cleared.
                _pluggedInKnown = true;
            }

            if (alertName != null)
            {
                // lastAlert and lastAlertTime change only when an alert is raised.
                lastAlert = alertName;
                lastAlertTime = DateTime.Now;
            }
            return alertName;
        }

        /// <summary>
        /// Derives the generic appliance properties from the vehicle state.
        /// </summary>
        public void derive()
        {
            onConsole?.Invoke("Tesla.Vehicle:" + ID + " derive");

            lock (stateLock)
            {
                // reachability
                bool offline = !isReachable || state == cOffline;
                // The vehicle counts as offline when it is unreachable or when state equals
                // cOffline; an asleep vehicle still counts as available.
                isAvailable = !offline;
                isOn = !offline;
                if (!offline)
                {
                    lastSeen = DateTime.Now;
                }

                // status
                if (offline)
                {
                    // Status is chosen in priority order: offline; charging (running); complete
                    // (finished); plugged in but not charging (paused); no state yet (unknown);
                    // otherwise idle. For example, a plugged-in car with a stopped charge shows
                    // paused.
                    status = SOLNOTECApplianceStatus.offline;
                }
                else if (isCharging)
                {
                    status = SOLNOTECApplianceStatus.running;
                }
                else if (chargingState == cComplete)
                {
                    status = SOLNOTECApplianceStatus.finished;
                }
                else if (isPluggedIn == true)
                {
                    status = SOLNOTECApplianceStatus.paused;
                }
                else if (state.Length == 0)
                {
                    status = SOLNOTECApplianceStatus.unknown;
                }
                else
                {
                    status = SOLNOTECApplianceStatus.idle;
                }

                // status text
                statusText = statusOf(offline);

                // charging
                stage = !batteryLevel.HasValue ? String.Empty : string.Format(
                    "Charge {0}%{1}", batteryLevel.Value,
                    rangeMiles.HasValue ? " with range " + miles(rangeMiles.Value, 0) : String.Empty);
                // The timer counts only while charging: 45.5 minutes gives 2730 seconds, otherwise
                // 0. The stage line above reads like Charge 80% with range 250 mi, or is empty
                // without a battery level.
                secondsRemaining = isCharging && minutesToFull.HasValue ?
                    (long)(minutesToFull.Value * 60d) : 0;

                // open doors
                isDoorOpen = doors.Any(x => open(x));

                // temperature, in the display unit
                isCelsius = celsius;
                // insideC is converted with fromCelsius and rounded to one decimal, and with no
                // reading the temperature is 0. Only the doors array counts toward isDoorOpen
                // above, so open windows don't set it.
                temperature = !insideC.HasValue ? 0d :
                    Math.Round(fromCelsius(insideC.Value), 1);

                // start while plugged in and not charging; stop while charging
                // or while the plug state is unknown
                canStart = !offline && isPluggedIn != false && !isCharging;
                // The resulting permissions: plugged in and not charging allows only start;
                // charging allows only stop; an unknown plug state allows both; unplugged allows
                // neither. All are false while offline.
                canStop = !offline && (isCharging || !isPluggedIn.HasValue);
                canControl = !offline;

                // the switch settings
                flag(sLock, locked);
                // An unknown switch state shows as off.
                flag(sClimate, climateOn);
                flag(sSentry, sentryOn);
                flag(sPort, portOpen);

                SOLNOTECApplianceSetting limit = settings.First(x => x.id == sLimit);
                // Floored at 50, so the maximum never drops below the setting's minimum of 50; the
                // reported limit replaces the value only when it is known.
                limit.max = Math.Max(50, chargeLimitMax);
                if (chargeLimit.HasValue)
                {
                    limit.value = chargeLimit.Value;
                }

                SOLNOTECApplianceSetting amps = settings.First(x => x.id == sAmps);
                // A lifted comparison: a null or non-positive maximum falls back to 48.
                amps.max = chargeAmpsMax > 0 ? chargeAmpsMax.Value : 48;
                if (chargeAmps.HasValue)
                {
                    amps.value = chargeAmps.Value;
                }

                SOLNOTECApplianceSetting temp = settings.First(x => x.id == sTemp);
                // In Celsius the setting moves in half degrees, matching toCelsius's rounding; in
                // Fahrenheit it moves in whole degrees.
                temp.units = celsius ? cCelsius : cFahrenheit;
                temp.step = celsius ? 0.5 : 1d;
                // The bounds come from the vehicle's allowed range: 15 and 28 °C give 59 and 82.4,
                // shown as 59 and 82 in Fahrenheit.
                temp.min = Math.Round(fromCelsius(minC));
                temp.max = Math.Round(fromCelsius(maxC));
                if (setC.HasValue)
                {
                    // In Fahrenheit the stored target is shown whole: 21.5 °C is 70.7, shown as
                    // 71.
                    temp.value = celsius ? setC.Value : Math.Round(fromCelsius(setC.Value));
                }

                // controls work only while the vehicle is reachable
                foreach (SOLNOTECApplianceSetting setting in settings)
                {
                    // Every setting and command is disabled while offline and enabled again on the
                    // next derive that finds the vehicle reachable.
                    setting.enabled = !offline;
                }
                foreach (SOLNOTECApplianceCommand command in commands)
                {
                    command.enabled = !offline;
                }

                // details is rebuilt from scratch on every derive.
                details = charging();
            }
        }

        /// <summary>
        /// Sets a setting switch from the vehicle state.
        /// </summary>
        /// <param name="id">The setting's id.</param>
        /// <param name="on">The vehicle's switch state, or null if unknown.</param>
        private void flag(string id, bool? on)
        {
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} flag {1} = {2}", ID, id, on));
            // First throws if the id has no setting; derive calls this only with the four switch
            // ids from the constructor.
            settings.First(x => x.id == id).isOn = on.GetValueOrDefault();
        }

        /// <summary>
        /// The status text.
        /// </summary>
        /// <param name="offline">True if remote commands are not processed.</param>
        private string statusOf(bool offline)
        {
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} statusOf {1}", ID, offline));

            if (offline)
            {
                // Offline wins over any charging state.
                return cTitleOffline;
            }

            // Charging states take precedence over the vehicle state; the comparisons are exact
            // and case-sensitive.
            switch (chargingState)
            {
                case cCharging:
                    return cCharging;
                case cStarting:
                    return cTitleStarting;
                case cComplete:
                    return cTitleComplete;
                case cStopped:
                    // A stopped charge reads as Plugged In.
                    return cPluggedIn;
                case cNoPower:
                    return cTitleNoPower;
            }
            // Without a matching charging state, the text depends on state alone, and any other
            // state gives the unknown title.
            return state == cAsleep ? cTitleAsleep
                 : state == cOnline ? cTitleOnline
                 : cTitleUnknown;
        }

        /// <summary>
        /// The charging details, beside the state.
        /// </summary>
        private List<string> charging()
        {
            onConsole?.Invoke("Tesla.Vehicle:" + ID + " charging");

            // localization
            CultureInfo culture = CultureInfo.InvariantCulture;
            // Lines are added in a fixed order: charge rate, limit, outside temperature, cabin,
            // open openings, odometer, software. Each line appears only when its value is known.
            List<string> lines = new List<string>();

            // the charge rate
            if (isCharging && chargerKw.HasValue)
            {
                // Shown only while charging with a known power: 7.2 kW with 32 amps gives Charging
                // at 7.2 kW and 32 amps, and 11 kW alone shows as Charging at 11 kW.
                lines.Add("Charging at " + chargerKw.Value.ToString("0.##", culture)
                    + " kW" + (chargeAmps.HasValue ?
                        string.Format(" and {0} amps", chargeAmps.Value) : String.Empty));
            }

            // the charge limit
            if (chargeLimit.HasValue)
            {
                // Uses the reported limit, or the value last requested through signal.
                lines.Add(string.Format("Charge limit {0}%", chargeLimit.Value));
            }

            // the temperatures
            if (outsideC.HasValue)
            {
                lines.Add("Outside " + temperatureOf(outsideC.Value));
            }
            if (setC.HasValue)
            {
                // The cabin line shows the target, not the inside temperature, and an unknown
                // climate state reads as off.
                lines.Add("Cabin " + (climateOn == true ? cOn : cOff) +
                         " at " + temperatureOf(setC.Value));
            }

            // the open doors and windows
            List<string> open = openings.Where(x => x.Value).Select(x => x.Key).ToList();
            if (open.Count > 0)
            {
                // Lists every opening reported open, windows included, in the dictionary's
                // enumeration order.
                lines.Add("Open: " + string.Join(", ", open));
            }

            // the odometer
            if (odometerMiles.HasValue)
            {
                // Whole miles or kilometers, by the metric flag.
                lines.Add("Odometer " + miles(odometerMiles.Value, 0));
            }

            // the firmware version
            if (!String.IsNullOrEmpty(FirmwareVersion))
            {
                // The firmware text is the part before the first space, as stored by the enter
                // overloads.
                lines.Add("Software " + FirmwareVersion);
            }
            return lines;
        }

        /// <summary>
        /// A distance, in miles or kilometers.
        /// </summary>
        /// <param name="distance">The distance, in miles.</param>
        /// <param name="digits">The precision, in digits.</param>
        private string miles(double distance, int digits)
        {
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} miles {1}", ID, distance));
            CultureInfo culture = CultureInfo.InvariantCulture;
            if (!metric)
            {
                // A digits value of 0 gives whole units; any other value gives at most one
                // decimal.
                return distance.ToString(digits == 0 ? "0" : "0.#", culture) + " mi";
            }
            // Kilometers are derived from the stored miles: 250 mi gives 402.336, shown as 402 km.
            return (distance * 1.609344).ToString(digits == 0 ? "0" : "0.#", culture) + " km";
        }

        /// <summary>
        /// A temperature, in the display unit.
        /// </summary>
        /// <param name="value">The temperature, in Celsius.</param>
        /// <returns>The temperature, in the display unit.</returns>
        private double fromCelsius(double value)
        {
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} fromCelsius {1}", ID, value));
            // With celsius false, 21.5 gives 70.7; with celsius true the value passes through.
            return celsius ? value : value * 9d / 5d + 32d;
        }

        /// <summary>
        /// A temperature, as text in the display unit.
        /// </summary>
        /// <param name="value">The temperature, in Celsius.</param>
        private string temperatureOf(double value)
        {
            onConsole?.Invoke(string.Format(
                "Tesla.Vehicle:{0} temperatureOf {1}", ID, value));
            CultureInfo culture = CultureInfo.InvariantCulture;
            double shown = fromCelsius(value);
            // Fahrenheit is shown whole and Celsius with up to two decimals: 21.5 shows as 71 in
            // Fahrenheit or as 21.5 in Celsius.
            return shown.ToString(celsius ? "0.##" : "0", culture) + " " +
                   (celsius ? cUnitC : cUnitF);
        }

        #endregion

        #region Value extraction

        /// <summary>
        /// A token, as a number.
        /// </summary>
        /// <param name="token">The value.</param>
        public static double? num(JToken token)
        {
            // Callers treat a null result as no reading and keep their stored value.
            return SOLNOTECJson.number(token, false);
        }

        /// <summary>
        /// A token, as a whole number.
        /// </summary>
        /// <param name="token">The value.</param>
        public static int? whole(JToken token)
        {
            double? value = num(token);
            // Values whose magnitude is not below int.MaxValue, and NaN, give null; others are
            // rounded half to even, so 2.5 gives 2 and 80.6 gives 81.
            return value.HasValue && Math.Abs(value.Value) < int.MaxValue ?
                (int?)Math.Round(value.Value) : null;
        }

        /// <summary>
        /// A token, as a switch state.
        /// </summary>
        /// <param name="token">The value.</param>
        /// <returns>The switch state, or null if it is unknown.</returns>
        public static bool? flag(JToken token)
        {
            JValue value = token as JValue;
            // Objects, arrays and JSON nulls have no switch state.
            if (value == null || value.Value == null)
            {
                return null;
            }
            if (value.Type == JTokenType.Boolean)
            {
                // Booleans are taken directly.
                return (bool)value;
            }

            // Numbers come next: 0 is false, and anything else is true.
            double? number = num(token);
            if (number.HasValue)
            {
                return number.Value != 0d;
            }

            string word = text(token);
            if (word == null)
            {
                return null;
            }
            // Only the open and closed words are recognised, ignoring case; other text gives null,
            // so callers keep their previous state.
            if (word.Equals(cOpen, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (word.Equals(cClosed, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return null;
        }

        /// <summary>
        /// A token, as text.
        /// </summary>
        /// <param name="token">The value.</param>
        public static string text(JToken token)
        {
            // text only
            if (!(token is JValue))
            {
                // Objects and arrays give null rather than their serialized text.
                return null;
            }
            string value = SOLNOTECJson.text(token, null, true);
            // An empty result also becomes null, so callers test a single null case for absent or
            // blank text.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// A token, as the name inside an enumeration message.
        /// </summary>
        /// <param name="token">The value.</param>
        /// <param name="prefix">The enumeration prefix, such as ChargeState.</param>
        /// <returns>The name, without the prefix, or null if there is none.</returns>
        public static string enumText(JToken token, string prefix)
        {
            string value = text(token);
            if (value == null)
            {
                return null;
            }
            // The prefix test is case-sensitive. With prefix Abc, AbcDef gives Def, while Abc
            // alone, or text without the prefix, comes back unchanged.
            return value.StartsWith(prefix, StringComparison.Ordinal) &&
                value.Length > prefix.Length ? value.Substring(prefix.Length) : value;
        }

        /// <summary>
        /// Reads whether a door is open.
        /// </summary>
        /// <param name="name">The opening.</param>
        private bool open(string name)
        {
            // the reports, as set by the data stream
            return openings.ContainsKey(name) && openings[name];
        }

        #endregion
    }
}
