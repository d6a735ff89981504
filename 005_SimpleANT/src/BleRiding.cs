/*
 * Drives a Bluetooth trainer over BleUsb and turns its traffic into speed and power. For names
 * that do not start with "T", Open reads a device code, derives a parameter code from it, and sets
 * the trainer type from the reply. For X3 and X7 the one-shot timer then sends the current
 * resistance with that code each second and decodes the reply's timing field as speed. Every other
 * type gets the slope command each tick, and its pushed frames reach DataAnalysis, which checks a
 * checksum and derives power from event and power counters, then speed from power and slope. The
 * Slope setter turns slope into the resistance that the poll sends and that the Power getter uses.
 */
using System;
using System.Timers;
using log4net;
using System.Collections.Generic;

namespace SimpleANT
{
    /// <summary>
    ///骑行台
    /// </summary>
    public class BleRiding : BleDevice
    {
        public static readonly ILog log = LogManager.GetLogger(typeof(BleRiding));

        /// <summary>
        /// AutoReset is false, so each tick restarts the timer itself and ticks never overlap.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Four bytes made by GetCode and copied into every X3 or X7 poll. It is set to null when
        /// reading the device code fails.
        /// </summary>
        private byte[] _code; //骑行台参数码
        private byte[] _deviceCode; //骑行台设备码
        /// <summary>
        /// Hex text of the previous poll reply. A reply equal to it is taken as no new data.
        /// </summary>
        private string _beforeDate;//设备上次发送的数据
        private RidingType _ridingType;//类型
        private double _power; //功率
        /// <summary>
        /// Set only by the Slope setter: 0..36 for X3, 0..192 for X7, 0 otherwise.
        /// </summary>
        private double _resistance; //阻力或模式
        private double _slope; //坡度，范围：-0.05=-5%  --  0.05=5%
        /// <summary>
        /// Previous event count and accumulated power from TxAnalysis, used as the baseline for the
        /// next page.
        /// </summary>
        private int eventCount;
        private int accumulatedPower;
        private int _zcount;//功率为0的次数
        /// <summary>
        /// Set in Open only for names starting with "T", the types whose pushed pages TxAnalysis
        /// decodes.
        /// </summary>
        private bool _firstOpen;//第一次打开设备

        private byte[] _dCodeSend = new byte[] { 0x05, 0xf1, 0, 0, 0, 0, 0, 0, 0, 0, 0x31 };//骑行台 发送获取设备码

        public BleRiding()
        {
            _timer = new Timer();
            _timer.Interval = 1000;//1秒读取一次
            _timer.Elapsed += _timer_Elapsed;
            _timer.AutoReset = false;
        }

        /// <summary>
        /// 设备类型
        /// </summary>
        public override DeviceType DeviceType
        {
            get
            {
                // Any type other than the four listed reports DEF.
                var type = DeviceType.DEF;
                if (_ridingType == RidingType.X3 || _ridingType == RidingType.X3_2)
                {
                    type = DeviceType.QXT3;
                }
                else if (_ridingType == RidingType.X7 || _ridingType == RidingType.X7_2)
                {
                    type = DeviceType.QXT7;
                }
                return type;
            }
        }

        /// <summary>
        /// 功率
        /// </summary>
        public override double Power
        {
            get
            {
                // Only X3 and X7 recompute power here. Every other type returns the _power that
                // TxAnalysis last stored. X7 example: resistance 100 at 20 km/h gives (7 - 0.65) *
                // 20 + 0.04 * 400 = 143.
                if (_ridingType == RidingType.X3)
                {
                    _power = GetX3Power(_resistance, Speed);
                }
                else if (_ridingType == RidingType.X7)
                {
                    _power = (int)(((0.07 * _resistance) - 0.65) * Speed + 0.04 * Speed * Speed);
                }
                return _power;
            }
        }

        /// <summary>
        /// 骑行台X3的根据速度阻力获取功率
        /// </summary>
        /// <param name="r"></param>
        /// <param name="s"></param>
        /// <returns></returns>
        private double GetX3Power(double r, double s)
        {
            // Rows are indexed by resistance and columns by speed. Both are clamped to the table
            // and rounded to the nearest index. With a 37 x 60 table, r = 12.4 and s = 25.6 read
            // row 12, column 26, and return 25.6 / 3.6 times that entry.
            double[,] power = Global.X3Power;
            if (power == null)
            {
                // With no table loaded, X3 power is always 0.
                return 0;
            }
            var height = power.GetLength(0) - 1;//行
            var length = power.GetLength(1) - 1;//列
            if (r > height) { r = height; }
            if (r < 0) { r = 0; }
            // s stays clamped for the return value too, so a speed beyond the last column is
            // computed as that column's speed.
            if (s > length) { s = length; }
            if (s < 0) { s = 0; }
            var ratio = power[(int)(r + 0.5), (int)(s + 0.5)];
            //功率 = 速度(m/s) * 转换系数
            return s / 3.6 * ratio;
        }

