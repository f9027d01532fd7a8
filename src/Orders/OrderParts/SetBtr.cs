/*
 * Writes new runtime and effective runtime counters to the module, treating -1 as "leave
 * unchanged", and reports progress through a three-value state.
 */
using OBRELIA.Obdario.NetManager.Mekm;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
	internal class SetBtr : OrderPart
	{
		private readonly long _newRuntimeCounter;
		private readonly long _newEffectiveCounter;
		private SetBtrState _state;

		public SetBtr(long newRuntimeCounter, long newEffectiveCounter) : base(OrderTypes.SetBtr)
		{
			_newRuntimeCounter = newRuntimeCounter;
			_newEffectiveCounter = newEffectiveCounter;
			_state = SetBtrState.SetBtr;
		}

		public override void Execute()
		{
			if (_newRuntimeCounter != -1L)
			{
				Connection.WriteBtrCount(_newRuntimeCounter);
			}
			// The state moves through 0, 1, 2 against a step count of 2. If a write throws,
			// progress stays at the step that failed.
			_state = SetBtrState.SetEffBtr;
			if (_newEffectiveCounter != -1L)
			{
				Connection.WriteEffBtrCount(_newEffectiveCounter);
			}
			_state = SetBtrState.Done;
		}

		public override int GetStepProgress()
		{
			return (int) _state;
		}

		public override int GetStepCount()
		{
			return 2;
		}

		private enum SetBtrState
		{
			SetBtr,
			SetEffBtr,
			Done
		}
	}
}
