namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Enumeration of the possible MEKM hybrid state codes
    /// </summary>
    internal enum MekmHybridState
    {
        /// <summary>
        /// Module is unknown.
        /// </summary>
        ModuleUnknown = -1,

        /// <summary>
        /// State not known.
        /// </summary>
        StateUnknown = 0,

        /// <summary>
        /// Module currently idle.
        /// </summary>
        Idle = 1,

        /// <summary>
        /// Currently logged-on.
        /// </summary>
        LogOn = 2,

        /// <summary>
        /// Active crash state.
        /// </summary>
        CrashActive = 3,

        /// <summary>
        /// Passive crash state.
        /// </summary>
        CrashPassive = 4,

        /// <summary>
        /// Crash state reset.
        /// </summary>
        CrashReset = 5,
    }

    /// <summary>
    /// Enumeration of possible MEKM HDM hybrid D Plus state flags.
    /// </summary>
    [System.Flags]
    internal enum MekmHybridStateFlags
    {
        /// <summary>
        /// Seat not used.
        /// </summary>
        Seat = 1,

        /// <summary>
        /// Logged-on.
        /// </summary>
        LogOn = 2,

        /// <summary>
        /// Effectively on.
        /// </summary>
        EffectiveOn = 4,

        /// <summary>
        /// Crash state relay activated.
        /// </summary>
        CrashRelais = 8,

        /// <summary>
        /// Flashlamp activated.
        /// </summary>
        Flashlamp = 16,

        /// <summary>
        /// Crash passive.
        /// </summary>
        CrashPassive = 32,

        /// <summary>
        /// Crash active.
        /// </summary>
        CrashActive = 64,

        /// <summary>
        /// Internal pin1 activated.
        /// </summary>
        Event1 = 128,

        /// <summary>
        /// Internal pin2 activated.
        /// </summary>
        Event2 = 256
    }

    /// <summary>
    /// Enumeration of possible MEKM HDM hybrid CS status field characters.
    /// </summary>
    enum StatusTargetField
    {
        /// <summary>
        /// Get the module's state.
        /// </summary>
        BeforeOrder,

        /// <summary>
        /// Get the state that the module should have when the update has been performed.
        /// </summary>
        AfterOrder
    }

    /// <summary>
    /// Describes the different steps that are used to flash the Hybrid DM and that the class MEKM_HEKM_HDM_HDMF_FlashOrder must pass through
    /// </summary>
    enum WriteConfigStep
    {
        /// <summary>
        /// Only relevant for Hybrid D2 modules. Read current mode from RAM (property setting for fixed asset D)
        /// </summary>
        ReadConfigByte = 0,

        /// <summary>
        /// Write the configuration byte
        /// </summary>
        WriteConfigByte = 1,

        /// <summary>
        /// Set the relay time
        /// </summary>
        SetRelaisTime = 4,

        /// <summary>
        /// Protected memory setting for flashlamp behavior on crash
        /// </summary>
        WriteDmTimes = 5,

        /// <summary>
        /// Set alarm time of relay
        /// </summary>
        SetRelaisAnsTime = 6,

        /// <summary>
        /// Write the event timers
        /// </summary>
        WriteEventsTimer = 7,

        /// <summary>
        /// Only relevant for variable configuration.
        /// </summary>
        WriteVdiConfig = 8,

        /// <summary>
        /// Only relevant for variable configuration.
        /// </summary>
        WriteV6GpsConfig = 10,

        /// <summary>
        /// Only relevant for variable configuration.
        /// </summary>
        WriteBeladungssensorConfig = 12,

        /// <summary>
        /// Finished.
        /// </summary>
        Done = 15
    }
}
