/*
 * Updates SmartLock configuration byte 1 from MEKM settings: flashing log mode, sleep mode and
 * active/passive. It reads the current byte, derives a new one and writes it back only if it
 * differs, so an unchanged configuration causes no write. Unsupported setting values throw before
 * any write.
 */
using System;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Mekm;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    internal class WriteSmartLockV2Config : OrderPart
    {
        private readonly byte _mekmSmartLogConfig;
        private readonly bool _useSleepMode;
        private readonly byte _activePassive;

        public WriteSmartLockV2Config(byte mekmSmartLogConfig, bool useSleepMode, byte activePassive) : base(OrderTypes.None)
        {
            _mekmSmartLogConfig = mekmSmartLogConfig;
            _useSleepMode = useSleepMode;
            _activePassive = activePassive;
        }

        public override void Execute()
        {
            ConfigByte1Bits currentCfg = Connection.SmartLockReadConfigByte1();
            ConfigByte1Bits newCfg = currentCfg;

            // Both flags are cleared so the switches below start from a known state; all other
            // bits keep the values read from the module.
            newCfg &= ~ConfigByte1Bits.CfgLockAutoOff;
            newCfg &= ~ConfigByte1Bits.CfgFlashingLog;

            switch (_mekmSmartLogConfig)
            {
                case 0:
                    break;
                case 1:
                    newCfg |= ConfigByte1Bits.CfgShortFlashingLog;
                    break;
                case 2:
                    newCfg |= ConfigByte1Bits.CfgLongFlashingLog;
                    break;
                default:
                    throw new NotImplementedException("Not implemented SmartLockV2Cfg value");
            }

            // This decides AutoOff regardless of the clear above: sleep mode leaves it clear, and
            // no sleep mode sets it.
            if (_useSleepMode)
            {
                newCfg &= ~ConfigByte1Bits.CfgLockAutoOff;
            }
            else
            {
                newCfg |= ConfigByte1Bits.CfgLockAutoOff;
            }

            switch (_activePassive)
            {
                // 0 keeps the CfgActive bit as read from the module; 1 sets it and 2 clears it.
                case 0:
                    break;
                case 1: // active
                    newCfg |= ConfigByte1Bits.CfgActive;
                    break;
                case 2: // passive
                    newCfg &= ~ConfigByte1Bits.CfgActive;
                    break;
                default:
                    throw new NotImplementedException("Not implemented ActivePassive value");
            }

            // Logs both bytes as two hex digits, for example "Current: 0A New: 0B".
            Log.Debug($"Current: {(byte) currentCfg:X2} New: {(byte) newCfg:X2}");
            if (newCfg != currentCfg)
            {
                Connection.SmartLockWriteConfigByte1(newCfg);
            }
        }

        public override int GetStepCount()
        {
            return 2;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
