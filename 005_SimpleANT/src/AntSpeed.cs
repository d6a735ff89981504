/*
 * Turns ANT+ speed sensor pages into Speed in km/h from the wheel revolution count and the event
 * time. Each page is compared with the previous one, and Open resets the first-reading flag so the
 * first page only sets the baseline. Repeated unusable differences eventually force Speed to zero.
 */
using System;
using ANT_Managed_Library;

namespace SimpleANT
{
    public class AntSpeed:AntDevice
    {
        
        public AntSpeed()
        {
            Profile = new AntProfile("速度",8118,AntDeviceType.Speed);
        }

        int _sRevCount;
        int _sMeasTime;

        int _zcount=0;

        public override DeviceType DeviceType { get { return DeviceType.ANTS; } }

        bool _firstOpen = false;

        internal override void DataAnalysis(byte[] mc)
        {
            // First bytes 1 to 5 are skipped; any other page is read as event time (bytes 4–5,
            // 1/1024 s units) and revolution count (bytes 6–7).
            switch (mc[0])
            {
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                   
                    break;
                default:
                    var sMeasTime = BitConverter.ToUInt16(new[] { mc[4], mc[5] }, 0) ;
                    var sRevCount = BitConverter.ToUInt16(new[] { mc[6], mc[7] }, 0);

                    if (!_firstOpen)
                    {
                        var revDiff = sRevCount - _sRevCount;//东西转了几次
                        var measDiff = sMeasTime - _sMeasTime;//经过了多少时间
                        // measDiff/1024 is seconds and 3.6 turns metres per second into km/h, so
                        // Circumference/1000 is taken as metres. Example: Circumference 2096,
                        // revDiff 2, measDiff 2048 gives 2.096 × 2 / 2 × 3.6 = 7.5456. Wrapped
                        // counters make a difference negative and count as unusable.
                        if (revDiff >= 0 && measDiff > 0)
                        {
                            //速度=转一圈的长度/圈周期
                            Speed = Global.Circumference / 1000.0 * revDiff / (measDiff * (1.0 / 1024.0)) * 3.6;
                            // After a good reading the counter resets; the fifth unusable reading
                            // in a row finds _zcount above ZLIMIT and sets Speed to 0.
                            _zcount = 0;
                        }
                        else if (_zcount > ZLIMIT)
                        {
                            //购得很长时间没收到数据了就设置为0
                            Speed = 0;
                        }
                        else
                        {
                            _zcount++;
                        }
                    }

                    _sRevCount = sRevCount;
                    _sMeasTime = sMeasTime;

                    _firstOpen = false;

                    break;
            }
        }
        public override bool Open()
        {
            _firstOpen = true;
            return base.Open();
        }
    }
}
