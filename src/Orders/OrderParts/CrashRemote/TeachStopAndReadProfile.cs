using OBRELIA.Obdario.NetManager.Mekm;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts.CrashRemote
{
    class TeachStopAndReadProfile : OrderPart
    {
        private int _step;
        private readonly DataSetDa.DaStateRow _stateRow;

        public TeachStopAndReadProfile(MekmDataSetDa.DataSetDa.DaStateRow stateRow) :
            base(OrderTypes.CsIIITeachStop)
        {
            _stateRow = stateRow;
        }

        public override void Execute()
        {
            // One constant keeps the teach stop, the profile read and the profile string on the
            // same level.
            const int detectionLevel = 1;

            _stateRow.CSIII_Message = Connection.Cs3StopTeach(detectionLevel);
            // _step counts completed steps for progress, and it reaches 2 only when both calls
            // return.
            _step++;

            var profile = Connection.Cs3ReadProfile(detectionLevel);
            _stateRow.CSIII_Profile = profile.CreateString(detectionLevel);
            _step++;
        }

        public override int GetStepProgress()
        {
            return _step;
        }

        public override int GetStepCount()
        {
            return 2;
        }
    }
}
