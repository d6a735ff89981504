/*
 * Tests NetworkManager's two TCP links against a loopback TcpListener that plays the far end.
 * Every ReceiviedEvent is queued in a BlockingCollection, and Next takes the events in order with
 * a 5 s limit, so a test sees connect, packet and disconnect events in the order they were raised.
 * The first test writes frames from the peer in awkward pieces to check reassembly. The second
 * checks that a close by the peer ends the server link.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EvdeDor.Entites;
using Xunit;

// Unity-hosted tests share the stand-in's static world.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ClientLinkTests
{
    // The companion app link as NetworkManager uses it: frames written by netPackageBytes come back
    // through SocketHelper whole, even when split, run together and led by stray bytes.
    [Fact]
    public void ClientFramesRoundTripThroughNetworkManager()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for the
        // connect call.
        TcpListener app = new TcpListener(IPAddress.Loopback, 0);
        app.Start();
        var events = new BlockingCollection<NetworkManager.NetworkManagerEventArgs>();
        NetworkManager manager = new NetworkManager();
        manager.ReceiviedEvent += (s, e) => events.Add(e);

        manager.ClientConnect("127.0.0.1", ((IPEndPoint)app.LocalEndpoint).Port);
        Socket peer = app.AcceptSocket();
        NetworkManager.NetworkManagerEventArgs first = Next(events);
        Assert.Equal(DataFrom.CLIENT, first.DataFrom);
        Assert.Equal(NetworkState.CONNECTED, first.NetworkState);

        ClientPacket slope = new ClientPacket { type = 3, data = "{\"slope\":0.05}" };
        ClientPacket setup = new ClientPacket { type = 1, data = "{\"user\":{\"nickname\":\"骑手\"}}" };
        Assert.True(manager.SendClientMessage(slope.netPackageBytes()));
        Assert.True(manager.SendClientMessage(setup.netPackageBytes()));
        // The two packets' length values give the total bytes on the wire. Receive may return
        // fewer bytes than asked, so the loop keeps reading until the buffer is full.
        byte[] sent = new byte[slope.length + setup.length];
        for (int got = 0; got < sent.Length; )
            got += peer.Receive(sent, got, sent.Length - got, SocketFlags.None);
        Assert.Equal(0xBD, sent[0]);
        // The frame starts with 0xBD, followed by an int that is the data length plus 6: the slope
        // data {"slope":0.05} is 14 characters, so the value is 20.
        Assert.Equal(slope.data.Length + 6, NetPackage.readInt32(sent, 1));

        // Two stray bytes lead the echo. The first send of 5 bytes ends inside the first frame's
        // header. After a 50 ms pause, the second send carries the rest of that frame and the
        // whole second frame run together.
        byte[] echo = new byte[] { 1, 2 }.Concat(sent).ToArray();
        peer.Send(echo, 0, 5, SocketFlags.None);
        Thread.Sleep(50);
        peer.Send(echo, 5, echo.Length - 5, SocketFlags.None);
        // Each frame must come back as its own event, in the order the frames were sent.
        foreach (ClientPacket expected in new[] { slope, setup })
        {
            ClientPacket p = Next(events).ClientPacket;
            Assert.Equal(expected.type, p.type);
            Assert.Equal(expected.data, p.data);
        }

        peer.Close();
        Assert.Equal(NetworkState.DISCONNECTED, Next(events).NetworkState);
        // Once the link is down, sending is refused and returns false instead of queuing.
        Assert.False(manager.SendClientMessage(slope.netPackageBytes()));
        app.Stop();
    }

    // The game server link: the server closing the connection ends it, and nothing more is sent.
    [Fact]
    public void TheServerClosingTheLinkDisconnectsIt()
    {
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var events = new BlockingCollection<NetworkManager.NetworkManagerEventArgs>();
        NetworkManager manager = new NetworkManager();
        manager.ReceiviedEvent += (s, e) => events.Add(e);
        manager.ServerConnect("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
        Socket peer = server.AcceptSocket();
        Assert.Equal(NetworkState.CONNECTED, Next(events).NetworkState);
        peer.Close();
        Assert.Equal(NetworkState.DISCONNECTED, Next(events).NetworkState);
        Assert.False(manager.SendServerMessage(new byte[19]));
        server.Stop();
    }

    private static NetworkManager.NetworkManagerEventArgs Next(BlockingCollection<NetworkManager.NetworkManagerEventArgs> events)
    {
        NetworkManager.NetworkManagerEventArgs e;
        // With a 5 s timeout, a missing event fails the test instead of hanging it.
        Assert.True(events.TryTake(out e, 5000));
        return e;
    }
}
