using System;
using System.Collections.Generic;
using OBRELIA.Obdario.IndoorLocator.Api;

namespace OBRELIA.Obdario.NetManager.Driver
{
	/// <summary>
	/// Setters are internal, so only this assembly fills in the event data.
	/// </summary>
	public class ModulePositionsReceivedEventArgs : EventArgs
	{
		public uint ModuleAddress { get; internal set; }
		public int DbId { get; internal set; }
		public IList<GprmcData> Positions { get; internal set; }
	}
}