        /// <summary>
        /// 坡度
        /// </summary>
        public override double Slope
        {
            get
            {
                return _slope;
            }
            set
            {
                // Resistance is worked out from the trainer's own Speed at the moment of the call,
                // so it changes only when Slope is set. DataFactory sets it on every tick.
                _slope = value;
                double range;
                if (_ridingType == RidingType.X3)
                {
                    // Slope is a fraction, so _slope * 100 is percent. Example: 20 km/h at 0.02
                    // gives 0.02 * 400 - 4 + 4 = 8.
                    range = Math.Round(0.02 * Speed * Speed - 0.2 * Speed + 2 * (_slope * 100));
                    if (range > 36)
                    {
                        range = 36;
                    }
                    if (range < 0)
                    {
                        range = 0;
                    }
                }
                else if (_ridingType == RidingType.X7)
                {
                    // Example: 20 km/h at 0.02 gives 40 + 14 + 20 = 74. It is not rounded here;
                    // Convert.ToByte rounds it when it is sent.
                    range = 2 * Speed + 14 + 10 * (_slope * 100);
                    if (range > 192)
                    {
                        range = 192;
                    }
                    if (range < 0)
                    {
                        range = 0;
                    }
                }
                else
                {
                    // Other types send the slope itself in the timer, so resistance stays 0.
                    range = 0;
                }
                _resistance = range;
            }
        }

        /// <summary>
        /// 定时读取
        /// </summary>
        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var sendData = new byte[] { };
            var data = new byte[] { };
            try
            {
                if (_ridingType == RidingType.X7 || _ridingType == RidingType.X3)
                {
                    // Convert.ToByte rounds to the nearest whole number. The setter's clamps keep
                    // the value within a byte.
                    var res = Convert.ToByte(_resistance);
                    sendData = new byte[] { 0x05, 0xF0, 0, 0, 0, 0, 0, 0, 0, 0, 0x31 };
                    sendData[2] = res;
                    sendData[6] = _code[0];
                    sendData[7] = _code[1];
                    sendData[8] = _code[2];
                    sendData[9] = _code[3];
                    // The reply is decoded into Speed at once.
                    data = BleUsb.SendData(this, sendData, false);
                    Analysis(data);
                }
                else//其他骑行台
                {
                    sendData = new byte[] { 0x33, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0xFF };
                    // Slope is offset by 200 and scaled to hundredths. With a multiplier of 1, a
                    // slope of 0.05 gives (5 + 200) / 0.01 = 20500, written little-endian into
                    // bytes 5..6, held within 0..65535.
                    var slope = BitConverter.GetBytes((ushort)Math.Max(0, Math.Min(ushort.MaxValue, (_slope * Global.SlopeMulti * 100 + 200) / 0.01)));
                    sendData[5] = slope[0];
                    sendData[6] = slope[1];
                    // The reply is not read on this branch. Values for these types arrive through
                    // DataAnalysis.
                    BleUsb.SendData(this, sendData, true);
                }
                log.Debug("发送数据：ridingType=" + _ridingType + ",slope=" + _slope + "，data=" + BitConverter.ToString(sendData));
            }
            catch (Exception exception)
            {
                var errMsg = "发送数据异常：ridingType=" + _ridingType + ",slope=" + _slope + "，data=" + BitConverter.ToString(sendData);
                log.Error(errMsg, exception);
            }
            // Restarted even after a failed send so polling continues. After Close (or a
            // disconnect) it stops.
            if (IsConnect) _timer.Start();
        }


