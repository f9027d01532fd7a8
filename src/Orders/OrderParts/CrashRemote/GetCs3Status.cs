using System;
using System.Globalization;
using log4net;
using System.Reflection;
using MekmDataSetDa;
using OBRELIA.Obdario.Hybrid;
using OrderTypes = OBRELIA.Obdario.NetManager.Mekm.OrderTypes;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts.CrashRemote
{
    internal class GetCs3Status : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private DataSetDa.DaStateRow _stateRow;

        public GetCs3Status(DataSetDa.DaStateRow stateRow)
            : base(OrderTypes.None)
        {
            _stateRow = stateRow;
        }

        public override void Execute()
        {
            string responseString;
            try
            {
                responseString = Connection.Cs3ReadStatus();
            }
            catch (ObdarioIOException)
            {
                Log.Warn("Could not execute ReadCsStatus, skipping OrderPart");
                // On an IO failure the part returns without touching the state row, so
                // CSIII_TeachRunning keeps its previous value.
                return;
            }
            // Z;ST:1E92;MP:60;
            foreach (string statusFragment in responseString.Substring(2, responseString.Length - 3).Split(';'))
            {
                // For the sample response, dropping the two leading characters and the final ';'
                // leaves "ST:1E92;MP:60". Each fragment is split at its first ':' only, and
                // fragments without one are skipped.
                var statusFragmentSplit = statusFragment.Split(new[] { ':' }, 2);
                if (statusFragmentSplit.Length == 2)
                {
                    string statusFragmentKey = statusFragmentSplit[0];
                    string statusFragmentValue = statusFragmentSplit[1];
                    if ("ST".Equals(statusFragmentKey))
                    {
                        // The value is hex without a prefix and only bit 0 is used: 0x1E92 has bit
                        // 0 clear, so teach is not running. Non-hex text makes Int32.Parse throw a
                        // FormatException.
                        var statusFlags = Int32.Parse(statusFragmentValue, NumberStyles.HexNumber);
                        _stateRow.CSIII_TeachRunning = (statusFlags & 0x01) > 0;
                    }
                }
            }
        }

        public override int GetStepCount()
        {
            return 2;
        }
    }
}
