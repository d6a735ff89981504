/*
 * Another rider's game-server session: Sends wraps a payload in a NetPackage carrying this rider's
 * user id and asserts it went out, every DATA packet received queues in Got, and Gets drains Got
 * until the wanted type arrives.
 */
using System.Collections.Concurrent;
using EvdeDor.Entites;
using Xunit;

// Another rider on a game server session of the test's own, through the game's NetworkManager.
class ServerRider : NetworkManager
{
    public readonly BlockingCollection<NetPackage> Got = new BlockingCollection<NetPackage>();
    readonly int userId;

    public ServerRider(int userId)
    {
        this.userId = userId;
        ReceiviedEvent += (s, e) => { if (e.DataType == DataType.DATA) Got.Add(e.ServerPacket); };
    }

    public void Sends(MessageType type, byte[] data)
    {
        var p = new NetPackage { Header = 0xBD, MessageType = (short)type, UserId = userId, ByteData = data };
        p.populateNetPackage();
        Assert.True(SendServerMessage(p.netPackageBytes()));
    }

    public NetPackage Gets(MessageType type)
    {
        NetPackage p;
        // Other types are dropped, and each take waits at most 5 s and fails the test on timeout.
        do Assert.True(Got.TryTake(out p, 5000)); while (p.MessageType != (short)type);
        return p;
    }
}
