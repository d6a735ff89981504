/*
 * Holds the radio settings for one ANT+ sensor channel. Device number and transmission type start
 * at 0 and the RF channel starts at 57; Key and ToString build text from these values.
 */
namespace SimpleANT
{
    /// <summary>
    /// ANT+通道参数。设备号和传输类型为0时是通配，打开后由通道取得实际值。
    /// </summary>
    public class AntProfile
    {
        public AntProfile(string deviceName, ushort channelPeriod, AntDeviceType deviceType)
        {
            DeviceName = deviceName;
            ChannelPeriod = channelPeriod;
            DeviceType = deviceType;
            RFChannelFrequency = 57; //ANT+ 2457MHz
        }

        public string DeviceName { get; set; }

        public ushort ChannelPeriod { get; set; }

        public AntDeviceType DeviceType { get; set; }

        public ushort DeviceNumber { get; set; }

        public byte TransmissionType { get; set; }

        public byte RFChannelFrequency { get; set; }

        /// <summary>
        /// 已打开设备的键：类型+设备号
        /// </summary>
        public string Key
        {
            // While DeviceNumber is still 0, every profile of the same type gives the same key
            // ending in "_0". Once the number is known, for example 1234, the key ends in "_1234".
            get { return DeviceType + "_" + DeviceNumber; }
        }

        public override string ToString()
        {
            return DeviceName + "[" + Key + "," + TransmissionType + "]";
        }
    }
}
