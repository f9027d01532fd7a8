using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Mekm;
using OBRELIA.Obdario.NetManager.Orders;
using System;
using System.Linq;
using log4net;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
  class ShiftBtr : OrderPart
  {
    private readonly long _shiftRuntimeCounter;
    private readonly long _shiftEffectiveCounter;

    private SetBtrState _state;

    /// <summary>
    /// The values double as progress steps out of the 4 from GetStepCount; Done equals the count.
    /// </summary>
    private enum SetBtrState : int
    {
      ReadBtr = 0,
      SetBtr = 1,
      ReadEffBtr = 2,
      SetEffBtr = 3,
      Done = 4
    }

    public ShiftBtr(long shiftRuntimeCounter, long shiftEffectiveCounter)
      : base(OrderTypes.SetBtr)
    {
      this._shiftRuntimeCounter = shiftRuntimeCounter;
      this._shiftEffectiveCounter = shiftEffectiveCounter;
      this._state = SetBtrState.ReadBtr;
    }

    public override void Execute()
    {
      // A zero shift skips both the read and the write for that counter.
      if (_shiftRuntimeCounter != 0)
      {
        long oldVal = Connection.ReadBtrCount();
        _state = SetBtrState.SetBtr;
        // Clamped at zero: an old value of 30 shifted by -50 writes 0, not -20.
        long newVal = Math.Max(0, oldVal + _shiftRuntimeCounter);
        Connection.WriteBtrCount(newVal);
      }
      // Set even when the runtime counter was skipped, so progress keeps moving.
      _state = SetBtrState.ReadEffBtr;
      if (_shiftEffectiveCounter != 0)
      {
        long oldVal = Connection.ReadEffBtrCount();
        _state = SetBtrState.SetEffBtr;
        long newVal = Math.Max(0, oldVal + _shiftEffectiveCounter);
        Connection.WriteEffBtrCount(newVal);
      }
      _state = SetBtrState.Done;
    }

    public override int GetStepProgress()
    {
      return (int)_state;
    }

    public override int GetStepCount()
    {
      return 4;
    }
  }
}
