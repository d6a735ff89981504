/*
 * Serves as the shared base for ANT and Bluetooth devices: a name, five readings held as
 * overridable doubles, and Open and Close, which each report success as a bool.
 */
namespace SimpleANT
{
    /// <summary>
    /// 设备基类：ANT、蓝牙设备共用的数据和打开/关闭
    /// </summary>
    public abstract class Device
    {
        /// <summary>
        /// 设备类型，未知为DEF
        /// </summary>
        public virtual DeviceType DeviceType { get { return DeviceType.DEF; } }

        public abstract string DeviceName { get; }

        public virtual double Speed { get; set; } //速度 KM/H

        public virtual double Cadence { get; set; } //踏频

        public virtual double Power { get; set; } //功率

        public virtual double Heart { get; set; } //心率

        public virtual double Slope { get; set; } //坡度

        /// <summary>
        /// BleDevice returns whether the adapter connected; a subclass can report a different
        /// outcome.
        /// </summary>
        public abstract bool Open();

        public abstract bool Close();
    }
}
