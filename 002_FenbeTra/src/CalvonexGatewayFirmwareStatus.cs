/*
 * Carries one gateway's serial number, reply flag, firmware update status and message.
 */
namespace FenbeTra
{
	public class CalvonexGatewayFirmwareStatus
	{
		public string SerialNo { get; set; }

		public bool Reply { get; set; }

		public EFirmwareUpdateStatus Status { get; set; }

		public string Message { get; set; }
	}
}
