/*
 * Connects a riding trainer over ANT and a heart-rate sensor over BLE to shared settings and
 * physics in Global. AntRiding turns each incoming data page into Power, Speed and Cadence, and
 * turns every Slope assignment into a command sent back to the device. Speed comes from
 * Global.GetSpeedByPower, using the current slope. BleHeart reads heart rate from a two-byte
 * payload. Global holds static tuning values, a power table loaded lazily from an Excel sheet, and
 * a reflection helper that drops every handler of an event.
 */
using System;
using System.Data;
using System.IO;
using Newtonsoft.Json;
using System.Linq;
using System.Text;
namespace SimpleANT
{
    public class AntRiding : AntDevice
    {
        /// <summary>
        /// Holds the last slope assigned; the getter returns it even when sending the command
        /// failed.
        /// </summary>
        double _slope = 0;

        public override DeviceType DeviceType
        {
            get
            {
                return DeviceType.QXT7;
            }
        }

        /// <summary>
        /// The setter stores the value first and then sends it to the trainer. Any exception while
        /// building or sending is swallowed, so assigning Slope never throws.
        /// </summary>
        public override double Slope
        {
            get
            {
                return _slope;
            }
            set { 
            
                _slope = value;
                // 发送阻力数值
                try
                {
                    // Only bytes 5 and 6 change per call; the rest of the command is fixed.
                    byte[] CommandBytes ={0x33, 0xFF, 0xFF, 0xFF, 0xFF,
                                                0x00,//坡度低
                                                0x00,//坡度高
                                                0xFF};
                    // The grade is sent as (slope × SlopeMulti × 100 + 200) / 0.01, so a slope of
                    // 5 with SlopeMulti 0.3 gives (150 + 200) / 0.01 = 35000. Values outside 16 bits
                    // are held at 0 or 65535.
                    byte[] slopez = BitConverter.GetBytes((UInt16)Math.Max(0, Math.Min(UInt16.MaxValue, ((_slope * Global.SlopeMulti * 100 + 200) / 0.01))));


                    // On a little-endian machine the low byte goes first, since BitConverter
                    // follows the machine's byte order.
                    CommandBytes[5] = slopez[0];
                    CommandBytes[6] = slopez[1];


                    SendData(CommandBytes, false);
                }
                catch (Exception)
                {
                }

            }
        }

        public AntRiding()
            : base()
        {
            this.Profile = new AntProfile("智骑", 0x2000, AntDeviceType.Riding);
        }
        int eventCount = 0;
        int accumulatedPower = 0;

        int _zcount = 0;
        /// <summary>
        /// Power comes from the change between consecutive samples: the accumulated power
        /// difference divided by the event count difference. For example, event count 10→12 with
        /// accumulated power 1000→1400 gives 400 / 2 = 200. Speed is then recomputed from that
        /// power and the current Slope.
        /// </summary>
        internal override void DataAnalysis(byte[] mc)
        {
            byte DataPageNumber = mc[0];
            switch (DataPageNumber)
            {
                case 0x19://269/537    恒功率踏频数据 
                    byte EventCount = mc[1];
                    // Bytes 3 and 4 form the accumulated power, with mc[3] as the low byte on a
                    // little-endian machine.
                    UInt16 AccumulatedPower = BitConverter.ToUInt16(new byte[] { mc[3], mc[4] }, 0);
                    // The first page after Open only seeds the baseline counters, because there is
                    // no earlier sample to subtract.
                    if (!_firstOpen)
                    {

                        int dcount = EventCount - eventCount;
                        int dpower = AccumulatedPower - accumulatedPower;

                        // A sample gives no new power when the event count did not advance. The
                        // same happens when the one-byte event counter or the 16-bit power counter
                        // rolls over, because the difference then turns negative.
                        if (dpower >= 0 && dcount > 0)
                        {
                            this.Power = dpower / dcount;
                            this.Speed = Global.GetSpeedByPower(this.Power, Slope);
                            _zcount = 0;
                        }
                        else
                        {
                            // Power keeps its last value for four such samples in a row, and the
                            // fifth consecutive one sets it to 0. _zcount stays at 4, so later
                            // samples also keep Power at 0 until a valid sample resets the count.
                            if (_zcount > 3)
                            {
                                this.Power = 0; //表示上个值未传进来 考虑踏频低
                            }
                            else
                            {
                                _zcount++;
                            }
                        }
                    }
                    // Baselines are updated on every page, including skipped ones, so the next
                    // difference is taken against this sample.
                    accumulatedPower = AccumulatedPower;
                    eventCount = EventCount;
                    _firstOpen = false;
                    byte cadence = mc[2];
                    // A cadence byte of 0xFF leaves the previous Cadence unchanged.
                    if (cadence != 0xff)
                        Cadence = cadence;
                    break;
                default:
                    break;
            }
        }
        bool _firstOpen = false;
        public override bool Open()
        {
            // Marks the next data page as a baseline, so counters left over from an earlier
            // session are not subtracted.
            _firstOpen = true;
            return base.Open();
        }
    }

