using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Orders.OrderParts;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.Hybrid.Firmware;
using OBRELIA.Obdario.NetManager.Orders.OrderParts.CrashRemote;

namespace OBRELIA.Obdario.NetManager.Orders
{
    /// <summary>
    /// Turns the OrderType flags into an ordered list of parts; list order is execution order.
    /// </summary>
    class OrderBuilder
    {
        // ReSharper disable InconsistentNaming
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public OrderTypes OrderType { private get; set; }
        public BootloaderType DetectedBootloaderType { private get; set; }
        public Boolean IsSmartLock { private get; set; }
        public Boolean? IsMekHybrid { private get; set; }
        public Boolean? IsLargeMemHybrid { private get; set; }
        public Boolean TryToUseIoControllerStagedFlash { private get; set; }
        public Boolean TerminateAfterFlash { private get; set; }
        public Boolean? UsesMasterCount { private get; set; }
        public FirmwareBundle FirmwareBundle { private get; set; }

        private MekmDataSetDa.DataSetDa.DaOrdersRow _daOrdersRow;
        private Boolean _cs3Equipped;
        private MekmDataSetDa.DataSetDa.DaStateRow _daStateRow;
        private MekmDataSetDa.DataSetDa.DaUpdateRow _daUpdateRow;
        private MekmDataSetDa.DataSetDa.DaCellsDataTable _daCellsDataTable;
        private MekmDataSetDa.DataSetDa.DaConfigurationRow _daConfigurationRow;
        private MekmDataSetDa.DataSetDa.DaDepartureControlDataTable _daDepartureControlDataTable;
        private MekmDataSetDa.DataSetDa.DaReadLogRow _daReadLogRow;
        private MekmDataSetDa.DataSetDa.DaLogDataTable _daLogDataTable;
        private MekmDataSetDa.DataSetDa.DaCsProfileDataTable _daCsProfileDataTable;
        private MekmDataSetDa.DataSetDa.DaCsLogDataTable _daCsLogDataTable;
        // ReSharper restore InconsistentNaming

        public void SetDataSet(MekmDataSetDa.DataSetDa dataSet)
        {
            _daOrdersRow = dataSet.DaOrders[0];
            _cs3Equipped = !_daOrdersRow.IsCSIIINull() && _daOrdersRow.CSIII;
            _daStateRow = dataSet.DaState.Count > 0 ? dataSet.DaState[0] : null;
            _daUpdateRow = dataSet.DaUpdate.Count > 0 ? dataSet.DaUpdate[0] : null;
            _daCellsDataTable = dataSet.DaCells;
            _daConfigurationRow = dataSet.DaConfiguration.Count > 0 ? dataSet.DaConfiguration[0] : null;
            _daDepartureControlDataTable = dataSet.DaDepartureControl;
            _daReadLogRow = dataSet.DaReadLog.Count > 0 ? dataSet.DaReadLog[0] : null;
            _daLogDataTable = dataSet.DaLog;
            _daCsProfileDataTable = dataSet.DaCsProfile;
            _daCsLogDataTable = dataSet.DaCsLog;
        }

