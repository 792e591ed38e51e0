/*
 * The base of a driver: the callbacks it raises towards the host and the state it reports.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A driver that reaches its devices through a service.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        /// <summary>Diagnostic text.</summary>
        public Action<string> onConsole;
        /// <summary>An exception, with the place it was caught.</summary>
        public Action<string, Exception> onException;
        /// <summary>A problem the host should show.</summary>
        public Action<string> onError;
        /// <summary>A device seen for the first time.</summary>
        public Action<SOLNOTECApplianceDevice> onAdd;
        /// <summary>A device whose values changed.</summary>
        public Action<SOLNOTECApplianceDevice> onUpdate;
        /// <summary>Discovery starts.</summary>
        public Action onBegin;
        /// <summary>Discovery ends.</summary>
        public Action onEnd;
        /// <summary>The service refused the token, or none was given.</summary>
        public Action onInvalidToken;

        /// <summary>The address of the service.</summary>
        public string Address { get; set; } = String.Empty;
        /// <summary>Seconds between polls; zero polls never.</summary>
        public int pollingSeconds { get; set; }
        /// <summary>The driver has been linked to the service.</summary>
        public bool isLinked { get; set; }
        /// <summary>The service answered the last request.</summary>
        public bool isOnline { get; set; }

        /// <summary>
        /// Winds the driver up.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
