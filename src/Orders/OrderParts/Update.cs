using System;
using log4net;
using System.Reflection;
using MekmDataSetDa;
using OBRELIA.Obdario.Hybrid;
using OrderTypes = OBRELIA.Obdario.NetManager.Mekm.OrderTypes;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    internal class Update : AbstractUpdate
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataSetDa.DaCellsDataTable _cells;
        private int _currentCellNr;
        private int _stepsResumed;

        public Update(DataSetDa.DaUpdateRow updateRow, DataSetDa.DaCellsDataTable cells, OrderTypes orderType)
            : base(updateRow, orderType)
        {
            if (orderType != OrderTypes.CellsDiff && orderType != OrderTypes.CellsFull && orderType != OrderTypes.CellsQuick)
            {
                throw new ArgumentOutOfRangeException("orderType");
            }
            _cells = cells;
            SkipDoneRows();
        }

        private void SkipDoneRows()
        {
            if (_currentCellNr < _cells.Count)
            {
                while (_cells[_currentCellNr].Done)
                {
                    _currentCellNr++;
                    _stepsResumed++;
                    if (_currentCellNr >= _cells.Count)
                    {
                        break;
                    }
                }
            }
        }

        public override bool IsObsolete()
        {
            if (_cells.Count == 0)
            {
                return true;
            }

            return base.IsObsolete();
        }

        public override void Execute()
        {
            while (_currentCellNr < _cells.Count)
            {
                CheckForAbort();

                DataSetDa.DaCellsRow row = _cells[_currentCellNr];

                if (row.IsCellByteNull())
                {
                    Log.Warn("DaCells.CellByte is DBNull");
                }

                var expirationDate = row.CellDate;
                if (expirationDate > Connection.Capabilities.MaxExpirationDate)
                {
                    Log.InfoFormat("Changing expiration date {0} to max supported {1}", expirationDate, Connection.Capabilities.MaxExpirationDate);
                    expirationDate = Connection.Capabilities.MaxExpirationDate;
                }

                int fixedTransponders = Connection.Capabilities.GetNumberOfFixedTransponders();

                Connection.WriteEEPromData12ByteTransponder(
                    row.CellNr + fixedTransponders,
                    row.CellValue,
                    true,
                    true,
                    (UserType)(row.IsCellByteNull() ? 0 : row.CellByte),
                    expirationDate);

                row.Done = true;
                _currentCellNr++;
                SkipDoneRows();
                if (_currentCellNr >= _cells.Count)
                {
                    break;
                }
                InvokeProgressChanged();
            }
        }

        public override int GetStepProgress()
        {
            return _currentCellNr;
        }

        public override int GetResumedStepsCount()
        {
            return _stepsResumed;
        }

        public override int GetStepCount()
        {
            return _cells.Count;
        }
    }
}
