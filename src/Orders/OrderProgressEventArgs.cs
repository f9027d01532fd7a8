using System;

namespace OBRELIA.Obdario.NetManager.Orders
{
    [Serializable]
    public class OrderProgressEventArgs : EventArgs
    {
        public int OrderId { get; private set; }

        public int StepsCompleted { get; }

        public int StepsResumed { get; private set; }

        public int StepsTotal { get; }

        public int PercentDone
        {
            // Integer division truncates: 2 of 3 steps gives 66. A StepsTotal of zero throws
            // DivideByZeroException.
            get { return StepsCompleted*100/StepsTotal; }
        }

        internal OrderProgressEventArgs(int orderId, int stepsCompleted, int stepsTotal,int stepsResumed)
        {
            OrderId = orderId;
            StepsCompleted = stepsCompleted;
            StepsTotal = stepsTotal;
            StepsResumed = stepsResumed;
        }
    }
}
