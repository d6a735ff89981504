/*
 * Keeps one shared TCP connection to the game server and turns its byte stream into NetPackage
 * values. connect starts an asynchronous connect and waits up to five seconds. On success,
 * ConnectCallback sets IsConnected, raises CONNECTED and starts the receive loop. In that loop,
 * ReceiveCallback appends each read to a StateObject buffer, cuts out every complete packet that
 * starts with a 0xBD byte, and starts the next read. Packets and connection states both reach
 * listeners through ReciviedEvent, raised from socket callbacks that may run off Unity's main
 * thread. Closed and Disconnected release the socket and null the field. Receive callbacks compare
 * their socket to that field, so a replaced socket reports no state change.
 */
using System;
using System.Net.Sockets;
using System.Net;
using UnityEngine;
using EvdeDor.Entites;

public class GameNetwork
{
    //单例
    private static volatile GameNetwork _instance = null;
    private static readonly object lockHelper = new object();

    private Socket socket;

    /// <summary>
    /// The volatile field plus the second null check inside the lock make only one instance get
    /// created, even when several threads call this first at once.
    /// </summary>
    public static GameNetwork getInstance()
    {
        if (_instance == null)
            lock (lockHelper)
            {
                if (_instance == null)
                    _instance = new GameNetwork();
            }

        return _instance;
    }

    private string remoteHost;
    private int port;

    public bool IsConnected { get; set; }

    /// <summary>
    /// The address must be a literal IP, since IPAddress.Parse does not resolve host names, and any
    /// existing socket is closed first. true means the attempt finished within five seconds, and a
    /// refused connection also finishes. Whether it actually connected is shown by IsConnected and
    /// by the CONNECTED or NOCONNECT event.
    /// </summary>
    public bool connect(string ip, int port)
    {
        remoteHost = ip;
        this.port = port;

        IPAddress ipa = IPAddress.Parse(ip);
        IPEndPoint ipe = new IPEndPoint(ipa, port);
        if (socket != null)
            this.Closed();
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        IAsyncResult result = socket.BeginConnect(ipe, new AsyncCallback(ConnectCallback), socket);
        bool success = result.AsyncWaitHandle.WaitOne(5000, true);
        // On timeout, Closed releases the half-open socket.
        if (!success)
        {
            this.Closed();
            Debug.Log("connect Time Out");

        }
        return success;
    }

    /// <summary>
    /// Repeats the last connect with the stored ip and port. Before any connect, remoteHost is null
    /// and IPAddress.Parse throws.
    /// </summary>
    public bool reconnect()
    {
        return connect(remoteHost, port);
    }