        /// <summary>
        /// 打开骑行台
        /// </summary>
        /// <returns></returns>
        public override bool Open()
        {
            var openResult = false;
            try
            {
                // The trainer type and any parameter code are decided only after the base
                // connection succeeds.
                openResult = base.Open();
                if (openResult)
                {//连接成功
                    if (!Name.StartsWith("T"))
                    {//需要重新获取骑行台参数码
                        // Waits five seconds after connecting, before the device-code request.
                        System.Threading.Thread.Sleep(5000);
                        var dCode = GetDeviceCode();
                        if (dCode == null)
                        {//获取失败了
                            _code = null;
                            openResult = false;
                            // A failed code read closes the connection, so Open returns false and
                            // the timer is never started.
                            base.Close();
                        }
                        else
                        {//获取设备参数码
                            _code = GetCode(dCode);
                        }
                    }
                    else
                    {
                        // A name starting with "T" but with neither "T7" nor "T3" keeps whatever
                        // _ridingType it already had.
                        if (Name.StartsWith("T7"))
                        {
                            _ridingType = RidingType.X7_2;
                        }
                        if (Name.StartsWith("T3"))
                        {
                            _ridingType = RidingType.X3_2;
                        }
                        _firstOpen = true;
                    }
                }

                if (openResult)
                {
                    // The timer starts only after a successful open.
                    _timer.Start();
                }
            }
            catch (Exception)
            {
                log.Error("蓝牙连接失败[" + DeviceName + "]");
            }

            return openResult;
        }

        /// <summary>
        /// 关闭
        /// </summary>
        /// <returns></returns>
        public override bool Close()
        {
            // Polling stops here. A tick still running restarts it only while connected, so at most
            // one more tick runs; a reopen on this instance starts it again.
            _timer.Stop();
            // Clearing resistance and speed means a reopened trainer does not start from stale
            // values.
            _firstOpen = false;
            _resistance = 0;
            Speed = 0;
            return base.Close();
        }

        /// <summary>
        /// 通过USB设备获取骑行台参数码
        /// </summary>
        /// <returns></returns>
        private byte[] GetDeviceCode()
        {
            try
            {
                // Reply bytes 1..4 become the device code and byte 5 the trainer type.
                var mc = BleUsb.SendData(this, _dCodeSend, false);
                _deviceCode= new byte[] { mc[1], mc[2], mc[3], mc[4] };
                _ridingType = (RidingType)mc[5];
                // An empty string, unlike null, lets the first poll reply count as new data in
                // Analysis.
                _beforeDate = string.Empty;
            }
            catch (Exception ex)
            {
                log.Error("骑行台 获取设备码异常：" + ex.Message, ex);
            }
            // After an exception this returns whatever _deviceCode already held, which is null on
            // an instance that never succeeded.
            return _deviceCode;
        }

        /// <summary>
        /// 由设备码计算骑行台参数码
        /// </summary>
        /// <param name="dcode"></param>
        /// <returns></returns>
        public byte[] GetCode(byte[] dcode)
        {
            // The first and second halves of the code are each read as a big-endian hex number,
            // added, and sent through fixed integer steps. Shifts bind looser than arithmetic, so
            // n * 2016 >> 2 means (n * 2016) >> 2. Example: {00,01,00,01} gives n = 2, then 1008,
            // 804, 16132, and 16118 = 0x3EF6, so the result is 00 00 3E F6.
            string e = "", actual = "";
            int i = 0;
            for (; i < dcode.Length / 2; i++)
            {
                e += dcode[i].ToString("X2");
            }
            i = dcode.Length / 2;
            for (; i < dcode.Length; i++)
            {
                actual += dcode[i].ToString("X2");
            }
            long n = Convert.ToInt64(e, 16), c = Convert.ToInt64(actual, 16);
            n = n + c;
            n = n * 2016 >> 2;
            n = n / 5 << 2;
            n = (n * 20 >> 2) + 13 << 2;
            n = n - 14;
            String hs = Convert.ToString(n, 16);
            // Padding to eight hex digits ensures four bytes can always be cut. Any digits past
            // eight are ignored by the substrings.
            for (i = hs.Length; i < 8; i++)
            {
                hs = "0" + hs;
            }
            var b = new byte[] { (byte)Convert.ToInt32(hs.Substring(0, 2), 16), (byte)Convert.ToInt32(hs.Substring(2, 2), 16), (byte)Convert.ToInt32(hs.Substring(4, 2), 16), (byte)Convert.ToInt32(hs.Substring(6, 2), 16) };
            return b;
        }

