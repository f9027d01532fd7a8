/*
 * Bit flags naming orders. Each value is a distinct power of two, so several orders combine with
 * bitwise OR, and None means no order at all.
 */
using System;

namespace OBRELIA.Obdario.NetManager.Mekm
{
    /// <summary>
    /// Bit masks of possible orders.
    /// </summary>
    [Flags]
    public enum OrderTypes
    {
        None = 0,
        FirstInit = 1,
        ModuleChange = 2,
        PartitionEeprom = 4,
        Config = 8,
        ConfigGsm = 16,
        CellsFull = 32,
        CellsQuick = 64,
        CellsDiff = 128,
        ConfigCs = 256,
        ConfigAlarm = 512,
        DepartureControl = 1024,
        /// <summary>
        /// Values 2048, 4096 and 8192 are unassigned between DepartureControl and FlashHybridD.
        /// </summary>
        FlashHybridD = 16384, // Hybrid D + Bluetooth
        FlashHybridFOrSmartLock = 32768, // Hybrid F, Hybrid F2, SCB100
        GetStatus = 65536,
        ClearCrash = 131072,
        TimeSync = 262144,
        SetBtr = 524288,
        ReadLog = 1048576,
        ReadBtr = 2097152,
        ReadPos = 4194304,
        ReadMem = 8388608,
        CsIIITeachStart = 16777216,
        CsIIITeachStop = 33554432,
        SetRepairMode = 67108864,
        ClearRepairMode = 134217728
    }
}
