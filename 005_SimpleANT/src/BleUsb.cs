/*
 * Wraps a single USB Bluetooth adapter and a name-keyed table of connected BleDevice objects. Init
 * finds the adapter and attaches handlers before publishing it. Connect registers a device only
 * after the adapter confirms the connection. Notifications are routed by name to each device's
 * DataAnalysis, and a disconnect by the adapter removes the device and clears its IsConnect.
 * Unplugging the adapter drops it, disconnects every registered device and raises
 * ConnectChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BleAdapter;
using log4net;

namespace SimpleANT
{
    /// <summary>
    /// 蓝牙USB适配器：连接设备、发送命令取回应答、把通知交给设备解析
    /// </summary>
    public static class BleUsb
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BleUsb));

        /// <summary>
        /// The adapter is null until Init finds one and again after it is unplugged. Methods copy
        /// it to a local first, because Adapter_Unplugged may null it at any time.
        /// </summary>
        private static UsbBleAdapter _adapter;

        /// <summary>
        /// 已连接的设备，按名称
        /// </summary>
        private static readonly Dictionary<string, BleDevice> _devices = new Dictionary<string, BleDevice>();

        public static event EventHandler ConnectChangedEvent;

        public static bool IsConnect
        {
            get { return _adapter != null; }
        }

        /// <summary>
        /// 打开插入的适配器，已打开时不变
        /// </summary>
        public static void Init()
        {
            // Calling Init again while an adapter is held does nothing. If no adapter is found,
            // IsConnect stays false and Init can be retried.
            if (_adapter != null) return;
            var adapter = UsbBleAdapter.Find();
            if (adapter == null) return;
            adapter.Notified += Adapter_Notified;
            adapter.Disconnected += Adapter_Disconnected;
            adapter.Unplugged += Adapter_Unplugged;
            // The adapter is published only after its handlers are attached, so no event can
            // arrive for it unseen.
            _adapter = adapter;
        }

        internal static bool Connect(BleDevice device)
        {
            var adapter = _adapter;
            if (adapter == null || !adapter.Connect(device.Name)) return false;
            // A second device with the same Name replaces the first in the table, so notifications
            // go only to the newer object.
            lock (_devices) _devices[device.Name] = device;
            return true;
        }

        internal static void Disconnect(BleDevice device)
        {
            // The entry is removed before the adapter disconnects, so the Disconnected callback
            // for this name finds nothing and raises no event.
            lock (_devices) _devices.Remove(device.Name);
            var adapter = _adapter;
            if (adapter != null) adapter.Disconnect(device.Name);
        }

        /// <summary>
        /// 发送命令，返回设备应答；noReply为true或未连接时返回null
        /// </summary>
        public static byte[] SendData(BleDevice device, byte[] data, bool noReply)
        {
            var adapter = _adapter;
            // The device's own flag is checked as well, so a device that was closed or lost sends
            // nothing even while the adapter is present.
            if (adapter == null || !device.IsConnect) return null;
            var reply = adapter.Write(device.Name, data, noReply);
            // BitConverter.ToString writes bytes as dashed hex, for example 01-A2, and a missing
            // reply is logged as empty text.
            log.Debug("蓝牙 发送[" + device.Name + "]：" + BitConverter.ToString(data) + " 应答：" + (reply == null ? "" : BitConverter.ToString(reply)));
            return reply;
        }

        /// <summary>
        /// The lookup and the optional removal happen under one lock, so a device removed here
        /// cannot be returned by another lookup that is under way.
        /// </summary>
        private static BleDevice Find(string name, bool remove)
        {
            lock (_devices)
            {
                BleDevice device;
                if (!_devices.TryGetValue(name, out device)) return null;
                if (remove) _devices.Remove(name);
                return device;
            }
        }

        private static void Adapter_Notified(string name, byte[] data)
        {
            var device = Find(name, false);
            // DataAnalysis runs outside the lock. Notifications for names that are not registered
            // are dropped.
            if (device != null) device.DataAnalysis(data);
        }

        private static void Adapter_Disconnected(string name)
        {
            var device = Find(name, true);
            if (device != null) device.IsConnect = false;
        }

        /// <summary>
        /// 适配器拔出：所有设备断开，再通知
        /// </summary>
        private static void Adapter_Unplugged(object sender, EventArgs e)
        {
            // The adapter is cleared first so Connect and SendData stop using it. The devices are
            // then copied and the table cleared inside the lock, so the IsConnect handlers run
            // outside it.
            _adapter = null;
            BleDevice[] devices;
            lock (_devices)
            {
                devices = _devices.Values.ToArray();
                _devices.Clear();
            }
            foreach (var device in devices) device.IsConnect = false;
            if (ConnectChangedEvent != null) ConnectChangedEvent(null, EventArgs.Empty);
        }
    }
}
