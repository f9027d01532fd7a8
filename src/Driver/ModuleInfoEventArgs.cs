using System;

namespace OBRELIA.Obdario.NetManager.Driver
{
	[Serializable]
	public class ModuleInfoEventArgs : EventArgs
	{
		/// <summary>
		/// Values are explicit and have gaps, so reordering members leaves their numbers unchanged.
		/// </summary>
		public enum ModuleAction
		{
			PingSent = 1,
			PingTimeout = 3,
			Connecting = 4,
			ConnectError = 6,
			ObdaRioHandshake = 7,
			ObdaRioError = 9,
			PasswordRequired = 10,
			NoPasswordConfigured = 11,
			PasswordWrong = 12,
			MacFilterMismatch = 64,
			CoDFilterMismatch=65
		}

		internal ModuleInfoEventArgs(ModuleAddress moduleAddress, ModuleAction currentAction, DateTime nextConnectTry, Exception exception = null)
		{
			ModuleAddress = moduleAddress;
			CurrentAction = currentAction;
			NextConnectTry = nextConnectTry;
			Exception = exception;
		}

		/// <summary>
		/// Unlike the other properties, this one has a public setter, so subscribers can change it
		/// after construction.
		/// </summary>
		public DateTime NextConnectTry { get; set; }
		public ModuleAddress ModuleAddress { get; private set; }
		public ModuleAction CurrentAction { get; private set; }
		public Exception Exception { get; private set; }
	}
}
