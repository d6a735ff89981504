/*
 * Merges two connections, a SocketHelper on the client side and a GameNetwork on the server side,
 * into one ReceiviedEvent. Each helper's events are rewrapped as NetworkManagerEventArgs, tagged
 * with where they came from and whether they carry a state change or data. State changes are also
 * stored in ClientState or ServerState. Those stored states gate the send methods, which send only
 * while the matching side is CONNECTED.
 */
using System;
using System.Net.Sockets;

using RacingGameKit.Helpers;
using EvdeDor.Entites;

/// <summary> 
/// 同时处理服务器与客户端的数据交换，针对单机策略，使用环回地址
/// 处理的数据都要使用主消息对象 packet来进行交互
/// 此类中的事前都是处理从员工推上来的数据
/// 此类中收到的数据ClientHelper主要来源员工模块。
/// </summary> 
public class NetworkManager:System.Object
{
    /// <summary>
    /// The constructor used sets DataFrom and DataType, so only one of ClientPacket, ServerPacket
    /// or NetworkState holds a value for a given event.
    /// </summary>
    public class NetworkManagerEventArgs : EventArgs
    {
		public NetworkManagerEventArgs(ClientPacket packet)
        {
            DataFrom = DataFrom.CLIENT;
            ClientPacket = packet;
            DataType = DataType.DATA;
        }

        public NetworkManagerEventArgs(NetPackage packet)
        {
            DataFrom = DataFrom.SERVER;
            ServerPacket = packet;
            DataType = DataType.DATA;
        }

        public NetworkManagerEventArgs(DataFrom from, NetworkState state)
        {
            DataFrom = from;
            NetworkState = state;
            DataType = DataType.STATE;
        }

        #region properties
        public DataFrom DataFrom { get; set; }
        public DataType DataType { get; set; }
        public ClientPacket ClientPacket { get; set; }
        public NetPackage ServerPacket { get; set; }
        public NetworkState NetworkState { get; set; }
		#endregion
    }

    /// <summary>
    /// Both states start at NOCONNECT, and both helpers are subscribed before any connect call, so
    /// the first state change is seen.
    /// </summary>
    public NetworkManager()
    {
        ClientState = NetworkState.NOCONNECT;
        ServerState = NetworkState.NOCONNECT;
        clientHelper = new SocketHelper();
        clientHelper.ReciviedEvent += OnClientReceivedEvent;
        serverHelper = new GameNetwork();
        serverHelper.ReciviedEvent += OnReceivedEvent;
    }

    /// <summary>
    /// Double-checked locking: the outer check skips the lock once the instance exists, and the
    /// inner check stops two threads that both passed the outer one from making two instances. The
    /// constructor is public, so new NetworkManager() gives instances apart from this one.
    /// </summary>
    public static NetworkManager getInstance()
    {
        if (_instance == null)
        {
            lock (lockHelper)
            {
                if (_instance == null)
                {
                    _instance = new NetworkManager();
                }
            }
        }
        return _instance;
    }

    /// <summary>
    /// Event，NetworkAgent会进入接受
    /// </summary> 
    public event EventHandler<NetworkManagerEventArgs> ReceiviedEvent;

    // 状态类
    /***********************   属性  ************************************/
    public NetworkState ClientState{ get; set;}  
    public NetworkState ServerState { get; set; }

    /// <summary>
    /// 用于客户端连接资源服务器
    /// </summary>
    public void ClientConnect (string ip, int port)
    {
        clientHelper.connect (ip, port);
    }
    /// <summary>
    /// 服务器监听端口 
    /// </summary>
    public void ServerConnect(string ip,int port)
    {
        serverHelper.connect(ip, port);
    }

    public void OnClientReceivedEvent(object sender, SocketHelper.SocketCustomEventArgs args)
    {
        switch (args.DataType)
        {
            case DataType.STATE:
                // The state is stored before the event is raised, so handlers reading ClientState
                // already see the new value.
                ClientState = args.State;
                onRaiseReceivedEvent(new NetworkManagerEventArgs(DataFrom.CLIENT,ClientState));
                break;
            case DataType.DATA:
                onRaiseReceivedEvent(new NetworkManagerEventArgs(args.Data));
                break;
        }
    }

    public void OnReceivedEvent(object sender, GameNetwork.SocketCustomEventArgs args)
    {
        switch(args.DataType)
        {
            case DataType.STATE:
                // The state is stored before the event is raised, so handlers reading ServerState
                // already see the new value.
                ServerState = args.State;
                onRaiseReceivedEvent(new NetworkManagerEventArgs(DataFrom.SERVER,ServerState));
                break;
            case DataType.DATA:
                // Server data goes out tagged DataFrom.SERVER by the NetPackage constructor of the
                // event args.
                onRaiseReceivedEvent(new NetworkManagerEventArgs(args.Data));
                break;
        }
    }


    protected virtual void onRaiseReceivedEvent(NetworkManagerEventArgs args)
    {
        // Copying to a local means a subscriber removed between the null check and the call cannot
        // turn this into a call on null.
        EventHandler<NetworkManagerEventArgs> handler=ReceiviedEvent;
        if (handler!=null)
        {
            handler(this, args);
        }
    }

    /// <summary>
    /// 关闭接收作用
    /// </summary>
    public void Close()
    {
        clientHelper.Closed();
        serverHelper.Closed();
    }

    // 发送数据包
    public bool SendServerMessage(byte[] data)
    {
        // Returns false without sending when the server side is not CONNECTED; the data is not
        // kept for later.
        if (serverHelper != null && ServerState == NetworkState.CONNECTED)
        {
            serverHelper.SendMessage(data);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 向服务器发送数据
    /// </summary>
    /// <returns><c>true</c>, if client message was sent, <c>false</c> otherwise.</returns>
    /// <param name="data">Data.</param>
    public bool SendClientMessage(byte[] data)
    {
        // Same gate for the client side: nothing is sent, and false is returned, unless
        // ClientState is CONNECTED.
        if (clientHelper != null && ClientState == NetworkState.CONNECTED)
        {
            clientHelper.SendMessage(data);
            return true;
        }
        return false;
    }
    #region Fields

    private GameNetwork serverHelper;
    private SocketHelper clientHelper;

    //服务器
    private static volatile NetworkManager _instance = null;
    private static readonly object lockHelper = new object();

    #endregion
}
