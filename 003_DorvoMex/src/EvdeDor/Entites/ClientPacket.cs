using System;
using System.Text;

namespace EvdeDor.Entites
{
	/// <summary>
	/// A frame to or from the companion app: head 0xBD, 4-byte big-endian length (JSON bytes + 6),
	/// 1-byte type, UTF-8 JSON. Types: 1 match setup, 2 ride data, 3 slope.
	/// </summary>
	public class ClientPacket
	{
		public const int HeaderLength = 6;

		public byte head = 0xBD;
		public int length;
		public int type;
		public string data;

		/// <summary>
		/// length is set from the UTF-8 size of data, so it also holds for non-ASCII text.
		/// </summary>
		public byte[] netPackageBytes()
		{
			byte[] json = Encoding.UTF8.GetBytes(data ?? string.Empty);
			length = json.Length + HeaderLength;
			byte[] bytes = new byte[length];
			bytes[0] = head;
			NetPackage.writeInt32(length, bytes, 1);
			bytes[5] = (byte)type;
			Buffer.BlockCopy(json, 0, bytes, HeaderLength, json.Length);
			return bytes;
		}
	}
}
