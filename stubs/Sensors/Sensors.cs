// Stands in for the sensors and trainers themselves: simulated ANT+ speed, cadence, speed/cadence,
// power and trainer sensors, BLE speed, cadence, heart and T3/T7 trainers, and X3/X7 trainers,
// sending through the ANT and BLE adapter stand-ins what the real devices send.
using System;
using ANT_Managed_Library;
using BleAdapter;

namespace SimpleANT.Example
{
    /// <summary>
    /// A wheel or crank: whole revolutions and the time of the last one in 1/1024 s, as ANT+
    /// speed and cadence sensors count them.
    /// </summary>
    public class RevCounter
    {
        private double _revs, _seconds;
        public ushort EventTime, Count;

        // one second at revsPerSecond
        public void Step(double revsPerSecond)
        {
            var start = _revs;
            _revs += revsPerSecond;
            var whole = Math.Floor(_revs);
            if (whole > Math.Floor(start))
            {
                EventTime = (ushort)((long)Math.Round((_seconds + (whole - start) / revsPerSecond) * 1024) & 0xFFFF);
                Count = (ushort)((long)whole & 0xFFFF);
            }
            _seconds += 1;
        }
    }

    /// <summary>
    /// A simulated sensor fed one set of values a second (km/h, rpm, W, bpm): it sends what the
    /// real one would, as ANT+ pages through the ANT stand-in or as BLE notifications.
    /// Kinds: antspeed, antcadence, antsac, antpower, anttrainer, blespeed, blecadence, bleheart,
    /// and bletrainer for the T3/T7 trainers.
    /// </summary>
    public class SimSensor
    {
        public readonly string Kind;
        public readonly AntSensor Ant;
        public readonly Peripheral Ble;
        private readonly RevCounter _wheel = new RevCounter(), _crank = new RevCounter();
        private byte _events;
        private ushort _power;

        public SimSensor(string kind, string bleName = null)
        {
            Kind = kind;
            byte type = kind == "antspeed" ? (byte)AntDeviceType.Speed : kind == "antcadence" ? (byte)AntDeviceType.Cadence
                : kind == "antsac" ? (byte)AntDeviceType.SAC : kind == "antpower" ? (byte)AntDeviceType.Power : kind == "anttrainer" ? (byte)AntDeviceType.Riding : (byte)0;
            if (type != 0) Ant = new AntSensor((ushort)(1000 + type), type);
            else Ble = new Peripheral(bleName ?? kind);
        }

        public static double WheelRevs(double kmh)
        {
            return kmh / 3.6 / (Global.Circumference / 1000.0);
        }

        public void Step(double[] v)
        {
            switch (Kind)
            {
                case "antspeed":
                case "antcadence":
                    _wheel.Step(Kind == "antspeed" ? WheelRevs(v[0]) : v[0] / 60);
                    Ant.Broadcast(new byte[] { 0, 0xFF, 0xFF, 0xFF, (byte)_wheel.EventTime, (byte)(_wheel.EventTime >> 8), (byte)_wheel.Count, (byte)(_wheel.Count >> 8) });
                    break;
                case "antsac":
                    _wheel.Step(WheelRevs(v[0]));
                    _crank.Step(v[1] / 60);
                    Ant.Broadcast(new byte[] { (byte)_crank.EventTime, (byte)(_crank.EventTime >> 8), (byte)_crank.Count, (byte)(_crank.Count >> 8),
                        (byte)_wheel.EventTime, (byte)(_wheel.EventTime >> 8), (byte)_wheel.Count, (byte)(_wheel.Count >> 8) });
                    break;
                case "antpower":
                case "anttrainer":
                    _events++;
                    var watts = (ushort)v[0];
                    _power += watts;
                    Ant.Broadcast(Kind == "antpower"
                        ? new byte[] { 0x10, _events, 0xFF, (byte)v[1], (byte)_power, (byte)(_power >> 8), (byte)watts, (byte)(watts >> 8) }
                        : new byte[] { 0x19, _events, (byte)v[1], (byte)_power, (byte)(_power >> 8), (byte)watts, (byte)((watts >> 8) & 0x0F), 0 });
                    break;
                case "bletrainer":
                    _events++;
                    _power += (ushort)v[0];
                    var frame = new byte[] { 0x19, _events, v.Length > 1 ? (byte)v[1] : (byte)0, (byte)_power, (byte)(_power >> 8), (byte)v[0], (byte)((int)v[0] >> 8), 0, 0, 0 };
                    var sum = 0;
                    for (int i = 0; i < 8; i++) sum += frame[i];
                    frame[8] = (byte)sum;
                    frame[9] = (byte)(sum >> 8);
                    Ble.Notify(frame);
                    break;
                default: // blespeed, blecadence, bleheart: a big-endian count
                    var count = (int)Math.Round(Kind == "blespeed" ? v[0] / 0.02066 : Kind == "blecadence" ? v[0] / 0.166 : v[0]);
                    Ble.Notify(new[] { (byte)(count >> 8), (byte)count });
                    break;
            }
        }
    }

    /// <summary>
    /// An X3/X7 BLE trainer: answers the device-code request with its code and type, and each
    /// poll with the wheel period in 25.6 µs ticks for its speed and a sequence number; keeps the
    /// resistance and parameter code polled.
    /// </summary>
    public class XTrainer
    {
        public readonly Peripheral Peripheral;
        public readonly byte[] DeviceCode;
        public readonly RidingType Type;
        public double Speed; // km/h
        public byte Resistance;
        public byte[] ParamCode;
        public int Polls;
        private byte _seq;

        public XTrainer(string name, byte[] deviceCode)
        {
            Peripheral = new Peripheral(name) { Reply = Reply };
            DeviceCode = deviceCode;
            Type = name.StartsWith("X3") ? RidingType.X3 : RidingType.X7;
        }

        private byte[] Reply(byte[] cmd)
        {
            if (cmd[1] == 0xF1)
                return new byte[] { 0x05, DeviceCode[0], DeviceCode[1], DeviceCode[2], DeviceCode[3], (byte)Type, 0, 0, 0, 0, 0x31 };
            Resistance = cmd[2];
            ParamCode = new[] { cmd[6], cmd[7], cmd[8], cmd[9] };
            // one wheel period: X7 2198 mm, X3 157 mm per period (as BleRiding reads it)
            var seconds = (Type == RidingType.X7 ? 2198 : 157) * 0.0036 / Speed;
            var ticks = Speed <= 0 ? uint.MaxValue : (uint)Math.Min(uint.MaxValue, seconds / 25.6e-6);
            Polls++;
            return new byte[] { 0x05, (byte)(ticks >> 24), (byte)(ticks >> 16), (byte)(ticks >> 8), (byte)ticks, _seq++, Resistance, 0, 0, 0, 0x31 };
        }
    }
}
