using System;
using System.Text;
using log4net;
using System.Reflection;
using OBRELIA.Obdario.NetManager.Driver;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts.Util
{
    /// <summary>
    /// Tracks the timestamps of consecutive log entries. When an entry looks implausible, it asks
    /// for that entry to be read again until three reads in a row agree.
    /// </summary>
    internal class ReadHybridLogRetryState
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly bool _confirmAllEntries;

        private readonly DateTime[] _readValues = new DateTime[3];
        private DateTime? _previousValue;
        private DateTime? _value;
        private int _readPosition;
        /// <summary>
        /// A burst is three reads. After 15 failed bursts the entry is given up.
        /// </summary>
        private int _maxRetryBursts = 15;
        private bool _currentlyRetrying;
        private bool _retryingBecauseOfTimeJump;
        private int _retryBurst;
        private StringBuilder _retryLog;

        public ReadHybridLogRetryState()
        {

        }

        public ReadHybridLogRetryState(bool confirmAllEntries)
        {
            _confirmAllEntries = confirmAllEntries;
        }

        public void Reset()
        {
            _value = null;
            _previousValue = null;
        }

        public virtual void ReportEntry(DateTime entry)
        {
            if (!_currentlyRetrying)
            {
                // The first entry after construction or Reset is only stored, because there is
                // nothing to compare it with.
                if (_value != null)
                {
                    _previousValue = _value;
                }
                _value = entry;
                if (_previousValue != null)
                {
                    // An entry is suspicious when it is earlier than the previous one or more than
                    // 5 days after it. confirmAllEntries retries every entry after the first.
                    if (_value.Value < _previousValue.Value || _value.Value > _previousValue.Value.AddDays(5) || _confirmAllEntries)
                    {
                        Log.Debug("Starting retry");
                        _readValues[0] = _value.Value;
                        _readPosition = 1;
                        _currentlyRetrying = true;
                        // A confirmed forward jump raises no event. A confirmed backward jump, or
                        // a retry forced by confirmAllEntries, raises a WARNING that carries the
                        // read log.
                        _retryingBecauseOfTimeJump = _value.Value > _previousValue.Value.AddDays(5);
                        _retryBurst = 1;
                        _retryLog = new StringBuilder();
                        _retryLog.AppendFormat("1. Lesevorgang: {0}\r\n", _value.Value);
                    }
                }
                else
                {
                    Log.Debug("Skipping first log entry");
                }
            }
            else
            {
                // Read 1 of the first burst was stored when the retry started. Later bursts
                // restart at slot 0, and their first read replaces _value.
                _readValues[_readPosition] = entry;
                _retryLog.AppendFormat("{0}. Lesevorgang: {1}\r\n", _readPosition+1, entry);
                if (_readPosition == 0)
                {
                    _value = entry;
                }
                _readPosition++;
                if (_readPosition == 3)
                {
                    if (_readValues[0] == _readValues[1] && _readValues[1] == _readValues[2])
                    {
                        if (!_retryingBecauseOfTimeJump)
                        {
                            _retryLog.AppendLine("Dreimal korrekt gelesen.");
                            if (DriverError != null)
                            {
                                DriverError(this,
                                    new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.WARNING,
                                        DriverErrorEventArgs.DriverErrorType.HybridDataCorrupted)
                                    {
                                        Exception = new Exception(_retryLog.ToString())
                                    });
                            }
                        }
                        _currentlyRetrying = false;
                    }
                    else
                    {
                        _readPosition = 0;
                        _retryBurst++;
                        if (_retryBurst > _maxRetryBursts)
                        {
                            if (DriverError != null)
                            {
                                DriverError(this,
                                    new DriverErrorEventArgs(DriverErrorEventArgs.DriverErrorLevel.ERROR,
                                        DriverErrorEventArgs.DriverErrorType.HybridDataCorrupted)
                                    {
                                        Exception = new Exception(_retryLog.ToString())
                                    });
                            }
                            // Clearing both values makes the next entry count as a first entry
                            // again.
                            _previousValue = null;
                            _value = null;
                            _currentlyRetrying = false;
                        }
                        else
                        {
                            _retryLog.AppendLine("Fehler, Neuer Versuch");
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// While this is true, the caller must report the same entry again instead of moving on.
        /// </summary>
        public bool MustRetryCurrentEntry()
        {
            return _currentlyRetrying;
        }

        public event EventHandler<DriverErrorEventArgs> DriverError;
    }
}
