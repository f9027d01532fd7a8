using System;
using log4net;
using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;

namespace OBRELIA.Obdario.NetManager.Orders
{
    /// <summary>
    /// OrderPart provides a common interface for all actions within an <a cref="Order"/> the can be executed during one
    /// single module connection (e.g. accessing ACC).
    /// </summary>
    /// <remarks>
    /// An order part is the smallest unit of execution. A part can also abort (and could be continued later by the
    /// server if interrupted).
    /// Additional conditions for each part can be defined with the override methods.
    /// 
    /// Notice: Order parts must not store module side information externally, because a module with multiple virtual
    /// ModAddrBytes will cause context interference. This is because <a cref="ObreliaDriver"/> references one
    /// order instance for all virtual modules
    /// </remarks>
    internal abstract class OrderPart
    {
        public OrderTypes OrderType { get; private set; }

        /// <summary>
        /// Connection and Context are assigned after construction. They must be set before
        /// IsObsolete or Execute run, because derived parts dereference both.
        /// </summary>
        internal IoControllerConnection Connection { get; set; }
        internal OrderContext Context { get; set; }

        public event EventHandler OrderProgress;
        public event EventHandler<DriverErrorEventArgs> DriverError;

        // Indicate a user requested abort
        private bool _isAborted;

        // Indicate that the transfer is not finished and will be resumed by a subsequent order
        protected bool ToBeContinued;


        // Actual process, depends on actual part and needs to be overridden
        public abstract void Execute();

        // Overridden by each order part
        public abstract int GetStepCount();

        protected void InvokeProgressChanged()
        {
            // Handlers get null EventArgs. They must read progress from the sender, through
            // GetStepProgress.
            OrderProgress?.Invoke(this, null);
        }

        protected void InvokeDriverError(DriverErrorEventArgs args)
        {
            DriverError?.Invoke(this, args);
        }

        public OrderPart(OrderTypes orderType)
        {
            OrderType = orderType;
        }

        /// <summary>
        /// Abort only raises a flag. A running Execute stops at its next CheckForAbort call, not at
        /// once.
        /// </summary>
        public void Abort()
        {
            _isAborted = true;
        }

        /// <summary>
        /// Derived parts call this between steps. The thrown OrderAbortedException is the only way
        /// a user abort ends Execute.
        /// </summary>
        protected void CheckForAbort()
        {
            if (_isAborted)
            {
                throw new OrderAbortedException();
            }
        }

        /// <summary>
        /// By default a part is never skipped.
        /// </summary>
        public virtual bool IsObsolete()
        {
            return false;
        }

        public virtual int GetStepProgress() => 0;

        public virtual int GetResumedStepsCount() => 0;
    }
}
