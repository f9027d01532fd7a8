/*
 * Turns one order dataset into a queue of order parts and runs them against a module connection.
 * InitFromDataSet works out which requested order types are not yet done and validates them
 * against the dataset and firmware. It then has OrderBuilder build the matching parts. Execute
 * reads module state into DaState when no bootloader is detected, then runs each part in turn with
 * a shared OrderContext, setting done bits and progress in DaOrders and writing part errors to
 * DaError before re-raising them as events. Abort and the dequeue in Execute share a lock on the
 * part queue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.CrashRemote.V6;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.Hybrid.Firmware;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Util;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders
{
    /// <summary>
    /// Container for actions required to be executed on a digital locking system component (e.g. button or module).
    /// </summary>
    /// <remarks>
    /// It is the deserialized representation of an <a cref="MekmDataSetDa"/> object. The source of this object
    /// is typically the response of a REST API call consuming the DeviceService. For the response structure refer to the
    /// documentation "Schnittstellen_Pageserver.pdf"
    /// All activities are wrapped in an <a cref="OrderPart"/> which is the smallest unit of work within an Order (e.g.
    /// opening an access right table file).
    /// </remarks>
    internal class Order
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Object to collect all order parts in.
        // This is required for sending an order completed request
        private readonly List<OrderPart> _finishedParts = new List<OrderPart>();

        // Parts that still need to be executed
        private Queue<OrderPart> _remainingParts;

        // Indicate a user requested abort
        private bool _isAborted;

        /// <summary>
        /// Number for the next DaError row this order adds; it starts at 1 and goes up by one for
        /// each reported error.
        /// </summary>
        private int _nextErrorNr = 1;

        /// <summary>
        /// Gets or sets the active <a cref="IoControllerConnection"/> or orders parts
        /// </summary>
        public IoControllerConnection Connection { get; set; }

        /// <summary>
        /// Gets or sets whether the ACC version should be read from the module
        /// </summary>
        public bool ShouldReadAccVersion { get; set; }

        /// <summary>
        /// Gets the id of the order
        /// </summary>
        public int OrderId => DataSet.DaOrders[0].OrderID;

        /// <summary>
        /// True if the logbook has been successfully read
        /// </summary>
        public bool SuccessfullyReadLogbook { get; set; }

        /// <summary>
        /// Gets or sets whether the IoController should stage values to its MEMORY, to speed up the flashing process.
        /// </summary>
        public bool ShouldUseStagedHybridFlashing { get; set; }

        /// <summary>
        /// Gets or sets whether the 'HybridReset' should be sent after all orders are done.
        /// This is needed for CS devices in order to read the new firmware version (otherwise it
        /// would would still contain information from the last power down).
        /// </summary>
        public bool TerminateAfterFlash { get; set; }

        /// <summary>
        /// Gets or sets the firmware contained in an <a cref="FirmwareBundle"/> object
        /// </summary>
        public FirmwareBundle FirmwareBundle { get; set; }

        /// <summary>
        /// Gets or sets the detected type of the connection's bootloader
        /// </summary>
        public BootloaderType DetectedBootloaderType { get; set; }

        /// <summary>
        /// Gets or sets the currently executing driver. Needed for driver specific exceptions
        /// </summary>
        public ObreliaDriver ExecutingDriver { get; set; }

        /// <summary>
        /// Raised by TriggerOrderProgress after the dataset's Progress column has been updated.
        /// </summary>
        internal event EventHandler<OrderProgressEventArgs> OrderProgress;
        /// <summary>
        /// Re-raises part errors after they have been written to DaError; the sender is the part,
        /// not the order.
        /// </summary>
        internal event EventHandler<DriverErrorEventArgs> DriverError;

        public DataSetDa DataSet { get; private set; }

        /// <summary>
        /// Connection must be non-null, and DetectedBootloaderType, FirmwareBundle and the flashing
        /// flags must be set before this call, because the checks and the builder read them here
        /// rather than in Execute. This must run before Execute, which needs the part queue built
        /// here.
        /// </summary>
        public void InitFromDataSet(DataSetDa dataSet)
        {
            DataSet = dataSet;
            var daOrdersRow = DataSet.DaOrders[0];
            var orderType = (OrderTypes) daOrdersRow.OrderType;
            var orderDone = (OrderTypes) daOrdersRow.OrderDone;
            // Only types requested but not yet marked done are built, so a resumed order skips
            // finished work; for example OrderType 0b0111 with OrderDone 0b0011 leaves 0b0100.
            var remainingOrderTypes = orderType & ~orderDone;
            
            CheckAdditionalConstraints(remainingOrderTypes);

            ConstructOrderParts(remainingOrderTypes);
        }

        private void ConstructOrderParts(OrderTypes orderType)
        {
            // The smart lock and MEK hybrid flags are true if either the module capabilities or
            // the bootloader type report them; when Capabilities is null, IsLargeMemHybrid and
            // UsesMasterCount stay null.
            var orderBuilder = new OrderBuilder
            {
                OrderType = orderType,
                DetectedBootloaderType = DetectedBootloaderType,
                IsSmartLock = Connection.Capabilities != null && Connection.Capabilities.IsSmartLock()
                              || DetectedBootloaderType.IsSmartLock(),
                IsLargeMemHybrid = Connection.Capabilities?.UsesLargeMemory(),
                IsMekHybrid = Connection.Capabilities != null && Connection.Capabilities.IsMEKHybrid()
                              || DetectedBootloaderType.IsMekHybrid(),
                TryToUseIoControllerStagedFlash = ShouldUseStagedHybridFlashing,
                TerminateAfterFlash = TerminateAfterFlash,
                UsesMasterCount = Connection.Capabilities?.UsesMasterCount(),
                FirmwareBundle = FirmwareBundle
            };
            orderBuilder.SetDataSet(DataSet);
            // A new queue is created on each call, so calling InitFromDataSet again replaces any
            // earlier parts.
            _remainingParts = new Queue<OrderPart>();
            foreach (var part in orderBuilder.BuildOrderParts())
            {
                _remainingParts.Enqueue(part);
            }
        }

        /// <summary>
        /// Finished parts count with all their steps, and queued parts count with GetStepProgress,
        /// which is 0 unless a part overrides it; e.g. 10 finished steps plus a queued part at 5 of
        /// 10 steps gives 15 of 20, so Progress is 75.
        /// </summary>
        private void TriggerOrderProgress(object sender, EventArgs e)
        {
            var stepCount = 0;
            var resumedStepCount = 0;
            var totalStepCount = 0;
            foreach (var part in _finishedParts)
            {
                stepCount += part.GetStepCount();
                resumedStepCount += part.GetResumedStepsCount();
                totalStepCount += part.GetStepCount();
            }

            foreach (var part in _remainingParts)
            {
                stepCount += part.GetStepProgress();
                resumedStepCount += part.GetResumedStepsCount();
                totalStepCount += part.GetStepCount();
            }

            DataSet.DaOrders[0].Progress = (short)((100 * stepCount) / totalStepCount);
            OrderProgress?.Invoke(this, new OrderProgressEventArgs(OrderId, stepCount, totalStepCount, resumedStepCount));
        }

        /// <summary>
        /// Checks that each requested type has the tables it needs, that CSIII teach start and stop
        /// need the CSIII flag and are not both requested, and that hybrid flashing has a
        /// FirmwareBundle; any failure throws ArgumentException.
        /// </summary>
        private void CheckAdditionalConstraints(OrderTypes orderType)
        {
            if (DataSet.DaOrders.Count < 1)
            {
                throw new ArgumentException("DaOrders must not be empty");
            }
            var daOrdersRow = DataSet.DaOrders[0];

            if (((int)orderType & (int)OrderTypes.ReadLog) > 0 &&
                DataSet.DaReadLog.Count < 1)
            {
                throw new ArgumentException("DaReadLog must not be empty when ReadLog is active");
            }

            if (((int)orderType & (int)OrderTypes.PartitionEeprom) > 0)
            {
                if (DataSet.DaConfiguration.Rows.Count < 1)
                {
                    throw new ArgumentException("ChangeLogSize needs a DaConfiguration table!");
                }
                if (DataSet.DaUpdate.Rows.Count < 1)
                {
                    throw new ArgumentException(" needs Update Row (Master Count)");
                }
            }

            if (((int) orderType & (int) OrderTypes.Config) > 0 &&
                DataSet.DaConfiguration.Rows.Count < 1)
            {
                throw new ArgumentException("Order type Config needs a DaConfiguration table!");
            }

            // helper constants for clarity
            bool csIII = !daOrdersRow.IsCSIIINull() && daOrdersRow.CSIII;

            // A null CSIII column counts as false here.
            if (((int) orderType & (int)OrderTypes.CsIIITeachStart) > 0 && !csIII)
            {
                throw new ArgumentException("Cannot start teach without Cs3");
            }

            if (((int) orderType & (int) OrderTypes.CsIIITeachStop) > 0 && !csIII)
            {
                throw new ArgumentException("Cannot start teach without Cs3");
            }

            if (((int) orderType & (int) OrderTypes.CsIIITeachStart) > 0 &&
                ((int) orderType & (int) OrderTypes.CsIIITeachStop) > 0)
            {
                throw new ArgumentException("Start and stop teach in the same order");
            }


            if (((int) orderType & (int) OrderTypes.FlashHybridD) > 0 ||
                ((int) orderType & (int) OrderTypes.FlashHybridFOrSmartLock) > 0)
            {
                if (FirmwareBundle == null)
                {
                    throw new ArgumentException("Hybrid flash order requires registered firmware files");
                }
            }

            // The SmartLockV2Cfg check runs only when the capabilities are known; with null
            // Capabilities it is skipped.
            if (DataSet.DaConfiguration.Count > 0 &&
                !DataSet.DaConfiguration[0].IsSmartLockV2CfgNull() &&
                Connection.Capabilities != null && !Connection.Capabilities.IsSmartLock())
            {
                throw new ArgumentException("SmartLockV2Cfg set for non SmartLock module");
            }
        }

        /// <summary>
        /// Runs on the queue built by InitFromDataSet. A part that throws ends the call before
        /// Done, Progress and ExecutionFinishTime are set.
        /// </summary>
        public void Execute()
        {
            DataSet.DaOrders[0].ExecutionStartTime = DateTime.Now;
            var orderContext = new OrderContext();

            // Module state is read only when no bootloader is detected; otherwise UpdateNrInModule
            // keeps its default, and AbstractUpdate.IsObsolete compares update numbers against it.
            if (DetectedBootloaderType == BootloaderType.None)
            {
                var mekmMasterEntry = Connection.ReadMekmMaster();
                orderContext.UpdateNrInModule = mekmMasterEntry.UpdateNr;

                // update acc version
                if (ShouldReadAccVersion)
                {
                    Log.Debug("Try to read ACC version");
                    // The retry count is lowered only around the ACC query; the finally block
                    // restores it even when AccGetStatus throws an exception other than
                    // CommandNotSupportedException, which is passed on.
                    var maxCommandTriesBackup = Connection.MaxCommandTries;
                    // Don't spam if unsupported. 
                    Connection.MaxCommandTries = 2;
                    try
                    {
                        AccGetStatusResponse? accGetStatusResponse = null;
                        try
                        {
                            accGetStatusResponse = Connection.AccGetStatus();
                        }
                        catch (CommandNotSupportedException)
                        {
                            Log.Info("Timeout fetching ACC version (expected for passive modules)");
                        }

                        // No value means the command was unsupported, and the DeviceVersion fields
                        // are then left as they were.
                        if (accGetStatusResponse.HasValue)
                        {
                            var status = accGetStatusResponse.Value;
                            var accDeviceVersion = status.Version;
                            DataSet.DaState[0].DeviceVersionLong = accDeviceVersion;
                            Log.Debug($"MEKM Device version long: {DataSet.DaState[0].DeviceVersionLong}");

                            var deviceVersionFactory = new DeviceVersionStringFactory();

                            if (ExecutingDriver != null)
                            {
                                // The default key is set before the version is added to the
                                // factory.
                                deviceVersionFactory.SetDefaultDeviceKey(ExecutingDriver.GetDefaultAccDeviceKey());
                            }
                            deviceVersionFactory.AddDeviceVersion(accDeviceVersion);

                            DataSet.DaState[0].DeviceVersion = deviceVersionFactory.BuildString();
                            var v6InfoVersion = (V6GetInfoResponse)Connection.GetAttribute(ConnectionAttribute.V6GetInfoResponse);
                            if (v6InfoVersion != null)
                            {
                                // The V6 information is appended to both fields, and only the long
                                // form gets the build stamp.
                                DataSet.DaState[0].DeviceVersionLong += ";V6:" + v6InfoVersion.ApplicationVersion + " Build " + v6InfoVersion.BuildStamp;
                                DataSet.DaState[0].DeviceVersion += ";V6:" + v6InfoVersion.ApplicationVersion;
                            }
                            Log.DebugFormat("MEKM DeviceVersion: {0}, DeviceVersionLong: {1}", DataSet.DaState[0].DeviceVersion, DataSet.DaState[0].DeviceVersionLong);
                        }
                    }
                    finally
                    {
                        Connection.MaxCommandTries = maxCommandTriesBackup;
                    }
                }
                else
                {
                    Log.Debug("Fetch of ACC version disabled for this order (driver)");
                }

                DataSet.DaState[0].HybridType = (int)Connection.HybridType;
                DataSet.DaState[0].HybridVersion = (int)Connection.HybridVersion;
                var configBlock0 = Connection.ReadConfigBlock0();
                var numPredefinedTransponders = Connection.Capabilities.GetNumberOfFixedTransponders();
                // Example: ConfigBlock1Address 99, 4 config blocks and 2 fixed transponders give
                // 99 + 1 - 4 - 2 = 94.
                DataSet.DaState[0].HybridMemSize = configBlock0.ConfigBlock1Address + 1 - configBlock0.NumberOfConfigBlocks - numPredefinedTransponders;

                if (Connection.Capabilities.UsesLargeMemory())
                {
                    //Special handling of large memory Hybrids
                    //Just make sure, the diff recognizes what is going on.
                    DataSet.DaState[0].HybridMemSize -= 10;
                    // Together with the line above, large-memory modules get a net 65522 added.
                    DataSet.DaState[0].HybridMemSize += 65532;
                }
                var gpsPos = Connection.GetAttribute(ConnectionAttribute.GpsPosition);
                if (gpsPos != null)
                {
                    var gpsMekmString = ((GprmcData) gpsPos).ToMekmString();
                    Log.Debug("Setting GPS position to " + gpsMekmString);
                    DataSet.DaState[0].Position = gpsMekmString;
                }
                else
                {
                    // An empty string overwrites any previous position when the connection has
                    // none.
                    DataSet.DaState[0].Position = string.Empty;
                }
            }

            while (_remainingParts.Count > 0)
            {
                if (_isAborted)
                {
                    throw new OrderAbortedException();
                }
                // The part is peeked and not dequeued, so Abort can still reach it while it runs.
                // If IsObsolete or Execute throws, the part stays at the head of the queue and is
                // not added to the finished list.
                var part = _remainingParts.Peek();

                // The handlers are attached before IsObsolete runs, so messages an obsolete update
                // raises there also reach DaError; the finally block detaches them again.
                part.DriverError += orderPart_DriverError;
                part.OrderProgress += TriggerOrderProgress;
                try
                {
                    part.Connection = Connection;
                    part.Context = orderContext;
                    Log.DebugFormat("{0} Starting OrderPart", part.GetType().Name);
                    if (!part.IsObsolete())
                    {
                        part.Execute();
                        Log.DebugFormat("{0} Finished OrderPart", part.GetType().Name);
                        // Only parts that actually ran set their type bit; skipped obsolete parts
                        // do not.
                        DataSet.DaOrders[0].OrderDone |= (int) part.OrderType;
                    }
                    else
                    {
                        Log.DebugFormat("{0} Skipping obsolete OrderPart", part.GetType().Name);
                    }
                }
                finally
                {
                    part.DriverError -= orderPart_DriverError;
                    part.OrderProgress -= TriggerOrderProgress;
                }

                // Uses the same lock as Abort, so Abort never peeks a part while it is being
                // removed.
                lock (_remainingParts)
                {
                    _remainingParts.Dequeue();
                }
                _finishedParts.Add(part);

                // Progress is recomputed after every part, skipped ones included.
                TriggerOrderProgress(this, null);

                // Masking with OrderType keeps OrderDone a subset of the requested types, so the
                // check after the loop means that every requested type is done; e.g. OrderType
                // 0b0101 with OrderDone 0b0111 becomes 0b0101.
                DataSet.DaOrders[0].OrderDone &= DataSet.DaOrders[0].OrderType;
            } // end while remainingParts

            // A mismatch is only logged; the module is still marked Done below.
            if (DataSet.DaOrders[0].OrderDone != DataSet.DaOrders[0].OrderType)
            {
                Log.InfoFormat("Not all order parts have been processed. OrderDone/OrderType {0}/{1}", DataSet.DaOrders[0].OrderDone, DataSet.DaOrders[0].OrderType);
            }
            // Tell server that the module is finished and the new log can be retrieved
            DataSet.DaState[0].Done = true;
            DataSet.DaOrders[0].Progress = 100;
            DataSet.DaOrders[0].ExecutionFinishTime = DateTime.Now;

            // The flag is set only when the ReadLog bit is done, and it is never reset to false
            // here.
            if((DataSet.DaOrders[0].OrderDone & (int)OrderTypes.ReadLog) != 0)
            {
                SuccessfullyReadLogbook = true;
            }
        }

        /// <summary>
        /// Sets the flag that Execute checks before each part and forwards the abort to the part at
        /// the head of the queue, which throws OrderAbortedException on its next CheckForAbort.
        /// </summary>
        public void Abort()
        {
            Log.Info("Order Abort");
            _isAborted = true;
            lock (_remainingParts)
            {
                if (_remainingParts.Count > 0)
                {
                    _remainingParts.Peek().Abort();
                }
            }
        }
        
        /// <summary>
        /// Codes below 0x10001 throw ArgumentOutOfRangeException, and null texts are stored as
        /// empty strings. Each row gets the next ErrorNr and the current time.
        /// </summary>
        private void ReportErrorToDaErrors(DriverErrorEventArgs.DriverErrorLevel errorLevel, int errorCode, string errorText, string errorDetail)
        {
            if (errorCode < 0x10001)
            {
                throw new ArgumentOutOfRangeException("errorCode");
            }

            if (errorText == null)
            {
                errorText = "";
            }
            if (errorDetail == null)
            {
                errorDetail = "";
            }
            var error = DataSet.DaError.NewDaErrorRow();
            error.OrderID = OrderId;
            error.ErrorNr = _nextErrorNr++;
            error.ErrorDate = DateTime.Now;
            error.ErrorLevel = (byte)errorLevel;
            error.ErrorCode = errorCode;
            error.ErrorText = errorText;
            error.ErrorDetail = errorDetail;

            DataSet.DaError.AddDaErrorRow(error);
        }

        /// <summary>
        /// Codes from part errors are 0x20000 plus the error type, so any non-negative type passes
        /// the range check; the exception message and stack trace become the text and detail, or
        /// empty strings when there is no exception.
        /// </summary>
        void orderPart_DriverError(object sender, DriverErrorEventArgs e)
        {
            var errorCode = 0x20000;
            errorCode += (int)e.ErrorType;
            
            ReportErrorToDaErrors(e.ErrorLevel, errorCode, e.Exception != null ? e.Exception.Message : "", e.Exception != null ? e.Exception.StackTrace : "");
            DriverError?.Invoke(sender, e);
        }

        /// <summary>
        /// Lists finished and pending part type names, each followed by a comma and space.
        /// </summary>
        public override string ToString()
        {
            var ret = string.Format("Order #{0}: Completed: [", OrderId);
            foreach (var p in _finishedParts)
            {
                ret += p.GetType().Name + ", ";
            }
            ret += "]; Pending: [";
            foreach (var p in _remainingParts)
            {
                ret += p.GetType().Name + ", ";
            }
            ret += "]";
            return ret;
        }

        /// <summary>
        /// Returns the dataset XML, including the progress, state and error rows this order has
        /// written.
        /// </summary>
        public string ToXml()
        {
            return DataSet.GetXml();
        }
    }
}
