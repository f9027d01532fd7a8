/*
 * Shared enums for driver configuration and module state. AccMode and AccConnectConfig are bit
 * flags meant to be combined, while BluetoothType and CrashState each name a single value.
 */
using System;
using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.CrashRemote;
using System.Net.NetworkInformation;

namespace OBRELIA.Obdario.NetManager.Driver
{
    [Flags]
    public enum AccMode : byte
    {
        ConnectOnLogEntryNumber = 1,
        ConnectOnInterval = 2,
        Connectable = 8,
        ConnectableAndVisible = 16,
    }

    [Flags]
    public enum AccConnectConfig
    {
        OnCrashActive = 1,
        OnCrashPassive = 2,
        OnPowerOn = 4,
        OnDriverChanged = 8,
        OnSeat = 16,
        OnPowerFail = 32,
        OnEventPin1 = 64,
        OnEventPin2 = 128,
        /// <summary>
        /// Values jump from 128 to 4096, so bits 256 to 2048 carry no named flag.
        /// </summary>
        OnCrashReset = 4096,
        OnLogin = 8192,
        OnLogoff = 16384,
        OnHandover = 32768
    }

    public enum BluetoothType
    {
        Active = 0,
        Passive = 1,
        Unknown = 2
    }

    public enum CrashState
    {
        NoCrash = 0,
        PassiveCrash = 1,
        ActiveCrash = 2
    }

}