    public class BleHeart : BleDevice
    {
        /// <summary>
        /// Heart rate is read as a big-endian 16-bit value from the first two bytes, so {0x00,
        /// 0x48} gives 72. A null payload resets it to 0, and any other payload must hold at least
        /// two bytes.
        /// </summary>
        internal override void DataAnalysis(byte[] rd)
        {
            if (rd != null)
            {
                this.Heart = (rd[0] << 8) + rd[1];
            }
            else
            {
                this.Heart = 0;
            }
        }
    }

    public class Global
    {
        static double _slopeMulti = 0.3;
        static double _circumference = 2000.0;
        /// <summary>
        /// 斜率计算值
        /// </summary>
        public static double SlopeMulti { get => _slopeMulti; set => _slopeMulti = value; }
        public static double Circumference { get => _circumference; set => _circumference = value; }

        /// <summary>
        /// These four statics are scratch values overwritten by each GetSpeedByPower call; the
        /// statics after them are the fixed mass and coefficient constants that call uses.
        /// </summary>
        static double GravitationalResistance = 0;//重力阻力
        static double RollingResistance = 0;//滚动阻力
        static double WindResistance = 0;//风阻
        static double TotalResistance = 0;//总阻力
        static double WindResistanceCoefficient = 0.51;//风阻系数
        static double EquipmentMassUserMass = 85;//自行车重量+人重量
        static double DraftingFactor = 1;//跟骑系数
        static double BicycleMassCyclistMass = 85;//自行车重量+人重量
        static double CoefficientofRollingResistance = 0.004;//滚动阻力系数

