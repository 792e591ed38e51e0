/*
 * The names TeslaVehicle reads and shows: the field names of the vehicle data document and of the
 * streamed values, as the cloud API sends them, and the words the appliance displays.
 */
namespace SOLNOTEC.Devices
{
    public partial class TeslaVehicle
    {
        #region Vehicle states

        public const string cOnline = "online";
        public const string cAsleep = "asleep";
        public const string cOffline = "offline";

        #endregion

        #region Charging states, without the streamed prefix

        public const string cCharging = "Charging";
        public const string cComplete = "Complete";
        public const string cStopped = "Stopped";
        public const string cDisconnected = "Disconnected";
        public const string cStarting = "Starting";
        public const string cNoPower = "NoPower";

        #endregion

        #region Status texts

        public const string cTitleOnline = "Online";
        public const string cTitleAsleep = "Asleep";
        public const string cTitleOffline = "Offline";
        public const string cTitleUnknown = "Unknown";
        public const string cTitleStarting = "Starting to Charge";
        public const string cTitleComplete = "Charge Complete";
        public const string cTitleNoPower = "No Power";

        #endregion

        #region Display words

        public const string cOn = "On";
        public const string cOff = "Off";
        public const string cOpen = "Open";
        public const string cClosed = "Closed";
        /// <summary>Part of every closed reading, such as WindowStateClosed.</summary>
        public const string cClosedPart = "Closed";
        public const string cPercent = "%";
        public const string cAmps = "A";
        public const string cCelsius = "°C";
        public const string cFahrenheit = "°F";
        public const string cUnitC = "C";
        public const string cUnitF = "F";
        /// <summary>The start of the document's distance unit, such as km/hr.</summary>
        public const string cKmUnit = "km";

        #endregion

        #region Openings

        public const string cDriverFront = "Driver Door";
        public const string cPassengerFront = "Passenger Door";
        public const string cDriverRear = "Driver Rear Door";
        public const string cPassengerRear = "Passenger Rear Door";
        public const string cRearTrunk = "Trunk";
        public const string cFrontTrunk = "Frunk";
        public const string cDriverFrontWindow = "Driver Window";
        public const string cPassengerFrontWindow = "Passenger Window";
        public const string cDriverRearWindow = "Driver Rear Window";
        public const string cPassengerRearWindow = "Passenger Rear Window";

        #endregion

        #region Vehicle data document fields

        public const string cStateDriverFront = "df";
        public const string cStatePassengerFront = "pf";
        public const string cStateDriverRear = "dr";
        public const string cStatePassengerRear = "pr";
        public const string cStateRearTrunk = "rt";
        public const string cStateFrontTrunk = "ft";
        public const string cStateDriverFrontWindow = "fd_window";
        public const string cStatePassengerFrontWindow = "fp_window";
        public const string cStateDriverRearWindow = "rd_window";
        public const string cStatePassengerRearWindow = "rp_window";

        #endregion

        #region Streamed value names

        public const string cBatteryLevel = "BatteryLevel";
        public const string cBatteryLevelSoc = "Soc";
        public const string cRange = "RatedRange";
        public const string cRangeIdeal = "IdealBatteryRange";
        /// <summary>The name of the charging state, and the prefix of its values.</summary>
        public const string cChargingState = "DetailedChargeState";
        public const string cChargeLimitSoc = "ChargeLimitSoc";
        public const string cChargeCurrent = "ChargeCurrentRequest";
        public const string cChargeCurrentMax = "ChargeCurrentRequestMax";
        public const string cPower = "DCChargingPower";
        public const string cChargerPower = "ACChargingPower";
        public const string cEstHours = "EstimatedHoursToChargeTermination";
        public const string cPortDoor = "ChargePortDoorOpen";
        /// <summary>The lock's streamed name, and the lock setting's name.</summary>
        public const string cLocked = "Locked";
        public const string cSentryMode = "SentryMode";
        public const string cSentryModePrefix = "SentryModeState";
        public const string cCabinHeat = "HvacPower";
        public const string cCabinHeatPrefix = "HvacPowerState";
        public const string cSetTemp = "HvacLeftTemperatureRequest";
        public const string cCarInside = "InsideTemp";
        public const string cCarOutside = "OutsideTemp";
        public const string cOdometer = "Odometer";
        public const string cCarType = "VehicleName";
        public const string cCarVersion = "Version";
        public const string cDistanceUnit = "SettingDistanceUnit";
        public const string cKilometers = "Kilometers";
        public const string cTemperatureUnit = "SettingTemperatureUnit";
        public const string cCelsiusName = "Celsius";
        public const string cDoorState = "DoorState";
        public const string cDoorDriverFront = "DriverFront";
        public const string cDoorPassengerFront = "PassengerFront";
        public const string cDoorDriverRear = "DriverRear";
        public const string cDoorPassengerRear = "PassengerRear";
        public const string cDoorRearTrunk = "TrunkRear";
        public const string cDoorFrontTrunk = "TrunkFront";
        public const string cStreamDriverFrontWindow = "FdWindow";
        public const string cStreamPassengerFrontWindow = "FpWindow";
        public const string cStreamDriverRearWindow = "RdWindow";
        public const string cStreamPassengerRearWindow = "RpWindow";

        #endregion
    }
}
