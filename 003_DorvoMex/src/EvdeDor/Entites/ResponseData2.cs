/*
 * Holds serializable ranking and rider records, and the binary packet used to talk to the game
 * server. A packet has a 19-byte header followed by a UTF-8 payload: one header byte, then
 * big-endian length, session id, 16-bit message type, message id and user id. parse turns received
 * bytes into a NetPackage. For sending, populateNetPackage must first set PackageLength to 19 plus
 * the payload size, because netPackageBytes sizes and fills its output from that length. The
 * static helpers read and write big-endian numbers at a given offset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvdeDor.Entites
{
	/**
	 * get-success-history-ranking-list response data
	 */
	[Serializable]
	public class ResponseData2
	{
		public FinalRankUser user;
		public List<FinalRankUser> ranking;
	}

	[Serializable]
	public class RankUser : User, System.ICloneable
	{
		public Vector3 p;
		public Vector3 forward;
		public Quaternion rotation;
		public string arrivedTime;
		public UserOnlineStatus status;
		public float distance;
        public float raceTime; //赛程用时(不包含感应时间)

        public float cadence;
        public int currentWaypointIndex;
        public int[] devices;  // 设备型号 0 Road D7000 /Leader y100 1 Trainer D2000/ Trainer y200
        public float loopTime;
        public  int power; //功率
        public int heart;  //心率
        public float speed; //时速

        public int spawnPoint; //出生点
        
        
        /// <summary>
        /// Returns a plain RankUser even when called on a FinalRankUser, so rank, matchId, created,
        /// deviceZq and deviceSpeed are lost. The devices array is assigned rather than duplicated,
        /// so the clone and the source share one array, and an element changed in one shows in
        /// both.
        /// </summary>
        public object Clone ()
		{
            return new RankUser() {userId = this.userId,nickname = this.nickname,
                 headimg= this.headimg, sex=this.sex,arrivedTime= this.arrivedTime,
                  distance= this.distance,p=this.p, score= this.score,
                  status= this.status, raceTime= this.raceTime,rotation= this.rotation,
                  forward= this.forward,currentWaypointIndex= this.currentWaypointIndex,
                  devices = this.devices,loopTime=this.loopTime,cloth=this.cloth,
                  cadence=this.cadence,power=this.power,heart=this.heart,speed=this.speed,spawnPoint=this.spawnPoint};
        }
    }

	[Serializable]
	public class FinalRankUser : RankUser
	{
		public int rank;
		public long matchId;
		public string created;
        public int deviceZq;//计算器型号
        public int deviceSpeed;//传感器型号
	}

	/// <summary>
	/// As a struct, a NetPackage is copied on every assignment, return and by-value pass, and
	/// changing a copy leaves the original alone. populateNetPackage sets the length on the
	/// instance it is called on and hands back a copy.
	/// </summary>
	[Serializable]
	public struct NetPackage
	{
		private byte header;
		private int packageLen;
		private int sessionId;
		private short messageType;
		private int messageId;
		private int userId;
        private string content;
		private byte[] byteData;

		public byte Header {
			get {
				return header;
			}
			set {
				header = value;
			}
		}

		public int PackageLength {
			get {
				return packageLen;
			}
			set {
				packageLen = value;
			}
		}

		public int SessionId {
			get {
				return sessionId;
			}
			set {
				sessionId = value;
			}

		}

		public short MessageType {
			get {
				return messageType;
			}
			set {
				messageType = value;
			}
		}

		public int MessageId {
			get {
				return messageId;
			}
			set {
				messageId = value;
			}
		}

		public int UserId {
			get {
				return userId;
			}
			set {
				userId = value;
			}
		}

        /// <summary>
        /// Reading decodes lazily: while content is null and byteData is set, the bytes are turned
        /// into a string once and cached. Writing a string also re-encodes byteData. Writing null
        /// clears only the string, so byteData keeps its old bytes and the next read decodes them
        /// again.
        /// </summary>
        public string Content
        {
            get
            {
                if (content == null)
                    if (ByteData != null)
                    {
                        this.content = System.Text.Encoding.UTF8.GetString(this.ByteData);
                    }
                return content;
            }
            set
            {
                content = value;
                if(content!=null)
                byteData = System.Text.Encoding.UTF8.GetBytes(value);
            }
        }

        public byte[] ByteData{
			get{
				return byteData;
			}
			// Replacing the bytes leaves any cached content string as it is, so Content shows the
			// new bytes only if content was still null.
			set{
				byteData = value;
			}
		}

		/// <summary>
		/// Offsets: header at 0, length at 1 to 4, session id at 5 to 8, type at 9 to 10, message
		/// id at 11 to 14, user id at 15 to 18, payload from 19. A length of 25 gives a 6-byte
		/// payload from bytes 19 to 24, and bytes past the length are ignored. If the length
		/// exceeds data.Length, a default package with every field zero is returned. Input too
		/// short for the fields read makes ConstrainedCopy throw.
		/// </summary>
		public static NetPackage parse(byte[] data)
		{
			NetPackage package = new NetPackage();
			int cursor = 0;
			// header
			cursor += 1;

			// package length
			int length = readInt32(data, cursor);
			cursor += 4;
            //不足一个包长度
            if (length>data.Length)
                return package;

			// session id
			int sessionId = readInt32(data, cursor);
			cursor += 4;

            // message type
            short messageType = readInt16(data, cursor);
			cursor += 2;

			// message id
			int messageId = readInt32(data, cursor);
			cursor += 4;

			// userId
			int userId = readInt32(data, cursor);
			cursor += 4;
			//------------------------------

			package.Header = data[0];
			package.PackageLength = length;
			package.MessageType = messageType;
			package.MessageId = messageId;
			package.SessionId = sessionId;
			package.UserId = userId;

            // data
            
            
            if (length > 19)
            {
                // Setting Content below also fills ByteData, so the parsed package carries the
                // payload in both forms.
                byte[] jsonByteData = new byte[length - 19];
                System.Buffer.BlockCopy(data, 19, jsonByteData, 0, length - 19);

                package.Content = System.Text.Encoding.UTF8.GetString(jsonByteData);
            }

            
			return package;
		}

        /**
         * includes payload
         **/
        public NetPackage populateNetPackage()
        {
            // 19 is the header size, 1 + 4 + 4 + 2 + 4 + 4. A 10-byte payload gives 29, and no
            // ByteData gives 19.
            int length = 19;
            if (this.ByteData != null)
            {
                length += this.ByteData.Length;
            }

            this.PackageLength = length;

            return this;
        }
        /**
		 * big-endian
		 */
        public byte[] netPackageBytes()
		{

			// The array has PackageLength bytes, so that length must already cover the header and
			// payload. With 0, the write to index 0 throws, and with less than 19 plus the
			// payload, the copy loops run past the end. Each number comes from BitConverter in
			// host order and is reversed on little-endian machines, so it is written big-endian.
			// For example, 29 goes out as 00 00 00 1D at offsets 1 to 4.
			byte[] netPackageBytes = new byte[PackageLength];

			//Header 
			netPackageBytes[0] = Header;
			int _cursorIndex = 0;
			_cursorIndex++;

			//PackageLength
			byte[] bytesInt32 = System.BitConverter.GetBytes(this.PackageLength);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(bytesInt32);
			for (int i = 0; i < 4; i++)
				netPackageBytes[_cursorIndex + i] = bytesInt32[i];

			_cursorIndex += 4;

			//SessionId
			bytesInt32 = System.BitConverter.GetBytes(SessionId);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(bytesInt32);
			for (int i = 0; i < 4; i++)
				netPackageBytes[_cursorIndex + i] = bytesInt32[i];

			_cursorIndex += 4;

			//MessageType
			byte[] bytesInt16 = System.BitConverter.GetBytes(this.MessageType);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(bytesInt16);
			for (int i = 0; i < 2; i++)
				netPackageBytes[_cursorIndex + i] = bytesInt16[i];

			_cursorIndex += 2;

			//MessageId
			bytesInt32 = System.BitConverter.GetBytes(this.MessageId);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(bytesInt32);
			for (int i = 0; i < 4; i++)
				netPackageBytes[_cursorIndex + i] = bytesInt32[i];

			_cursorIndex += 4;


			//UserId
			bytesInt32 = System.BitConverter.GetBytes(this.UserId);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(bytesInt32);
			for (int i = 0; i < 4; i++)
				netPackageBytes[_cursorIndex + i] = bytesInt32[i];

			_cursorIndex += 4;

			if (ByteData != null)
			{
				for (int i = 0; i < ByteData.Length; i++)
					netPackageBytes[_cursorIndex + i] = ByteData[i];
			}
			return netPackageBytes;
		}

		/**
		*	big-endian, written into the given buffer
		*/
		public byte[] netPackageBytes(byte[] data)
		{
			//Header 
			data[0] = Header;
			// Writes the same layout into the caller's buffer from index 0. The buffer must hold
			// at least 19 bytes plus the payload, and bytes after the packet stay as they were.
			int _cursorIndex = 0;
			_cursorIndex++;

			//PackageLength
			byte[] bytesInt32 = System.BitConverter.GetBytes(this.PackageLength);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(bytesInt32);
			for (int i = 0; i < 4; i++)
				data[_cursorIndex + i] = bytesInt32[i];

			_cursorIndex += 4;

			//SessionId
			bytesInt32 = System.BitConverter.GetBytes(SessionId);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(bytesInt32);
			for (int i = 0; i < 4; i++)
				data[_cursorIndex + i] = bytesInt32[i];

			_cursorIndex += 4;

			//MessageType
			byte[] bytesInt16 = System.BitConverter.GetBytes(this.MessageType);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(bytesInt16);
			for (int i = 0; i < 2; i++)
				data[_cursorIndex + i] = bytesInt16[i];

			_cursorIndex += 2;

			//MessageId
			bytesInt32 = System.BitConverter.GetBytes(this.MessageId);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(bytesInt32);
			for (int i = 0; i < 4; i++)
				data[_cursorIndex + i] = bytesInt32[i];

			_cursorIndex += 4;


			//UserId
			bytesInt32 = System.BitConverter.GetBytes(this.UserId);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(bytesInt32);
			for (int i = 0; i < 4; i++)
				data[_cursorIndex + i] = bytesInt32[i];

			_cursorIndex += 4;

			if (ByteData != null)
			{
				for (int i = 0; i < ByteData.Length; i++)
					data[_cursorIndex + i] = ByteData[i];
			}

			return data;
		}

        /// <summary>
        /// Copies the 8 bytes at startIndex and reverses them on little-endian hosts, so the value
        /// is read big-endian. Fewer than 8 bytes from startIndex makes ConstrainedCopy throw. The
        /// Int32, Int16 and float readers below work the same way with 4, 2 and 4 bytes.
        /// </summary>
        public static long readInt64(byte[] data, int startIndex)
		{
			byte[] int64Bytes = new byte[8];
			System.Array.ConstrainedCopy(data, startIndex, int64Bytes, 0, 8);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(int64Bytes);
			return System.BitConverter.ToInt64(int64Bytes, 0);
		}

		public static int readInt32(byte[] data, int startIndex)
		{
			byte[] int32Bytes = new byte[4];
			System.Array.ConstrainedCopy(data, startIndex, int32Bytes, 0, 4);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(int32Bytes);
			return System.BitConverter.ToInt32(int32Bytes, 0);
		}

		public static short readInt16(byte[] data, int startIndex)
		{
			byte[] int16Bytes = new byte[2];
			System.Array.ConstrainedCopy(data, startIndex, int16Bytes, 0, 2);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(int16Bytes);
			return System.BitConverter.ToInt16(int16Bytes, 0);
		}

		/// <summary>
		/// Writes big-endian and returns the index just past the written bytes, so calls can be
		/// chained: writing at 5 returns 9. The other write helpers follow the same pattern.
		/// </summary>
		public static int writeInt32(int value, byte[] data, int startIndex)
		{
			byte[] _int32Bytes = System.BitConverter.GetBytes(value);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(_int32Bytes);
			for (int i = 0; i < 4; i++)
				data[startIndex + i] = _int32Bytes[i];
			return startIndex + 4;
		}

		public static int writeInt16(short value, byte[] data, int startIndex)
		{
			byte[] _int16Bytes = System.BitConverter.GetBytes(value);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(_int16Bytes);
			for (int i = 0; i < 2; i++)
				data[startIndex + i] = _int16Bytes[i];
			return startIndex + 2;
		}

		/// <summary>
		/// Stores the float's 4 IEEE 754 bytes in big-endian order.
		/// </summary>
		public static int writeFloat(float value, byte[] data, int startIndex)
		{
			byte[] _floatBytes = System.BitConverter.GetBytes(value);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(_floatBytes);
			for (int i = 0; i < 4; i++)
				data[startIndex + i] = _floatBytes[i];

			return startIndex + 4;
		}

		public static float readFloat(byte[] data, int startIndex)
		{
			byte[] floatBytes = new byte[4];
			System.Array.ConstrainedCopy(data, startIndex, floatBytes, 0, 4);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(floatBytes);
			return System.BitConverter.ToSingle(floatBytes, 0);
		}

		public static int writeInt64(long value, byte[] data, int startIndex)
		{
			byte[] _int64Bytes = System.BitConverter.GetBytes(value);
			if (System.BitConverter.IsLittleEndian)
				System.Array.Reverse(_int64Bytes);
			for (int i = 0; i < 8; i++)
				data[startIndex + i] = _int64Bytes[i];
			return startIndex + 8;
		}
	}

	[Serializable]
	public class AIPlayerResp
	{
		public int message_code;
		public string message_info;
		public List<RankUser> data;
	}
}
