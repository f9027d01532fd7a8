/*
 * Baud rate and stop-bit count kept together as one serial setting value.
 */
namespace OBRELIA.Obdario.NetManager.Driver.Impl.Util
{
	public struct SerialConfig
	{
		public int Baudrate { get; set; }

		public double StopBits { get; set; }
	}
}
