/*
 * Keeps every ANT USB stick this process has opened in one locked dictionary, each stick with an
 * array of channel slots. Init scans once and then starts a one-second timer that scans again. A
 * scan opens sticks only when more sticks are detected than are held. A serial error on a stick
 * removes and disposes it. Both plug-in and unplug raise ConnectChangedEvent, and callers reserve
 * and release channel slots through GetEmptyChannel and SetChannel.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using ANT_Managed_Library;
using log4net;

namespace SimpleANT
{
    /// <summary>
    /// ANT USB棒：打开插入的USB棒，分配和收回空闲通道，插拔时通知
    /// </summary>
    public static class AntUsb
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AntUsb));

        /// <summary>
        /// 每根USB棒的通道，null为空闲
        /// </summary>
        private static readonly Dictionary<ANT_Device, ANT_Channel[]> _usbs = new Dictionary<ANT_Device, ANT_Channel[]>();

        private static Timer _timer;

        public static event EventHandler<AntConnectChangedEventArgs> ConnectChangedEvent;

        public static bool IsConnect
        {
            get { lock (_usbs) return _usbs.Count > 0; }
        }

        /// <summary>
        /// 打开已插入的USB棒，之后每秒查找新插入的
        /// </summary>
        public static void Init()
        {
            Scan();
            // A second Init still rescans at once but never creates a second timer.
            if (_timer != null) return;
            _timer = new Timer(1000);
            // System.Timers.Timer raises Elapsed on thread-pool threads, which is why Scan and the
            // rest of the class lock _usbs.
            _timer.Elapsed += (s, e) => Scan();
            _timer.Start();
        }

        private static void Scan()
        {
            var count = ANT_Common.getNumDetectedUSBDevices();
            // For example, 2 sticks detected and 1 held goes on to scan, while 1 detected and 1
            // held stops here.
            lock (_usbs) if (count <= _usbs.Count) return; //没有新插入的
            // Every index from 0 is tried. An index whose stick is already open throws and is
            // skipped, so only new sticks are added. For example, with count 2 and stick 0 held,
            // index 0 is skipped and index 1 opens.
            for (byte i = 0; i < count; i++)
            {
                ANT_Device usb;
                try
                {
                    usb = new ANT_Device(i, 57600); //已打开的USB棒会抛异常
                }
                catch (ANT_Exception)
                {
                    continue;
                }
                usb.serialError += Usb_serialError;
                // The slot array is sized from the stick's own channel count, and every slot
                // starts null, meaning free.
                lock (_usbs) _usbs.Add(usb, new ANT_Channel[usb.getDeviceCapabilities().maxANTChannels]);
                log.Debug("ant+ USB插入：" + i);
                OnConnectChanged(usb, true);
            }
        }

        private static void Usb_serialError(ANT_Device sender, ANT_Device.serialErrorCode error, bool isCritical)
        {
            lock (_usbs)
            {
                // A stick that is not held is ignored, so a repeated error for the same stick is
                // neither disposed nor reported twice.
                if (!_usbs.Remove(sender)) return;
            }
            sender.Dispose();
            log.Debug("ant+ USB拔出：" + error);
            OnConnectChanged(sender, false);
        }

        private static void OnConnectChanged(ANT_Device usb, bool isConnect)
        {
            // The handler is copied to a local so an unsubscribe between the check and the call
            // cannot leave a null delegate. The sender is null because the class is static.
            var e = ConnectChangedEvent;
            if (e != null) e(null, new AntConnectChangedEventArgs(usb, isConnect));
        }

        /// <summary>
        /// 第一个空闲通道；没有时Key为null
        /// </summary>
        public static KeyValuePair<ANT_Device, int> GetEmptyChannel()
        {
            lock (_usbs)
            {
                foreach (var u in _usbs)
                {
                    // Array.IndexOf with null finds the lowest free slot. For example, slots [ch,
                    // null, null] give 1.
                    var i = Array.IndexOf(u.Value, null);
                    if (i >= 0) return new KeyValuePair<ANT_Device, int>(u.Key, i);
                }
            }
            // Callers must test Key for null; the channel number 0 here means nothing.
            return new KeyValuePair<ANT_Device, int>(null, 0);
        }

        /// <summary>
        /// 记录通道占用，channel为null时收回
        /// </summary>
        public static void SetChannel(ANT_Device usb, int channelNum, ANT_Channel channel)
        {
            lock (_usbs)
            {
                ANT_Channel[] channels;
                // A null stick or one that is no longer held, for example after unplugging, is
                // ignored. A channelNum outside the array throws IndexOutOfRangeException.
                if (usb != null && _usbs.TryGetValue(usb, out channels)) channels[channelNum] = channel;
            }
        }
    }

    public class AntConnectChangedEventArgs : EventArgs
    {
        public AntConnectChangedEventArgs(ANT_Device antUsb, bool isConnect)
        {
            AntUsb = antUsb;
            IsConnect = isConnect;
        }

        public ANT_Device AntUsb { get; private set; }

        public bool IsConnect { get; private set; }
    }
}