        /// <summary>
        /// 解析原数据
        /// </summary>
        /// <param name="data"></param>
        private void Analysis(byte[] data)
        {
            // A null reply, such as from a failed send, zeros speed.
            if (data == null)
            {
                Speed = 0;
            }
            else
            {
                var list = new List<string>();
                for (int i = 0; i < data.Length; i++)
                {
                    list.Add(data[i].ToString("X2"));
                }
                var hex = string.Join("-", list);
                // Replies starting with this byte sequence are taken as a disconnect notice.
                // _beforeDate is left unchanged.
                if (hex.StartsWith("4E-61-6D-65-3A"))
                {
                    Speed = 0;
                    log.Debug("骑行台 hex：[" + hex + "] 设备已断开！");
                }
                else
                {
                    // Null means no device code was ever read. An identical reply means the
                    // trainer sent nothing new. Either way speed is zeroed.
                    if (_beforeDate == null || _beforeDate.Equals(hex))
                    {//设备数据无变更  已丢失
                        Speed = 0;
                    }
                    else
                    {
                        // Bytes 1..4 are read as a big-endian count, and time = count * 256 /
                        // 10,000,000 seconds. Example: a count of 16384 gives about 0.419 s, so X7
                        // speed is 2198 / 0.419 * 0.0036, about 18.87 km/h.
                        var dint47Str = list[1] + list[2] + list[3] + list[4];//时间
                        var curTime = Convert.ToInt64(dint47Str, 16);
                        double time = 1 / (10 * Math.Pow(10, 6) / 256) * curTime;
                        // A zero count leaves Speed unchanged instead of dividing by zero.
                        if (time > 0)
                        {
                            if (_ridingType == RidingType.X7)
                            {//骑行台7
                                Speed = (2198 / time) * 3600 / 1000 / 1000;
                            }
                            else
                            {
                                Speed = (157 / time) * 3600 / 1000 / 1000;
                            }
                        }

                        log.Debug("骑行台 hex：[" + hex + "] dint47str:" + dint47Str + " time：" + time + " speed：" + Speed);
                    }
                    _beforeDate = hex;
                }
            }
        }

        /// <summary>
        /// 数据分析
        /// </summary>
        /// <param name="data"></param>
        override internal void DataAnalysis(byte[] data)
        {
            if (data == null)
            {
                return;
            }
            // X3 and X7 get their data only from the poll replies in the timer, so pushed frames
            // are ignored for them.
            if (_ridingType == RidingType.X3 || _ridingType == RidingType.X7)
            {
                return;
            }
            if (data.Length == 10)
            {
                var sum = 0;
                // Bytes 8..9 hold the sum of bytes 0..7 in host byte order. For example, a sum of
                // 300 is stored as 2C 01 on a little-endian machine. Frames of any other length or
                // with a wrong sum are dropped.
                var chk = BitConverter.ToUInt16(new byte[] { data[8], data[9] }, 0);
                for (int i = 0; i < 8; i++)
                {
                    sum += data[i];//校验位
                }
                if (chk == sum)
                {
                    TxAnalysis(data);
                }
            }
        }

        /// <summary>
        /// 数据解析
        /// </summary>
        /// <param name="mc"></param>
        private void TxAnalysis(byte[] mc)
        {
            try
            {
                byte Btype = mc[0];
                // Only page 0x19 updates the values; other pages are just logged.
                if (Btype == 0x19)
                {//25
                    var eventCount = mc[1];
                    var accumulatedPower = BitConverter.ToUInt16(new byte[] { mc[3], mc[4] }, 0);
                    if (!_firstOpen)
                    {
                        // The differences are ints, so a wrapped byte counter or 16-bit counter
                        // gives a negative value and counts as a miss.
                        var eCount = eventCount - this.eventCount;
                        var accPower = accumulatedPower - this.accumulatedPower;
                        if (accPower > 0 && eCount > 0)
                        {
                            // This is integer division: 450 more watts over 3 events gives 150 W.
                            _power = accPower / eCount;
                            _zcount = 0;
                        }
                        else
                        {
                            // A zero increase also counts as a miss. Power holds through six
                            // misses and is set to 0 on the seventh, once _zcount has reached 6.
                            if (_zcount > 5)
                            {
                                _power = 0;
                            }
                            else
                            {
                                _zcount += 1;
                            }
                        }
                        // This runs on every page after the first, even a miss, using the Power
                        // getter and the current slope.
                        Speed = Global.GetSpeedByPower(Power, Slope);
                    }
                    this.accumulatedPower = accumulatedPower;
                    this.eventCount = eventCount;
                    _firstOpen = false;
                }
                log.Debug("骑行台 数据解析：ridingType = " + _ridingType + ",Speed=" + Speed + "，power=" + _power + ",mc=" + BitConverter.ToString(mc));
            }
            catch (Exception exception)
            {
                log.Error("骑行台 数据解析异常：ridingType=" + _ridingType, exception);
            }

        }
    }
}
