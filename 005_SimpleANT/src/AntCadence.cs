/*
 * Turns each ANT cadence page into revolutions per minute by comparing the event time and the
 * running revolution count with those of the previous page. Pages whose first byte is 0x01 to 0x05
 * are status notices and change nothing. Open raises a flag so that the first data page after
 * opening only stores its counters, and later pages compute a rate from them. Pages that show no
 * usable change are tolerated a few times before cadence falls to zero.
 */
using System;

namespace SimpleANT
{
    /// <summary>
    /// Ant踏频
    /// </summary>
    public class AntCadence : AntDevice
    {
        /// <summary>
        /// Time and revolution count from the previous data page. Each new page is measured against
        /// them.
        /// </summary>
        private int _cRevCount;//踏频
        private int _cMeasTime;//踏频    
        /// <summary>
        /// Counts consecutive pages with no usable change. Any valid reading resets it to 0.
        /// </summary>
        private int _zcount;//踏频为0的次数

        private bool _firstOpen;//第一次打开设备

        public AntCadence()
        {
            Profile = new AntProfile("踏频", 8102, AntDeviceType.Cadence)
            {
            };
        }

        /// <summary>
        /// 分析各数据
        /// </summary>
        /// <param name="mc"></param>
        internal override void DataAnalysis(byte[] mc)
        {
            switch (mc[0])
            {
                case 0x01://设备被初始化
                    break;
                case 0x02://设备被重装过
                    break;
                case 0x03://设备被启用
                    break;
                case 0x04://设备关闭
                    break;
                case 0x05://通讯超时
                    break;
                default:
                    // BitConverter joins the two bytes in host byte order, so on a little-endian
                    // machine mc[4] and mc[6] are the low bytes.
                    var time = BitConverter.ToUInt16(new[] { mc[4], mc[5] }, 0);//上次踏频事件的时间 单位1/1024秒
                    var cadenceCount = BitConverter.ToUInt16(new[] { mc[6], mc[7] }, 0);//踏频累计转数
                    if (!_firstOpen)
                    {//不是第一次打开设备
                        // Both differences are plain ints, so a 16-bit counter that wraps gives a
                        // negative value and takes the else branch.
                        var c = cadenceCount - _cRevCount;
                        var t = time - _cMeasTime;
                        if (c >= 0 && t > 0)
                        {
                            // Example: c = 2 revolutions over t = 1024 ticks (one second) gives 2
                            // / 1.0 * 60 = 120 rpm.
                            Cadence = c / (t*1.0/1024) * 60;
                            _zcount = 0;
                        }
                        else
                        {
                            // The first four stale pages raise _zcount from 0 to 4 and keep the
                            // old cadence. The fifth finds 4 > 3 and sets it to 0.
                            if (_zcount > 3)
                            {
                                Cadence = 0;
                            }
                            else
                            {
                                _zcount += 1;
                            }
                        }
                    }
                    // These are stored on the first page too, which is how that page sets the
                    // baseline.
                    _cRevCount = cadenceCount;
                    _cMeasTime = time;
                    _firstOpen = false;
                    break;
            }
        }

        /// <summary>
        /// 打开设备
        /// </summary>
        /// <returns></returns>
        public override bool Open()
        {
            _firstOpen = true;
            return base.Open();
        }
    }
}
