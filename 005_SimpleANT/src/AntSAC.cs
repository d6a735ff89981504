/*
 * Decodes combined speed-and-cadence ANT pages into a cadence in rpm and a speed in km/h. Each
 * value comes from a time and a running count compared with the previous page. Every page is
 * treated as data, with no status-byte check. The two measurements keep separate baselines and
 * separate miss counters, so one can fall to zero while the other keeps updating. Open marks the
 * next page as one that only stores counters.
 */
using System;

namespace SimpleANT
{
    /// <summary>
    /// 复合速度踏频设备
    /// </summary>
    public class AntSAC : AntDevice
    {
        /// <summary>
        /// Baseline cadence time and revolution count from the previous page.
        /// </summary>
        private int _cRevCount;//踏频
        private int _cMeasTime;//踏频

        /// <summary>
        /// Baseline speed time and wheel revolution count from the previous page.
        /// </summary>
        private int _sRevCount;//速度
        private int _sMeasTime;//速度

        /// <summary>
        /// Miss counters for cadence and speed. Each is reset to 0 by a valid reading of its own
        /// value.
        /// </summary>
        private int _zcount1;//踏频为0的次数
        private int _zcount2;//速度为0的次数

        private bool _firstOpen;//第一次打开设备

        public AntSAC()
        {
            Profile = new AntProfile("速度/踏频", 8086, AntDeviceType.SAC)
            {
            };
        }

        /// <summary>
        /// DataFactory.GetDevices reports this device under this type, whatever the profile type
        /// says.
        /// </summary>
        public override DeviceType DeviceType
        {
            get
            {
                return DeviceType.ANTSC;
            }
        }

        /// <summary>
        /// Ant数据解析
        /// </summary>
        /// <param name="mc"></param>
        internal override void DataAnalysis(byte[] mc)
        {
            // Little-endian pairs: the cadence time, the cadence revolutions, the speed time and the
            // wheel revolutions.
            ushort cadenceTime, cadenceRevs, speedTime, wheelRevs;
            var ar = new byte[2];
            ar[0] = mc[0];
            ar[1] = mc[1];
            cadenceTime = BitConverter.ToUInt16(ar, 0);
            ar = new byte[2];
            ar[0] = mc[2];
            ar[1] = mc[3];
            cadenceRevs = BitConverter.ToUInt16(ar, 0);
            ar = new byte[2];
            ar[0] = mc[4];
            ar[1] = mc[5];
            speedTime = BitConverter.ToUInt16(ar, 0);
            ar = new byte[2];
            ar[0] = mc[6];
            ar[1] = mc[7];
            wheelRevs = BitConverter.ToUInt16(ar, 0);
            if (!_firstOpen)
            {//不是第一次打开设备
                // Differences are plain ints, so a wrapped 16-bit counter gives a negative value
                // and counts as a miss.
                var cC = cadenceRevs - _cRevCount;
                var cT = cadenceTime - _cMeasTime;
                if (cC >= 0 && cT > 0)
                {
                    // Example: cC = 3 over cT = 2048 ticks (two seconds) gives 3 / 2.0 * 60 = 90
                    // rpm.
                    Cadence = cC / (cT * 1.0 / 1024) * 60;
                    _zcount1 = 0;
                }
                else
                {
                    // Cadence holds for four misses and drops to 0 on the fifth, as _zcount1
                    // climbs from 0 to 4.
                    if (_zcount1 > 3)
                    {
                        Cadence = 0;
                    }
                    else
                    {
                        _zcount1 += 1;
                    }
                }

                var sC = wheelRevs - _sRevCount;
                var sT = speedTime - _sMeasTime;
                if (sC >= 0 && sT > 0)
                {
                    // Example with Global.Circumference = 2000, sC = 3 and sT = 2048: (2 * 3) /
                    // 2.0 * 3.6 = 10.8 km/h.
                    Speed = (Global.Circumference / 1000 * sC) / (sT * 1.0 / 1024) * 3.6;
                    _zcount2 = 0;
                }
                else
                {
                    // Speed follows the same rule of four misses before zeroing, tracked on its
                    // own counter.
                    if (_zcount2 > 3)
                    {
                        Speed = 0;
                    }
                    else
                    {
                        _zcount2 += 1;
                    }
                }
            }
            // All four counters are stored on every page, including the first, so the next page
            // always has a baseline.
            _cRevCount = cadenceRevs;
            _cMeasTime = cadenceTime;
            _sRevCount = wheelRevs;
            _sMeasTime = speedTime;
            _firstOpen = false;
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