    private void ConnectCallback(IAsyncResult asyncConnect)
    {
        try
        {
            var client = asyncConnect.AsyncState as System.Net.Sockets.Socket;
            client.EndConnect(asyncConnect);
            IsConnected = true;
            this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.CONNECTED));
            Receive(this, socket);
            Debug.Log("connect to game server success");
        }
        catch (SocketException e)
        {

            // A failed connect raises NOCONNECT, then Closed releases the socket.
            Debug.Log(string.Empty + e.Message + ", " + e.SocketErrorCode);
            this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.NOCONNECT));
            IsConnected = false;
            this.Closed();
            return;
        }
    }

    /// <summary>
    /// Each connection gets a fresh StateObject, so bytes left from an earlier socket never mix
    /// with the new stream. Each read takes at most BufferSize (4096) bytes.
    /// </summary>
    private static void Receive(GameNetwork worker, Socket client)
    {
        try
        {
            // Create the state object.
            StateObject state = new StateObject();
            state.workSocket = client;
            state.worker = worker;
            client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
        }
        catch (Exception e)
        {
            Console.WriteLine(e.ToString());
        }
    }

    private static void ReceiveCallback(IAsyncResult ar)
    {
        StateObject state = ar.AsyncState as StateObject;
        try
        {
            int readBytes = state.workSocket.EndReceive(ar);
            if (readBytes > 0)
            {
                // New bytes go after the unparsed bytes kept from earlier reads.
                System.Buffer.BlockCopy(state.buffer, 0, state.receivedBuffer, state.receivedBytes, readBytes);
                state.receivedBytes += readBytes;
            }
            else
            {
                // The server closed the connection; a socket that Closed or Disconnected already let go is left alone.
                if (state.workSocket == state.worker.socket && state.worker.IsConnected)
                    state.worker.Disconnected();
                return;
            }

            // A header alone is 19 bytes, so with fewer nothing can be decoded yet.
            if (state.receivedBytes < 19)
            {

                state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                return;
            }

            int beginIndex = -1;
            // Each pass decodes at most one packet. Example: 3 stray bytes, then 0xBD with length
            // 25, and 28 bytes buffered. beginIndex is 3, and 28 - 3 = 25 covers the packet. Its
            // 6-byte payload ends at cursor 28, and receivedBytes drops to 0, which discards the
            // stray bytes too.
            while (state.receivedBytes >= 19)
            {
                beginIndex = -1;
                //find header
                for (int i = 0; i < state.receivedBytes; i++)
                {
                    byte b = state.receivedBuffer[i];
                    //found header
                    if (b == 0xBD)
                    {
                        beginIndex = i;
                        break;
                    }
                }
                //receivedBuffer has no header

                if (beginIndex == -1)
                {
                    state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                    return;
                }
                // The partial header is kept, together with any stray bytes before it, until a
                // later read completes it.
                if (state.receivedBytes - beginIndex < 19)
                {
                    state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                    return;
                }


                int cursor = beginIndex;
                cursor += 1;
                // Lengths below 19 are dropped one header byte at a time. A packet longer than
                // what is buffered waits for more reads. A length above 40960 throws away
                // everything buffered, and the rest of that packet is then scanned for 0xBD like
                // any other bytes.
                int length = NetPackage.readInt32(state.receivedBuffer, cursor);
                cursor += 4;

                //invalid length, drop this header byte and look for the next one
                if (length < 19)
                {
                    // Removes everything up to and including this 0xBD and shifts the rest to the
                    // front. With beginIndex 2 and 30 bytes buffered, 27 remain.
                    state.receivedBytes -= beginIndex + 1;
                    System.Buffer.BlockCopy(state.receivedBuffer, beginIndex + 1, state.receivedBuffer, 0, state.receivedBytes);
                    continue;
                }

                //the package is not fully received
                if (length > (state.receivedBytes - beginIndex))
                {
                    //invalid lenth
                    if (length > 40960)
                        state.receivedBytes = 0;

                    // continue to receive
                    state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new System.AsyncCallback(ReceiveCallback), state);
                    return;
                }


                int sessionId = NetPackage.readInt32(state.receivedBuffer, cursor);
                cursor += 4;
                short messageType = NetPackage.readInt16(state.receivedBuffer, cursor);
                cursor += 2;
                int messageId = NetPackage.readInt32(state.receivedBuffer, cursor);
                cursor += 4;
                int userId = NetPackage.readInt32(state.receivedBuffer, cursor);
                cursor += 4;

                NetPackage package = new NetPackage();
                package.Header = state.receivedBuffer[beginIndex];
                package.PackageLength = length;
                package.MessageType = messageType;
                package.MessageId = messageId;
                package.SessionId = sessionId;
                package.UserId = userId;
                // The payload is copied out, so later compaction of receivedBuffer leaves the
                // delivered package unchanged.
                if (length - 19 > 0)
                {
                    byte[] data = new byte[length - 19];
                    System.Buffer.BlockCopy(state.receivedBuffer, cursor, data, 0, length - 19);
                    package.ByteData = data;
                    cursor += data.Length;
                }

                // Handlers run here, inside the receive callback, before compaction and before the
                // next read starts.
                state.worker.onRaiseReceivedEvent(new SocketCustomEventArgs(package));
                // cursor is an absolute index equal to beginIndex plus length, so the stray bytes
                // and the packet are removed together.
                state.receivedBytes -= cursor;
                //compact receivedBuffer
                System.Buffer.BlockCopy(state.receivedBuffer, cursor, state.receivedBuffer, 0, state.receivedBytes);
            }
            //No enough package to parse wait for it
            state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new System.AsyncCallback(ReceiveCallback), state);
        }
        catch (Exception e)
        {
            // A socket closed by Closed or Disconnected while a read is pending also ends up here.
            // The check below keeps that from being reported as a lost link.
            Console.WriteLine(e.ToString());
            Debug.Log(e.StackTrace);
            Debug.Log(e.Message);
            // Receiving has stopped: the current link is lost.
            if (state.workSocket == state.worker.socket && state.worker.IsConnected)
            {
                state.worker.IsConnected = false;
                state.worker.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.LOSTCONNECTED));
            }
            return;
        }
    }

    /// <summary>
    /// Holds the state of one connection's receive loop. buffer takes a single read, and
    /// receivedBuffer (40 × 4096 = 163840 bytes) holds bytes not yet parsed. receivedBytes counts
    /// how many of them are valid.
    /// </summary>
    public class StateObject
    {
        // Client  socket.
        public Socket workSocket = null;
        // Size of receive buffer.
        public const int BufferSize = 1024 * 4;

        public GameNetwork worker;

        public int receivedBytes = 0;

        public byte[] buffer = new byte[BufferSize];

        public byte[] receivedBuffer = new byte[40 * BufferSize];
    }

    /// <summary>
    /// A blocking receive loop. It reads up to 19 header bytes, looks for 0xBD among them, then
    /// reads exactly length - 19 payload bytes into receive before raising the package. Socket
    /// errors raise DISCONNECTED when the call was interrupted and LOSTCONNECTED otherwise, and the
    /// loop goes on. Any other exception closes the socket and ends the loop.
    /// </summary>
    private void ReceiveSorket()
    {
        byte[] receive = new byte[40960];
        byte[] header = new byte[19];

        int offset = 0;
        while (true)
        {
            try
            {
                int recvLen = socket.Receive(header, 0, 19, SocketFlags.None);
                if (recvLen <= 0)
                {
                    this.Closed();
                    break;
                }

                int beginIndex = -1;
                for (int i = 0; i < recvLen; i++)
                {
                    byte b = header[i];
                    if (b == 0xBD)
                    {
                        beginIndex = i;
                        break;
                    }
                }
                if (beginIndex == -1)
                    continue;

                int cursor = beginIndex;
                cursor += 1;
                int length = NetPackage.readInt32(header, cursor);
                cursor += 4;
                // Skips the chunk when the length is shorter than a header, or when the payload
                // would not fit the 40960-byte receive buffer.
                if (length < 19 || length - 19 > receive.Length)
                    continue;
                int sessionId = NetPackage.readInt32(header, cursor);
                cursor += 4;
                short messageType = NetPackage.readInt16(header, cursor);
                cursor += 2;
                int messageId = NetPackage.readInt32(header, cursor);
                cursor += 4;
                int userId = NetPackage.readInt32(header, cursor);
                cursor += 4;

                if (length - 19 > 0)
                {

                    int totalBytes = length - 19;
                    offset = 0;
                    while (offset < totalBytes)
                    {
                        recvLen = socket.Receive(receive, offset, totalBytes - offset, SocketFlags.None);
                        offset += recvLen;
                    }
                }

                NetPackage package = new NetPackage();
                package.Header = 0xBD;
                package.PackageLength = length;
                package.MessageType = messageType;
                package.MessageId = messageId;
                package.SessionId = sessionId;
                package.UserId = userId;
                if (length - 19 > 0)
                {
                    byte[] data = new byte[length - 19];
                    Array.Copy(receive, 0, data, 0, length - 19);
                    package.ByteData = data;
                }
                this.onRaiseReceivedEvent(new SocketCustomEventArgs(package));
            }
            catch (SocketException ex)
            {
                if (ex.ErrorCode == (int)SocketError.Interrupted)
                {
                    this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.DISCONNECTED));
                }
                else
                {
                    this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.LOSTCONNECTED));
                }
            }
            catch (Exception ex)
            {
                Debug.Log("Failed to serverSocket error." + ex.StackTrace);
                Debug.Log("Failed to serverSocket error." + ex.GetType());
                this.Closed();
                break;
            }


        }
    }

    /// <summary>
    /// Closes the connection on request and raises NOCONNECT. The finally block closes any socket
    /// and nulls the field, so the next connect builds a new socket and receive callbacks of the
    /// old one stay silent.
    /// </summary>
    public void Closed()
    {
        try
        {
            if (this.socket != null)
            {
                this.IsConnected = false;
                this.socket.Shutdown(SocketShutdown.Both);
                this.socket.Disconnect(true);
                this.socket.Close();
                this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.NOCONNECT));
            }
        }
        catch (SocketException ex)
        {

            Debug.Log(ex.StackTrace);
        }

        finally
        {
            // Shutdown throws on a socket that never connected; it is closed all the same.
            if (this.socket != null)
                this.socket.Close();
            this.socket = null;
        }
    }
    //没网络或服务器原因

    public void Disconnected()
    {
        // Same teardown as Closed but raises DISCONNECTED. Its finally block only drops the
        // reference, without calling Close.
        try
        {
            if (this.socket != null)
            {
                this.IsConnected = false;
                this.socket.Shutdown(SocketShutdown.Both);
                this.socket.Disconnect(true);
                this.socket.Close();
                this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.DISCONNECTED));
            }
        }
        catch (SocketException ex)
        {

            Debug.Log(ex.StackTrace);
        }

        finally
        {
            this.socket = null;
        }
    }
    /// <summary>
    /// Sends the string as raw UTF-8 with no packet header. It checks socket.Connected rather than
    /// IsConnected. A socket that is not connected is closed, but the field still holds it. A send
    /// not finished within five seconds closes the socket without changing IsConnected or raising
    /// an event.
    /// </summary>
    public void SendMessage(string str)
    {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(str);
        if (socket == null)
            return;
        if (!socket.Connected)
        {
            socket.Close();
            return;;
        }
        try
        {
            IAsyncResult result = socket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), socket);
            bool success = result.AsyncWaitHandle.WaitOne(5000, true);
            if (!success)
            {
                socket.Close();
                Debug.Log("Failed to SendMessage server.");
            }
        }
        catch
        {
            Debug.Log("send message error");
        }
    }

    /// <summary>
    /// Sends the bytes as given, so framing, such as from netPackageBytes, is the caller's job. A
    /// send that throws closes the socket, clears IsConnected and raises LOSTCONNECTED. A timeout
    /// only closes the socket.
    /// </summary>
    public void SendMessage(byte[] msg)
    {
        if (!IsConnected)
        {
            return;;
        }
        try
        {
            IAsyncResult result = socket.BeginSend(msg, 0, msg.Length, SocketFlags.None, new AsyncCallback(SendCallback), socket);
            bool success = result.AsyncWaitHandle.WaitOne(5000, true);
            if (!success)
            {
                socket.Close();
                Debug.Log("Failed to SendMessage server.");
            }
        }
        catch (Exception ex)
        {
            Debug.Log(socket);
            Debug.Log(ex.Message);
            Debug.Log("send message error");
            socket.Close();

            IsConnected = false;

            this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.LOSTCONNECTED));

        }
    }

    /// <summary>
    /// Completes the send; any error is only logged here.
    /// </summary>
    private void SendCallback(IAsyncResult asyncConnect)
    {
        var client = asyncConnect.AsyncState as System.Net.Sockets.Socket;
        try
        {
            client.EndSend(asyncConnect);
        }
        catch (Exception e)
        {
            Debug.Log(client);
            Debug.Log(e.Message);
        }

    }

    /**********************
	 * Event Handler
	 * ********************/
    public event EventHandler<SocketCustomEventArgs> ReciviedEvent;


    /// <summary>
    /// The delegate is copied to a local first, so a listener removed between the null check and
    /// the call cannot cause a null reference.
    /// </summary>
    protected virtual void onRaiseReceivedEvent(SocketCustomEventArgs args)
    {
        var handler = ReciviedEvent;
        if (handler != null)
        {
            handler(this, args);
        }
    }

    //服务器响应与网络连接状态等相关信息的自定义结构
    public class SocketCustomEventArgs : EventArgs
    {
        private NetPackage data;

        public SocketCustomEventArgs(NetPackage data)
        {
            this.DataType = DataType.DATA;
            this.data = data;
        }

        public SocketCustomEventArgs(NetworkState state)
        {
            this.DataType = DataType.STATE;
            this.State = state;
        }

        /// <summary>
        /// Tells which member is meaningful: Data for DATA, State for STATE. The other stays at its
        /// default.
        /// </summary>
        public DataType DataType { get; set; }

        public NetworkState State { get; set; }

        public NetPackage Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
            }
        }
    }

    public delegate void SocketRecived(byte[] data);
}
