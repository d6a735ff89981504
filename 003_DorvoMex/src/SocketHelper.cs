/*
 * Opens a TCP link, reads it with a chain of asynchronous receives into one buffer per connection,
 * cuts that buffer into frames and raises each frame or state change through ReciviedEvent. The
 * current socket is kept in a single field. Drop clears it under a lock, so whichever of the
 * receive path, a failed send or Closed gets there first closes the socket and raises the one
 * state event. The other paths find a socket that is no longer current and stay quiet. SendMessage
 * sends nothing until connect has succeeded, and each receive is begun only after the previous
 * callback has used its bytes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using EvdeDor.Entites;

/// <summary>
/// Client link to the companion app, the twin of GameNetwork for ClientPacket frames (see
/// ClientPacket.netPackageBytes). CONNECTED and NOCONNECT are raised on the caller's thread,
/// DATA, DISCONNECTED and LOSTCONNECTED on a socket thread.
/// </summary>
public class SocketHelper
{
    /// <summary>
    /// volatile so socket threads and the caller see the latest value without a lock; Drop still
    /// compares and clears it under lockHelper so only one path wins.
    /// </summary>
    private volatile Socket socket;
    private readonly object lockHelper = new object();

    /// <summary>
    /// Set true by a successful connect and false by a failed one or by Drop; SendMessage checks it
    /// together with the socket field.
    /// </summary>
    public bool IsConnected { get; set; }

    /// <summary>
    /// Waits at most 5 s; CONNECTED is raised before the first DATA event can arrive.
    /// </summary>
    public bool connect(string ip, int port)
    {
        // A fresh socket for each attempt; on failure it is closed here and never stored in the
        // field.
        Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            IAsyncResult result = s.BeginConnect(new IPEndPoint(IPAddress.Parse(ip), port), null, null);
            // A timeout is turned into a SocketException so it takes the same failure path as a
            // refused connection.
            if (!result.AsyncWaitHandle.WaitOne(5000, true))
            {
                throw new SocketException((int)SocketError.TimedOut);
            }
            s.EndConnect(result);
        }
        catch (SocketException e)
        {
            Debug.Log(string.Empty + e.Message + ", " + e.SocketErrorCode);
            s.Close();
            IsConnected = false;
            this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.NOCONNECT));
            return false;
        }
        // The field must hold the socket before Receive starts, because Lost and Drop compare
        // against it; an error on the first read would otherwise not count as the current
        // socket's.
        socket = s;
        IsConnected = true;
        this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.CONNECTED));
        Receive(new StateObject(s));
        return true;
    }

    private void Receive(StateObject state)
    {
        try
        {
            // Reads into the free tail of the buffer, after the bytes of an incomplete frame kept
            // from earlier reads: with 100 bytes held, at most 40860 more are asked for.
            state.workSocket.BeginReceive(state.buffer, state.receivedBytes, state.buffer.Length - state.receivedBytes, SocketFlags.None, ReceiveCallback, state);
        }
        catch (Exception e)
        {
            // A BeginReceive that throws at once, as on a socket already closed, ends this read
            // chain through Lost.
            Lost(state, e);
        }
    }

    private void ReceiveCallback(IAsyncResult ar)
    {
        StateObject state = (StateObject)ar.AsyncState;
        int readBytes;
        try
        {
            readBytes = state.workSocket.EndReceive(ar);
        }
        catch (Exception e)
        {
            Lost(state, e);
            return;
        }
        // The peer closed the connection.
        if (readBytes <= 0)
        {
            if (Drop(state.workSocket))
                this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.DISCONNECTED));
            return;
        }
        // Every complete frame is raised before the next read begins; a partial frame stays at the
        // start of the buffer.
        state.receivedBytes += readBytes;
        ClientPacket packet;
        while ((packet = state.NextPacket()) != null)
        {
            this.onRaiseReceivedEvent(new SocketCustomEventArgs(packet));
        }
        // Re-arming only here keeps one receive in flight per socket at a time.
        Receive(state);
    }

    /// <summary>
    /// A receive error on the current socket is a lost connection; on a socket already closed by
    /// Closed it is only the end of that socket's read.
    /// </summary>
    private void Lost(StateObject state, Exception e)
    {
        if (Drop(state.workSocket))
        {
            Debug.Log(e.Message);
            this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.LOSTCONNECTED));
        }
    }

    private bool Drop(Socket s)
    {
        lock (lockHelper)
        {
            // A socket that is no longer current was already dropped or replaced by a later
            // connect, so nothing is closed and the caller raises no event.
            if (s != socket)
                return false;
            socket = null;
        }
        IsConnected = false;
        // Shutdown can throw once the peer is gone; Close still runs.
        try
        {
            s.Shutdown(SocketShutdown.Both);
        }
        catch (SocketException ex)
        {
            Debug.Log(ex.Message);
        }
        s.Close();
        return true;
    }

    public void Closed()
    {
        // Read once into a local, since a socket thread can set the field to null between the
        // check and Drop.
        Socket s = socket;
        if (s != null && Drop(s))
            this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.NOCONNECT));
    }

    public void SendMessage(byte[] msg)
    {
        Socket s = socket;
        if (!IsConnected || s == null)
        {
            return;
        }
        try
        {
            // A synchronous send on the caller's thread; on failure LOSTCONNECTED is raised only
            // if this socket was still current.
            s.Send(msg);
        }
        catch (Exception ex)
        {
            Debug.Log("send message error " + ex.Message);
            if (Drop(s))
                this.onRaiseReceivedEvent(new SocketCustomEventArgs(NetworkState.LOSTCONNECTED));
        }
    }

    public class StateObject
    {
        /// <summary>
        /// Also the largest frame accepted: a header that claims more is treated as a false head.
        /// </summary>
        public const int BufferSize = 40960;
        public Socket workSocket;
        public byte[] buffer = new byte[BufferSize];
        public int receivedBytes = 0;

        public StateObject(Socket s)
        {
            workSocket = s;
        }

        /// <summary>
        /// Takes the next whole frame off the buffer, or returns null until more bytes come.
        /// Bytes before a head and a head with an impossible length are skipped.
        /// </summary>
        public ClientPacket NextPacket()
        {
            while (receivedBytes > 0)
            {
                // Only the held bytes are searched for the 0xBD head; with none, all of them are
                // dropped.
                int begin = Array.IndexOf(buffer, (byte)0xBD, 0, receivedBytes);
                if (begin < 0)
                {
                    receivedBytes = 0;
                    return null;
                }
                Skip(begin);
                if (receivedBytes < ClientPacket.HeaderLength)
                    return null;
                // The frame's total length, header included, is read from the bytes after the
                // head; the type is the byte at offset 5.
                int length = NetPackage.readInt32(buffer, 1);
                if (length < ClientPacket.HeaderLength || length > BufferSize)
                {
                    // Dropping one byte removes this false head, so the next search finds the
                    // following 0xBD.
                    Skip(1);
                    continue;
                }
                if (receivedBytes < length)
                    return null;
                ClientPacket packet = new ClientPacket();
                packet.head = buffer[0];
                packet.length = length;
                packet.type = buffer[5];
                packet.data = Encoding.UTF8.GetString(buffer, ClientPacket.HeaderLength, length - ClientPacket.HeaderLength);
                // Removing the frame moves any following bytes to the front, so the next call
                // starts again at index 0.
                Skip(length);
                return packet;
            }
            return null;
        }

        private void Skip(int count)
        {
            receivedBytes -= count;
            // Moves the rest of the held bytes down over the removed prefix: skipping 3 of 10
            // leaves the last 7 at indexes 0 to 6.
            Buffer.BlockCopy(buffer, count, buffer, 0, receivedBytes);
        }
    }

    /**********************
	 * Event Handler
	 * ********************/
    public event EventHandler<SocketCustomEventArgs> ReciviedEvent;

    protected virtual void onRaiseReceivedEvent(SocketCustomEventArgs args)
    {
        // The delegate is copied first, so a handler removed on another thread can't leave a null
        // between the check and the call.
        var handler = ReciviedEvent;
        if (handler != null)
        {
            handler(this, args);
        }
    }

    public class SocketCustomEventArgs : EventArgs
    {
        /// <summary>
        /// Frames carry DataType.DATA with Data set, and state changes carry DataType.STATE with
        /// State set; the other property keeps its default.
        /// </summary>
        public SocketCustomEventArgs(ClientPacket data)
        {
            this.DataType = DataType.DATA;
            this.Data = data;
        }

        public SocketCustomEventArgs(NetworkState state)
        {
            this.DataType = DataType.STATE;
            this.State = state;
        }

        public DataType DataType { get; set; }

        public NetworkState State { get; set; }

        public ClientPacket Data { get; set; }
    }
}
