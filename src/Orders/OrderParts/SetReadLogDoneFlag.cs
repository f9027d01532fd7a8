namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// This only exists to set the readlog "done" flag that signals the DP of having read the readlog.
    /// The actual action is done by OrderPartReadLog.
    /// </summary>
    internal class SetReadLogDoneFlag : OrderPart
    {
        public SetReadLogDoneFlag() : base(Mekm.OrderTypes.ReadLog)
        {
        }

        /// <summary>
        /// Does nothing. The part carries only the ReadLog order type and reports no steps.
        /// </summary>
        public override void Execute()
        {
        }

        public override int GetStepCount() => 0;
    }
}
