/*
 * Represents one Bluetooth device that is opened and closed by name through BleUsb. The IsConnect
 * setter raises DeviceConnectChanged only when the value actually changes. Subclasses override
 * DataAnalysis to decode the notification bytes that BleUsb passes in.
 */
using System;

namespace SimpleANT
{
    /// <summary>
    /// 蓝牙设备：按名称经BleUsb连接，通知数据交给DataAnalysis
    /// </summary>
    public class BleDevice : Device
    {
        private bool _isConnect;

        public string Name { get; set; }

        /// <summary>
        /// 连接状态，变化时通知；Close不通知
        /// </summary>
        public bool IsConnect
        {
            get { return _isConnect; }
            internal set
            {
                if (_isConnect != value)
                {
                    _isConnect = value;
                    if (DeviceConnectChanged != null) DeviceConnectChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler DeviceConnectChanged;

        public override string DeviceName
        {
            get { return Name; }
        }

        public override bool Open()
        {
            // If the connection fails while IsConnect is already false, no event is raised.
            IsConnect = BleUsb.Connect(this);
            return IsConnect;
        }

        public override bool Close()
        {
            // The device is removed from BleUsb's table first, so later notifications and the
            // adapter's Disconnected callback for this name no longer reach it.
            BleUsb.Disconnect(this);
            _isConnect = false;
            return true;
        }

        public override string ToString()
        {
            return DeviceName;
        }

        /// <summary>
        /// 通知数据解析，默认不解析
        /// </summary>
        internal virtual void DataAnalysis(byte[] rd) { }
    }
}
