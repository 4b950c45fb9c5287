/*
 * Builds a serializable token identity from marshaled token info by copying the provider, slot and
 * serial number and reducing the slot flags and Stationary field to two booleans, which ToString
 * then formats for display.
 */
using System;
namespace VELVARIA.Crypt
{
	[Serializable]
	public class UADongleId
	{
		public string ProviderName { get; private set; }

		public int SlotId { get; private set; }

		public string TokenSerialNumber { get; private set; }

		public bool RemoteSlot { get; private set; }

		public bool UseNamedKeys { get; private set; }

		public static UADongleId FromInfo(UADonglesTokenInfo info)
		{
			return new UADongleId
			{
				ProviderName = info.ProviderName,
				SlotId = info.SlotId,
				TokenSerialNumber = info.TokenSerialNumber,
				RemoteSlot = ((info.SlotFlags & UADonglesSlotFlags.UADonglesSlotFlags_RemoteSlot) != 0),
				UseNamedKeys = (info.Stationary != 0)
			};
		}

		public override string ToString()
		{
			return "Provider: " + ProviderName + ", Slot: " + SlotId + ", SerialNumber: " + TokenSerialNumber + ", IsRemoteSlot: " + RemoteSlot + ", UseNamedKeys: " + UseNamedKeys;
		}
	}
}
