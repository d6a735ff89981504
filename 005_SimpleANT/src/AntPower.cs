/*
 * Turns ANT+ power meter pages into Power, Cadence and a Speed estimated from power and Slope.
 * Each page 0x10 is compared with the previous one, and the change in accumulated power divided by
 * the change in event count gives the average power. Open resets the first-reading flag, so the
 * first page only sets the baseline.
 */
using System;
using ANT_Managed_Library;

namespace SimpleANT
{
    public class AntPower:AntDevice
    {
        public AntPower()
        {
            Profile = new AntProfile("功率", 8182, AntDeviceType.Power);
        }

        int accumulatedPower;
        int eventCount;
        int wheelPeriod;
        int updateEventCount;

        int _zcount1 = 0;
        bool _firstOpen1;

        int _zcount2 = 0;
        bool _firstOpen2;

        internal override void DataAnalysis(byte[] mc)
        {
            // Only page 0x10 is parsed; every other page is ignored.
            switch (mc[0])
            {
                case 0x10:
                    var EventCount = mc[1];
                    // BitConverter uses machine byte order; on little-endian hosts mc[4] is the
                    // low byte.
                    var AccumulatedPower = BitConverter.ToUInt16(new[] { mc[4],mc[5] }, 0);

                    if (!_firstOpen1)
                    {
                        // Example: accumulated power 1200 then 1500 with event count 10 then 11
                        // gives 300 / 1 = 300. A repeated event count or a counter that wrapped
                        // gives an unusable difference.
                        var acpDiff = AccumulatedPower - accumulatedPower;
                        var evtDiff = EventCount - eventCount;
                        if (acpDiff >= 0 && evtDiff > 0)
                        {
                            Power = acpDiff / (double)(evtDiff);
                            _zcount1 = 0;
                        }
                        else if (_zcount1 > ZLIMIT)
                        {
                            Power = 0;
                        }
                        else
                        {
                            _zcount1++;
                        }
                        Speed = Global.GetSpeedByPower(Power, Slope);
                    }

                    accumulatedPower = AccumulatedPower;
                    eventCount = EventCount;

                    _firstOpen1 = false;

                    var MainInstanceCadence = mc[3];
                    // 0xFF is skipped, so the last cadence stays in place.
                    if(MainInstanceCadence != 0xFF)
                    {
                        Cadence = MainInstanceCadence;
                    }

                    break;
            }
        }

        public override bool Open()
        {
            _firstOpen1 = true;
            _firstOpen2 = true;
            return base.Open();
        }
    }
}