        private static double[,] _x3Power;
        /// <summary>
        /// Loaded on first access from x3powerrecode.xls in the working directory. The array has
        /// one row per sheet row and one column fewer than the sheet, because column 0 is skipped.
        /// Empty or unconvertible cells stay 0. If the file is missing or loading fails, the
        /// property returns null and tries again on the next access.
        /// </summary>
        public static double[,] X3Power
        {
            get
            {
                if (_x3Power == null)
                {
                    if (File.Exists("x3powerrecode.xls"))
                    {
                        try
                        {
                            DataSet dsSql = ExcelToDS("x3powerrecode.xls");
                            if (dsSql.Tables.Count > 0)
                            {
                                var mDt = dsSql.Tables[0];
                                int rcount = mDt.Rows.Count;
                                int count = mDt.Columns.Count;
                                double[,] p = new double[rcount, count - 1];
                                for (int i = 0; i < rcount; i++)
                                {
                                    for (int c = 1; c < count; c++)
                                    {
                                        //每列的首行为标题
                                        object realVal;
                                        realVal = mDt.Rows[i][c];
                                        try
                                        {
                                            if (realVal != System.DBNull.Value)
                                            {
                                                p[i, c - 1] = Convert.ToDouble(realVal);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }

                                    }
                                }
                                _x3Power = p;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                return _x3Power;
            }
        }

        /// <summary>
        /// Reads all of sheet1 through the Jet OLEDB provider into a table named table1. Errors are
        /// swallowed, so callers get an empty DataSet and must check Tables.Count, as X3Power does.
        /// </summary>
        public static DataSet ExcelToDS(string path)
        {
            System.Data.DataSet ds = new System.Data.DataSet();
            string strCon = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path + ";Extended Properties=Excel 8.0;";
            System.Data.OleDb.OleDbConnection myConn = new System.Data.OleDb.OleDbConnection(strCon);
            try
            {
                myConn.Open();
                string strCom = "select * from [sheet1$]";
                System.Data.OleDb.OleDbDataAdapter myCommand = new System.Data.OleDb.OleDbDataAdapter(strCom, strCon);
                myCommand.Fill(ds, "table1");
            }
            catch (Exception)
            {
            }
            finally
            {
                myConn.Close();
            }
            return ds;

        }

        /// <summary>
        /// Removes every handler of the named event by setting its delegate field, which must share
        /// the event's name, to null. If no such field exists nothing changes. Only the first event
        /// with that name is handled, and errors are ignored.
        /// </summary>
        public static void ClearAllEvents(object objectHasEvents, string eventName)
        {
            if (objectHasEvents == null)
                return;

            try
            {
                var events = objectHasEvents.GetType().GetEvents(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (events.Length < 1)
                {
                    return;
                }

                for (int i = 0; i < events.Length; i++)
                {
                    var e = events[i];
                    if (e.Name == eventName)
                    {
                        var f = e.DeclaringType.GetField(eventName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                        if (f != null)
                        {
                            f.SetValue(objectHasEvents, null); //将此事件置空
                        }
                        break;
                    }
                }
            }
            catch
            {
                //无处理
            }
        }

        /// <summary>
        /// Searches whole speeds from 0 to 99 km/h and returns the first one at which resistance
        /// times velocity reaches the given power; s / 3.6 converts km/h to m/s. It returns 0 for
        /// non-positive power or when no speed up to 99 reaches it. For 100 W on a 0 slope, 24 km/h
        /// yields about 98 W and 25 km/h about 108 W, so the result is 25.
        /// </summary>
        public static double GetSpeedByPower(double power, double slope)
        {
            if (power <= 0)
                return 0;
            double rt = 0;

            // The slope is read as a percent grade: a slope of 5 gives a gravity term of 85 × 0.05
            // × 9.81 ≈ 41.7 N on every step.
            for (int index = 0; index < 100; index++)
            {
                double s = index;
                // 重力阻力
                GravitationalResistance = EquipmentMassUserMass * slope / 100 * 9.81;
                // 滚动阻力
                RollingResistance = BicycleMassCyclistMass * CoefficientofRollingResistance * 9.8;
                // 空气阻力
                WindResistance = 0.5 * WindResistanceCoefficient * (s / 3.6) * (s / 3.6) * DraftingFactor;

                // 总阻力
                TotalResistance = GravitationalResistance + RollingResistance + WindResistance;
                if ((TotalResistance * (s / 3.6)) >= power)
                {
                    rt = s;
                    break;
                }

            }

            return rt;
        }
    }

    /// <summary>
    /// AntRiding passes Riding to its AntProfile.
    /// </summary>
    public enum AntDeviceType
    {
        Riding = 17,
        SAC = 121,
        Speed = 123,
        Cadence = 122,
        Power = 11,
        Heart = 120,
    }

    public enum BleDeviceType
    {
        Def = 0,
        Riding = 1,
        Speed = 2,
        Cadence = 3,
        Heart = 4,
    }

    public enum BleStatus
    {
        def = 0,
        x2A = 1,
        x2B = 2,
        x1F = 3,
        x29 = 4,
        x2D = 5,
        x2F = 6,
    }

    [Flags]
    public enum DeviceMode
    {
        App = 1,
        Ant = 2,
        Ble = 3,
    }

    public enum DeviceStatus
    {
        Def = 0,
        Open = 2,
        Close = 3,
        Searched = 4,
        Searching = 5,
    }

    public enum DeviceType
    {
        DEF = 0,
        ANTS = 11,
        ANTSC = 12,
        ANTH = 13,
        MTTS = 21,
        MTTC = 22,
        QXT3 = 31,
        QXT5 = 32,
        QXT7 = 33,
    }

    public enum RidingType
    {
        Default = -1,
        X3 = 1,
        X7 = 2,
        X7_2 = 3,
        X3_2 = 4,
    }

    public enum SearchType
    {
        All = 0,
        Riding = 1,
        Speed = 2,
        Cadence = 3,
        Power = 4,
        Heart = 5,
    }
}
