using System;

namespace EvdeDor.Entites
{
	/// <summary>
	/// A rider's profile, as the companion app and the game server send it.
	/// </summary>
	[Serializable]
	public class User
	{
		public int userId;
		public string nickname;
		public string headimg;
		public int sex;
		public int score;
		public int cloth; // 车衣，选择自行车模型
	}
}
