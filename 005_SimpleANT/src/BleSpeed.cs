/*
 * Turns a BLE speed payload into Speed and forces it to zero when the same value keeps coming
 * back.
 */
namespace SimpleANT
{
    public class BleSpeed:BleDevice
    {
     
        public override DeviceType DeviceType { get { return DeviceType.MTTS; } }

        public BleSpeed()
        {
            
        }
        #region Overrides of BleDevice

        int count = 0;
        double _upSpeed = 0;

        internal override void DataAnalysis(byte[] rd)
        {
            if (rd != null)
            {
                // First two bytes, high byte first; 8 or less counts as 0. Example: 1000 gives
                // 1000 × 0.02066 = 20.66.
                int revs = (rd[0] << 8) + rd[1];
                if (revs <= 8)
                    revs = 0;

                Speed = revs * 0.02066;
            }
            else//不正常情况处理
            {
                Speed = 0;
            }
            // The unzeroed value is kept for comparison, so the fourth identical repeat in a row
            // (count 4 > 3) sets Speed to 0 until a different reading arrives.
            var reading = Speed;
            if (_upSpeed == Speed)
            {
                count++;

                if (count > 3)//念头1，在不同速度的频繁触发自动切换期间，这个数字次数要有限制，迭插问题
                {
                    Speed = 0;
                }
            }
            else
            {
                count = 0;
            }
            _upSpeed = reading;
        }

        #endregion
    }
}
