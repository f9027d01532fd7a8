using System;
using System.Diagnostics;
using log4net;
using System.Reflection;
using MekmDataSetDa;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OrderTypes = OBRELIA.Obdario.NetManager.Mekm.OrderTypes;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts.CrashRemote
{
    /// <summary>
    /// Order part that optionally sets the mic gain of profile 1 and then starts teach-in on that
    /// same profile.
    /// </summary>
    internal class TeachStart : OrderPart
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private DataSetDa.DaStateRow _stateRow;
        private int _step;

        public TeachStart(DataSetDa.DaStateRow stateRow)
            : base(OrderTypes.CsIIITeachStart)
        {
            _stateRow = stateRow;
        }

        public override void Execute()
        {
            const int profileNr = 1;
            Cs3Profile profile;
            // Without a stored profile value only the teach start runs, so progress ends at 1 of
            // the 3 steps.
            if (!_stateRow.IsCSIII_ProfileNull() && !String.IsNullOrEmpty(_stateRow.CSIII_Profile))
            {
                // Before Teach-In read current settings as they have to be written back entirely
                Log.Info("Reading current profile to adjust MicGain");
                profile = Connection.Cs3ReadProfile(profileNr);
                _step++;
                // Adjust different values as desired, these will be merged with the original profile data
                profile.Para2.MicGain = Int32.Parse(_stateRow.CSIII_Profile);
                Log.Debug("Writing back adjusted MicGain");
                Connection.SendRawIfCommand(IfEndpoints.CanIO, 0x99, profile.Para2.CreateString(profileNr));
                _step++;
            }
            else
            {
                Log.Debug("Not adjusting MicGain"); 
            }

            var response = Connection.Cs3StartTeach(profileNr);
            // Keeps at most the first 100 characters of the reply, so a 250-character reply is cut
            // to characters 0 to 99.
            _stateRow.CSIII_Message = response.Substring(0, Math.Min(response.Length, 100));
            _step++;
        }

        public override int GetStepProgress()
        {
            return _step;
        }

        public override int GetStepCount()
        {
            return 3;
        }
    }
}
