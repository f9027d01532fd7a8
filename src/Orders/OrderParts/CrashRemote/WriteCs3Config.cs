using System;
using log4net;
using System.Reflection;
using MekmDataSetDa;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OrderTypes = OBRELIA.Obdario.NetManager.Mekm.OrderTypes;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts.CrashRemote
{
    /// <summary>
    /// Order part that sends the text, Para1 and Para2 for every profile row, then one SaveData
    /// command.
    /// </summary>
    internal class WriteCs3Config : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataSetDa.DaCsProfileDataTable _daCsProfileDataTable;
        private readonly DataSetDa.DaStateRow _daStateRow;
        private int _step;

        public WriteCs3Config(DataSetDa.DaCsProfileDataTable daCsProfileDataTable, DataSetDa.DaStateRow daStateRow)
            : base(OrderTypes.ConfigCs)
        {
            _daCsProfileDataTable = daCsProfileDataTable;
            _daStateRow = daStateRow;
        }

        /// <summary>
        /// Counts as obsolete when the teach flag is null or true, so the configuration is never
        /// written while teach-in may be running. Only otherwise does the base decide.
        /// </summary>
        public override bool IsObsolete()
        {
            if (_daStateRow.IsCSIII_TeachRunningNull())
            {
                Log.Warn("Skipping WriteCs3Config because no information about running teach");
                return true;
            }
            if (_daStateRow.CSIII_TeachRunning)
            {
                Log.Info("Skipping WriteCs3Config because of running teach");
                return true;
            }
            return base.IsObsolete();
        }

        public override void Execute()
        {
            Log.InfoFormat("Writing {0} profiles for CS-III", _daCsProfileDataTable.Count);

            foreach (DataSetDa.DaCsProfileRow profile in _daCsProfileDataTable)
            {
                int profileNr = profile.ProfileNr;

                // An empty field is not sent, but its step still counts so that progress reaches
                // GetStepCount.
                if (!String.Empty.Equals(profile.SetText))
                {
                    // The text is cut to at most 57 characters.
                    string setText = profile.SetText.Substring(0, Math.Min(profile.SetText.Length, 57));
                    Connection.SendRawIfCommandWithDetachedResponse(IfEndpoints.CanIO, 0x001, string.Format("SetText:P:{0};{1}", profileNr, setText));
                }
                _step++;

                if (!String.Empty.Equals(profile.Para1))
                {
                    Connection.SendRawIfCommandWithDetachedResponse(IfEndpoints.CanIO, 0x002, string.Format("SetPara1:P:{0};{1}", profileNr, profile.Para1));
                }
                _step++;

                if (!String.Empty.Equals(profile.Para2))
                {
                    Connection.SendRawIfCommandWithDetachedResponse(IfEndpoints.CanIO, 0x003, string.Format("SetPara2:P:{0};{1}", profileNr, profile.Para2));
                }
                _step++;
            }
            // Sent once after the loop, even when the table has no rows.
            Connection.SendRawIfCommandWithDetachedResponse(IfEndpoints.CanIO, 0x004, "SaveData;");
            _step++;
        }

        public override int GetStepProgress()
        {
            return _step;
        }

        public override int GetStepCount()
        {
            // Three steps per profile plus one for SaveData, so 4 profiles give 13.
            return _daCsProfileDataTable.Count*3 + 1;
        }
    }
}
