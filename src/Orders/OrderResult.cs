using System;

namespace OBRELIA.Obdario.NetManager.Orders
{
	/// <summary>
	/// A default value reads as failed, with null DataXml and Reason.
	/// </summary>
	public struct OrderResult
	{
        public bool Success { get; set; }

        public string DataXml { get; set; }

        public Exception Reason { get; set; }
	}
}
