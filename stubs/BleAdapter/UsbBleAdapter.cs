// Stand-in for the USB BLE adapter that SimpleANT's BleUsb drives: it connects a peripheral in
// range by name, writes a command and returns the peripheral's reply, pushes the peripheral's
// notifications, and reports a peripheral that goes away or its own unplugging. Plug, Add and the
// Peripheral class are the host side that only examples and tests call.
using System;
using System.Collections.Generic;

namespace BleAdapter
{
    public class UsbBleAdapter
    {
        private static readonly List<UsbBleAdapter> _plugged = new List<UsbBleAdapter>();
        private readonly Dictionary<string, Peripheral> _inRange = new Dictionary<string, Peripheral>();
        private bool _isPlugged = true;

        public event Action<string, byte[]> Notified; // peripheral name, data
        public event Action<string> Disconnected; // a connected peripheral went away
        public event EventHandler Unplugged;

        public static UsbBleAdapter Plug()
        {
            var adapter = new UsbBleAdapter();
            lock (_plugged) _plugged.Add(adapter);
            return adapter;
        }

        // the first adapter plugged in, or null
        public static UsbBleAdapter Find()
        {
            lock (_plugged) return _plugged.Count > 0 ? _plugged[0] : null;
        }

        public void Add(Peripheral peripheral)
        {
            lock (_inRange) _inRange[peripheral.Name] = peripheral;
            peripheral.Adapter = this;
        }

        public void Unplug()
        {
            lock (_plugged) _plugged.Remove(this);
            _isPlugged = false;
            lock (_inRange) foreach (var p in _inRange.Values) p.Connected = false;
            var e = Unplugged;
            if (e != null) e(this, EventArgs.Empty);
        }

        private Peripheral Get(string name)
        {
            Peripheral p;
            lock (_inRange) return _isPlugged && name != null && _inRange.TryGetValue(name, out p) ? p : null;
        }

        public bool Connect(string name)
        {
            var p = Get(name);
            if (p == null) return false;
            p.Connected = true;
            return true;
        }

        public void Disconnect(string name)
        {
            var p = Get(name);
            if (p != null) p.Connected = false;
        }

        // the peripheral's reply, or null when it is not connected or no reply is wanted
        public byte[] Write(string name, byte[] data, bool noReply)
        {
            var p = Get(name);
            if (p == null || !p.Connected) return null;
            var reply = p.OnWrite(data);
            return noReply ? null : reply;
        }

        internal void Notify(Peripheral p, byte[] data)
        {
            var e = Notified;
            if (_isPlugged && p.Connected && e != null) e(p.Name, data);
        }

        internal void Leave(Peripheral p)
        {
            lock (_inRange) _inRange.Remove(p.Name);
            var wasConnected = p.Connected;
            p.Connected = false;
            var e = Disconnected;
            if (_isPlugged && wasConnected && e != null) e(p.Name);
        }
    }

    public class Peripheral
    {
        public readonly string Name;
        // commands written to the peripheral
        public readonly List<byte[]> Written = new List<byte[]>();
        // computes the reply to a command; null means the peripheral does not answer
        public Func<byte[], byte[]> Reply;
        internal UsbBleAdapter Adapter;
        internal bool Connected;

        public Peripheral(string name)
        {
            Name = name;
        }

        internal byte[] OnWrite(byte[] data)
        {
            lock (Written) Written.Add((byte[])data.Clone());
            var reply = Reply;
            return reply == null ? null : reply(data);
        }

        // sends a notification when connected
        public void Notify(byte[] data)
        {
            var a = Adapter;
            if (a != null) a.Notify(this, data);
        }

        // switched off or out of range
        public void PowerOff()
        {
            var a = Adapter;
            Adapter = null;
            if (a != null) a.Leave(this);
        }
    }
}
