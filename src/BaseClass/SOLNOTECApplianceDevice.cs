/*
 * The generic appliance a driver shows the host: its identity, status, settings, commands,
 * alerts and details, and the requests the host can make of it.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The status of an appliance.
    /// </summary>
    public enum SOLNOTECApplianceStatus
    {
        unknown,
        offline,
        idle,
        running,
        paused,
        finished
    }

    /// <summary>
    /// A setting of an appliance: a switch, or a number within bounds.
    /// </summary>
    public class SOLNOTECApplianceSetting
    {
        public string id;
        public string name;
        public bool enabled;
        public bool isOn;
        public bool isNumber;
        public double value;
        public double min;
        public double max;
        public double step;
        public string units;
    }

    /// <summary>
    /// A command an appliance runs.
    /// </summary>
    public class SOLNOTECApplianceCommand
    {
        public string id;
        public string name;
        public bool enabled;
    }

    /// <summary>
    /// An appliance, as the host shows it.
    /// </summary>
    public class SOLNOTECApplianceDevice
    {
        /// <summary>Diagnostic text.</summary>
        public Action<string> onConsole;

        public string ID { get; set; } = String.Empty;
        public string SerialNumber { get; set; } = String.Empty;
        public string Name { get; set; } = String.Empty;
        public string Manufacturer { get; set; } = String.Empty;
        public string Model { get; set; } = String.Empty;
        public string FirmwareVersion { get; set; } = String.Empty;
        public string applianceType { get; set; } = String.Empty;

        public SOLNOTECApplianceStatus status { get; set; }
        public string statusText { get; set; } = String.Empty;
        public bool isAvailable { get; set; }
        public bool isOn { get; set; }
        public DateTime lastSeen { get; set; }

        public bool hasStage { get; set; }
        public string stage { get; set; } = String.Empty;
        public bool hasTimer { get; set; }
        public long secondsRemaining { get; set; }
        public bool hasDoor { get; set; }
        public bool isDoorOpen { get; set; }
        public bool hasTemperature { get; set; }
        public double temperature { get; set; }
        public bool isCelsius { get; set; }
        public bool hasStart { get; set; }
        public bool canStart { get; set; }
        public bool hasStop { get; set; }
        public bool canStop { get; set; }
        public bool canControl { get; set; }

        /// <summary>The names of the alerts the appliance raises.</summary>
        public List<string> alerts { get; set; } = new List<string>();
        public string lastAlert { get; set; } = String.Empty;
        public DateTime lastAlertTime { get; set; }

        /// <summary>Lines of text that describe the appliance now.</summary>
        public List<string> details { get; set; } = new List<string>();
        public List<SOLNOTECApplianceSetting> settings { get; set; } = new List<SOLNOTECApplianceSetting>();
        public List<SOLNOTECApplianceCommand> commands { get; set; } = new List<SOLNOTECApplianceCommand>();

        /// <summary>Starts the appliance.</summary>
        public virtual void setStart()
        {
        }

        /// <summary>Stops the appliance.</summary>
        public virtual void setStop()
        {
        }

        /// <summary>Runs one of the appliance's commands.</summary>
        public virtual void setCommand(string id)
        {
        }

        /// <summary>Switches one of the appliance's settings.</summary>
        public virtual void setSetting(string id, bool on)
        {
        }

        /// <summary>Sets one of the appliance's number settings.</summary>
        public virtual void setSettingValue(string id, double value)
        {
        }
    }
}