        internal List<OrderPart> BuildOrderParts()
        {
            Log.Debug(String.Format("BuildOrderParts OrderType='{0}' TerminateAfterFlash={1} IsSmartLock={2}", 
                OrderType, TerminateAfterFlash, IsSmartLock));
            List<OrderPart> result = new List<OrderPart>();

            Boolean firstInitOrModuleChange = 0 != (OrderType & (OrderTypes.FirstInit | OrderTypes.ModuleChange));
            Boolean flashHybridOrSmartLockFirmware =
                0 != (OrderType & OrderTypes.FlashHybridD) || 0 != (OrderType & OrderTypes.FlashHybridFOrSmartLock);
            // Staged flashing is never used for SmartLock devices.
            Boolean tryToUseStagedFlash = TryToUseIoControllerStagedFlash && !IsSmartLock;

            // If both flash flags are set, FlashHybridD wins.
            OrderTypes firmwareType = 0 != (OrderType & OrderTypes.FlashHybridD)
                ? OrderTypes.FlashHybridD
                : OrderTypes.FlashHybridFOrSmartLock;

            // CASE DEVICE WAKING UP FROM POWER DOWN
            if (DetectedBootloaderType == BootloaderType.None)
            {
                // only do these orders if we need to do a manufacturing wake up (first init or module change)
                if (firstInitOrModuleChange)
                {
                    Log.Info("FirstInit or ModuleChange detected"); // Gui calls this Mfg wake up

                    // Skip set base when StatusFlags.0 is set (indicates SmartLock)
                    if (_daStateRow.RuntimeCounter != -1 || _daStateRow.EffectiveCounter != -1)
                    {
                        result.Add(new SetBtr(_daStateRow.RuntimeCounter, _daStateRow.EffectiveCounter));
                        result.Add(new ResetHybrid());
                    }
                    else
                    {
                        // A skipped SetBtr is marked done so it is not reported as outstanding.
                        _daOrdersRow.OrderDone |= (int) OrderTypes.SetBtr;
                        Log.Debug("Skip SetBtr (both -1)");
                    }

                    // sync the time on the lock and set read log max events on the lock
                    result.Add(new SyncTime(_daStateRow, _cs3Equipped));
                    if (_cs3Equipped) result.Add(new SyncCs3Time());
                    
                    // An unknown memory size (null) is treated as large memory.
                    if (IsLargeMemHybrid ?? true) result.Add(new EraseUniversalHybridLog());

                    // set the D lock's new module address
                    result.Add(new SetModuleAddress((UInt32)_daStateRow.HybridID));

                    // write the illegal user information
                    result.Add(new WriteMekmCrashMaster());

                    // init the Ident transponder for this lock
                    result.Add(new InitMekmIdentTransponder(_daUpdateRow, _daStateRow.DatabaseID));

                    // write the pre-defined transponders (e.g. storm, teach, key, etc)
                    result.Add(new WritePredefinedTransponders());
                    // When ClearCrash is also requested, ClearCrash runs twice: once here and once
                    // after GetStatus.
                    result.Add(new ClearCrash());

                    // ResetHybrid is not necessary
                }
                // Get the lock status (was skipping this for manufacturing wake-up
                // because old version of mekm would possibly crash.) 
                result.Add(new GetStatus(StatusTargetField.BeforeOrder, _daStateRow));
                if (0 != (OrderType & OrderTypes.ClearCrash))
                {
                    result.Add(new ClearCrash());
                }

                // Get the lock state flags
                result.Add(new ReadHybridStateFlags(_daStateRow));

                // This if statement is here to make sure that the crash is cleared before any other
                // commands are run. It might not be necessary, but keeps it similar to the way mekm
                // used to work. 

                // Process BTR order
                if (0 != (OrderType & OrderTypes.SetBtr) && !firstInitOrModuleChange)
                {
                    // On first init or module change, the counters were already written by SetBtr,
                    // so no shift is added.
                    result.Add(new ShiftBtr(_daStateRow.RuntimeCounter, _daStateRow.EffectiveCounter));
                }

                // Get the CS3 version if so equpped
                if (_cs3Equipped)
                {
                    result.Add(new GetCs3Version(_daStateRow));
                }

                // do a staged flash order?
                if (flashHybridOrSmartLockFirmware && tryToUseStagedFlash)
                {
                    // Staged flash in power-down mode does not return early; the remaining parts
                    // still follow.
                    result.Add(new FlashHybridOrSmartLockFirmware(firmwareType, FirmwareBundle, true, DetectedBootloaderType, _daStateRow, _daUpdateRow));
                }

                // Read the Btr?
                if (0 != (OrderType & OrderTypes.ReadBtr) || 0 != (OrderType & OrderTypes.SetBtr))
                {
                    // ReadBtr also follows a SetBtr so the written counters are read back.
                    result.Add(new ReadBtr(_daStateRow));
                }


                // Read log?
                if (0 != (OrderType & OrderTypes.ReadLog))
                {
                    // Large or unknown memory uses the universal log; otherwise first init reads
                    // backwards and a normal wake-up reads forwards.
                    if (IsLargeMemHybrid ?? true)
                    {
                        result.Add(new ReadUniversalHybridLog(_daOrdersRow.OrderID, _daReadLogRow, _daLogDataTable));
                    }
                    else if (!firstInitOrModuleChange)
                    {
                        result.Add(new ReadHybridLog(_daOrdersRow.OrderID, _daReadLogRow, _daLogDataTable));
                    }
                    else
                    {
                        result.Add(new ReadHybridLogBackwards(_daOrdersRow.OrderID, _daReadLogRow, _daLogDataTable));
                    }
                    if (_cs3Equipped)
                    {
                        result.Add(new ReadCs3Log(_daOrdersRow.OrderID, _daLogDataTable, _daCsLogDataTable));
                    }
                    // Added after every log read, including the CS3 log.
                    result.Add(new SetReadLogDoneFlag());
                }
            } // END CASE DEVICE WAKING UP FROM POWER DOWN
            // CASE DEVICE NOT WAKING UP FROM POWER DOWN -- i.e. normal order device
            // done in the normal mode
            if (flashHybridOrSmartLockFirmware)
            {
                // NORMAL MODE ORDER
                if (tryToUseStagedFlash && DetectedBootloaderType != BootloaderType.None)
                {
                    result.Add(new FlashHybridOrSmartLockFirmware(firmwareType, FirmwareBundle, true, DetectedBootloaderType, _daStateRow, _daUpdateRow));

                    Log.Info("Connection will be terminated after flash");
                    
                    // return so the connection closes after this order completes
                    return result;
                }
                else if (!tryToUseStagedFlash)
                {
                    result.Add(new FlashHybridOrSmartLockFirmware(firmwareType, FirmwareBundle, false, 
                        DetectedBootloaderType, _daStateRow, _daUpdateRow)
                    { TerminateAfterFlash = TerminateAfterFlash });
                    // An early return skips ReadTime and both final status reads.
                    if (TerminateAfterFlash)
                    {
                        Log.Info("Connection will be terminated after flash");
                        
                        // return so the connection closes after this order completes
                        return result;
                    }
                    else
                    {
                        // Only added when the connection stays open after a non-staged flash.
                        result.Add(new VerifyCorrectModule(_daStateRow, _daOrdersRow));
                    }
                }
            }

            // Process TIME SYNC
            if (0 != (OrderType & OrderTypes.TimeSync) && !firstInitOrModuleChange)
            {
                result.Add(new SyncTime(_daStateRow, _cs3Equipped));
                if (_cs3Equipped) result.Add(new SyncCs3Time());
            }

            result.Add(new ReadTime(_daStateRow));

            // Write the CFG BYTE(s) order
            if (0 != (OrderType & OrderTypes.Config))
            {
                result.Add(new WriteConfig(_daUpdateRow, _daConfigurationRow, _daStateRow));
                // Order.CheckAdditionalConstraints guarantees a DaConfiguration row whenever
                // Config is set.
                if (!_daConfigurationRow.IsSmartLockV2CfgNull())
                {
                    result.Add(new WriteSmartLockV2Config(_daConfigurationRow.SmartLockV2Cfg, _daConfigurationRow.UseSleepMode, _daConfigurationRow.ActivePassive));
                }
            }

            // Write Alarm Config Byte?
            if (0 != (OrderType & OrderTypes.ConfigAlarm))
            {
                result.Add(new WriteAlarmConfig(_daConfigurationRow, firstInitOrModuleChange));
            }

            // Bulk Cfg (CFG + COUNT + Miniplus Mæssig_Start) or Alarm
            if ((0 != (OrderType & OrderTypes.Config)) || (0 != (OrderType & OrderTypes.ConfigAlarm)))
            {
                // One reset covers both config and alarm config when both are set.
                result.Add(new ResetHybrid());
            }

            // Partition EEPROM?
            if (0 != (OrderType & OrderTypes.PartitionEeprom))
            {
                result.Add(new PartitionEeprom(_daOrdersRow.OrderID, _daConfigurationRow, _daUpdateRow,
                                                      _daLogDataTable, firstInitOrModuleChange));
                result.Add(new ResetHybrid());
            }

            // User db write MASTER_ID / ILLEGAL_USER / TRANSPONDER_CRASH user?
            if (0 != (OrderType & OrderTypes.CellsFull))
            {
                result.Add(new WriteMekmCrashMaster());
                result.Add(new WritePredefinedTransponders());
            }

            // Write database (Cells/transponders; full, diff, or quick)
            if (0 != (OrderType & OrderTypes.CellsFull))
            {
                result.Add(new Update(_daUpdateRow, _daCellsDataTable, OrderTypes.CellsFull));
            }
            else if (0 != (OrderType & OrderTypes.CellsDiff))
            {
                result.Add(new Update(_daUpdateRow, _daCellsDataTable, OrderTypes.CellsDiff));
            }
            else if (0 != (OrderType & OrderTypes.CellsQuick))
            {
                result.Add(new Update(_daUpdateRow, _daCellsDataTable, OrderTypes.CellsQuick));
            }

            // Write departure control texts
            if (0 != (OrderType & OrderTypes.DepartureControl))
            {
                result.Add(new WriteDepartureControlTexts(_daUpdateRow, _daDepartureControlDataTable));
            }
            
            // Mek plus if needed?
            if (0 != (OrderType & OrderTypes.Config) && (IsMekHybrid ?? false))
            {
                result.Add(new WriteModPlusConfigByte1(_daConfigurationRow));
            }

            // Master count
            if (0 != (OrderType & OrderTypes.Config) ||
                0 != (OrderType & OrderTypes.PartitionEeprom) ||
                0 != (OrderType & OrderTypes.CellsDiff) ||
                0 != (OrderType & OrderTypes.CellsFull) ||
                0 != (OrderType & OrderTypes.CellsQuick))
            {
                // When master count support is unknown (null), it is written.
                if (UsesMasterCount ?? true)
                {
                    result.Add(new WriteMasterCount(_daUpdateRow));
                }

                // The commit comes after every update write, including the master count.
                result.Add(new CommitUpdate(_daUpdateRow));
            }


            if (0 != (OrderType & OrderTypes.ClearRepairMode))
            {
                result.Add(new SetRepairMode(false));
            }

            // If both repair flags are set, clear runs first and the module ends in repair mode.
            if (0 != (OrderType & OrderTypes.SetRepairMode))
            {
                result.Add(new SetRepairMode(true));
            }

            if (0 != (OrderType & OrderTypes.CsIIITeachStart))
            {
                result.Add(new TeachStart(_daStateRow));
            }

            if (0 != (OrderType & OrderTypes.CsIIITeachStop))
            {
                result.Add(new TeachStopAndReadProfile(_daStateRow));
            }

            if (_cs3Equipped || 0 != (OrderType & OrderTypes.ConfigCs))
            {
                result.Add(new GetCs3Status(_daStateRow));
            }

            if (0 != (OrderType & OrderTypes.ConfigCs))
            {
                result.Add(new WriteCs3Config(_daCsProfileDataTable, _daStateRow));
            }

            // Do this regardless to get battery voltage
            result.Add(new GetStatus(StatusTargetField.AfterOrder, _daStateRow));
            result.Add(new GetExtendedStatus(_daStateRow));

            return result;
        }
    }
}
