/*
 * Callback shapes for game server messages: every one but GameDataHandlerDelegate gets the raw
 * NetPackage, so each handler parses its JSON Content or ByteData itself; GameDataHandlerDelegate
 * gets a Game3DData instead.
 */
namespace EvdeDor.Entites
{
	/// <summary>
	/// NetworkPlayer reads the connection state as a 4-byte integer at the start of ByteData.
	/// </summary>
	public delegate void NetworkStateHandlerDelegate(NetPackage packet);
	/// <summary>
	/// The ACK's SessionId is stored and stamped on every later package NetworkPlayer sends.
	/// </summary>
	public delegate void ACKDataHandlerDelegate(NetPackage packet);
	public delegate void GameStartHandlerDelegate(NetPackage packet);
	public delegate void GameStopHandlerDelegate(NetPackage packet);
	public delegate void GameEntryHandlerDelegate(NetPackage packet);
	public delegate void GameExitHandlerDelegate(NetPackage packet);
	/// <summary>
	/// Same signature as PlayerOfflineHandlerDelegate, so NetworkPlayer reuses the offline
	/// handler's Invoke here.
	/// </summary>
	public delegate void GameGMExitHandlerDelegate(NetPackage packet);
	public delegate void GameFinishedHandlerDelegate(NetPackage packet);
	public delegate void GameDataHandlerDelegate(Game3DData data);
	public delegate void SpawnPlayerHandlerDelegate(NetPackage packet);
	public delegate void GameSyncTimeHandlerDelegate(NetPackage packet);
	public delegate void PlayerOfflineHandlerDelegate(NetPackage packet);
	public delegate void PlayerRankListHandlerDelegate(NetPackage packet);
	public delegate void GameLoopFinishedHandlerDelegate(NetPackage packet);
	public delegate void GameLoopRankHandlerDelegate(NetPackage packet);
	public delegate void GameRecordsHandlerDelegate(NetPackage packet);
	public delegate void GameRestartHandlerDelegate(NetPackage packet);
	public delegate void MatchRealtimeRankHandlerDelegate(NetPackage packet);
}
