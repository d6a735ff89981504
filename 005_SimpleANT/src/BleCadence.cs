/*
 * Turns a BLE cadence payload into Cadence and forces it to zero when the same value keeps coming
 * back.
 */
namespace SimpleANT
{
    public class BleCadence:BleDevice
    {
        public override DeviceType DeviceType { get { return DeviceType.MTTC; } }

        public BleCadence()
        {
            
        }
        #region Overrides of BleDevice

        int count = 0;
        double _upCadence = 0;

        internal override void DataAnalysis(byte[] rd)
        {
            if (rd != null)
            {
                // First two bytes, high byte first; 8 or less counts as 0. Example: 0x01, 0x2C is
                // 300, giving 300 × 0.166 = 49.8.
                int revs = (rd[0] << 8) + rd[1];
                if (revs <= 8)
                    revs = 0;

                Cadence = revs*0.166;
            }
            else //不正常情况处理
            {
                Cadence = 0;
            }

            // The unzeroed value is kept for comparison, so identical readings keep counting; the
            // fourth repeat in a row (count 4 > 3) gives 0. A null payload also gives 0.
            var reading = Cadence;
            if (_upCadence == Cadence)
            {
                count++;
                
                if(count>3)
                {
                    Cadence = 0;
                }
            }
            else
            {
                count = 0;
            }

            _upCadence = reading;
        }

        #endregion
    }
}
