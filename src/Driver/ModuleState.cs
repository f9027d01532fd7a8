using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using OBRELIA.Obdario.CrashRemote.V6;
using OBRELIA.Obdario.Hybrid;

namespace OBRELIA.Obdario.NetManager.Driver
{
    /// <summary>
    /// State of a Crash Remote connection.
    /// </summary>
    public class ConnectionReadyEventArgs : EventArgs
    {
        /// <summary>
        /// Only this assembly can create it, and the internal setters fill it in afterwards.
        /// </summary>
        internal ConnectionReadyEventArgs()
        {
        }

        /// <summary>
        /// Proxy must be set first, because this property and the module address, type and version
        /// read through it.
        /// </summary>
        public virtual CrashRemote.IoControllerConnection Connection => Proxy.Connection;

        /// <summary>
        /// Gets the corresponding ConnectionProxy.
        /// </summary>
        public ConnectionProxy Proxy { get; internal set; }

        public ModuleAddress RemoteAddress { get; internal set; }
        internal V6GetInfoResponse V6WifiSignature { get; set; }

        /// <summary>
        /// Null when no V6 info response was stored.
        /// </summary>
        public PhysicalAddress CurrentAccessPointMacAddress
        {
            get { return V6WifiSignature?.CurrentAccessPoint; }
        }

        public int? CurrentAccessPointSignalStrengthInDb
        {
            get { return V6WifiSignature?.CurrentAccessPointSignalStrengthInDb; }
        }

        /// <summary>
        /// Gets a value indicating whether the bootloader was still active when building up the connection.
        /// </summary>
        public bool IsBootloaderActive { get; internal set; }

        /// <summary>
        /// Gets the detected type of the bootloader (if any).
        /// </summary>
        public BootloaderType DetectedBootloader { get; internal set; }

        #region Software/Hardware version

        public virtual uint ModuleAddress => Connection.ModuleAddress;
        public virtual byte ModuleType => Connection.HybridType;
        public virtual byte ModuleVersion => Connection.HybridVersion;
        public virtual bool ModuleSupportsGpsLog { get; internal set; }

        #endregion

        #region Detailes from MEKM

        /// <summary>
        /// The name of the module stored in MEKM.
        /// </summary>
        internal string MekmModuleName { get; set; }
        /// <summary>
        /// Additional icons shown behind the module in MEKM.
        /// </summary>
        internal IEnumerable<string> MekmStatusIcons { get; set; }
        /// <summary>
        /// Current keyfob (if any) as identified by the driver.
        /// </summary>
        public long? DriverTransponder { get; set; }
        /// <summary>
        /// Current personal transponder's person name (if any, and if <see cref="DriverTransponder"/> is found).
        /// </summary>
        internal virtual string DriverPersonName { get; set; }
        /// <summary>
        /// The master entry as identified by MEKM.
        /// </summary>
        internal MekmMasterEntry MekmMasterEntry { get; set; }
        /// <summary>
        /// These read through MekmMasterEntry, which must be set before use.
        /// </summary>
        public virtual int DbId => MekmMasterEntry.MekmDbId;
        public virtual int UpdateNr => MekmMasterEntry.UpdateNr;
        public DateTime? UpdateTimestamp => MekmMasterEntry.UpdateTimestamp;

        #endregion

        #region SmartLock specific

        public uint? SmartLockSerialNumber { get; internal set; }

        #endregion

        public bool FlashedSuccessfully { get; set; }

        #region Crash Remote specific
        internal virtual GetExtendedModuleStatusResponse ExtendedStatus { get; set; }


        /// <summary>
        /// Gets a date describing the most current log event stored in Crash Remote.
        /// </summary>
        public DateTime? CrashLogTime { get; set; }
        internal int? CrashLogPos { get; set; }
        /// <summary>
        /// Gets a value if the crash remote is set to active or passive crash state.
        /// </summary>
        internal bool? IsCrashActive { get; set; }
        #endregion

        public override string ToString()
        {
            // A null serial number prints as empty.
            return $"MekmMasterEntry: {MekmMasterEntry}, " +
                   $"RemoteAddress: {RemoteAddress}, SmartLockSerialNumber: {SmartLockSerialNumber:X4}";
        }
    }
}
