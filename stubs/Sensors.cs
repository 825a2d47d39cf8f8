// Stand-in for the maker's sensor classes (SensorBase and the ten SensorTrigno* kinds): the gain of
// each channel (raw units to one sensor unit) and its offset, by the mode that the base's two
// digital IO lines give the sensor (conf 0-3). Channel 0 is the high-frequency channel.

namespace TPMSupport
{
    public class SensorBase
    {
        protected const float EMG_GAIN = 909;

        // Counts per g of a 16-bit accelerometer at a full scale of range g.
        protected static float Accelerometer(float range)
        {
            return 32768 / range;
        }

        public virtual float GetGain(int conf, int chan)
        {
            return 1;
        }

        public virtual float GetGain(int conf, int chan, int variant)
        {
            return GetGain(conf, chan);
        }

        public virtual float GetOffset(int conf, int chan)
        {
            return 0;
        }
    }

    // EMG with an accelerometer of 1.5 or 6 g; variant 3 has four ranges, 1.5, 4, 6 and 9 g.
    public class SensorTrigno : SensorBase
    {
        public override float GetGain(int conf, int chan, int variant)
        {
            if (chan == 0)
                return EMG_GAIN;
            return Accelerometer(variant == 3 ? new[] { 1.5f, 4, 6, 9 }[conf & 3] : (conf & 1) == 0 ? 1.5f : 6);
        }
    }

    public class SensorTrignoEKG : SensorTrigno
    {
        public override float GetGain(int conf, int chan)
        {
            return chan == 0 ? 300 : GetGain(conf, chan, 0);
        }
    }

    public class SensorTrignoMiniHead : SensorTrigno
    {
        public override float GetGain(int conf, int chan)
        {
            return chan == 0 ? 665 : GetGain(conf, chan, 0);
        }
    }

    // Four force channels in volts around a 2.5 V bias.
    public class SensorTrignoQuadFSR : SensorBase
    {
        public override float GetOffset(int conf, int chan)
        {
            return -2.5f;
        }
    }

    public class SensorTrignoLoadCell : SensorBase
    {
        public override float GetGain(int conf, int chan)
        {
            return chan == 0 ? 128 << conf : 1;
        }
    }

    // Two angles, in counts per degree.
    public class SensorTrignoGoni : SensorBase
    {
        public override float GetGain(int conf, int chan)
        {
            return chan < 2 ? 32768 / 180f : 1;
        }
    }

    // Analog input with an amplifier of 300 or 1000 V/V, its low-frequency inputs around a 1.65 V bias.
    public class SensorTrignoDsub : SensorBase
    {
        public override float GetGain(int conf, int chan)
        {
            return chan == 0 ? ((conf & 2) == 0 ? 300 : 1000) : 1;
        }

        public override float GetOffset(int conf, int chan)
        {
            return chan == 0 ? 0 : -1.65f;
        }
    }

    // EMG, accelerometer of 2 to 16 g, gyroscope of 2000 degrees/second and magnetometer.
    public class SensorTrignoIMU : SensorBase
    {
        public override float GetGain(int conf, int chan)
        {
            if (chan == 0)
                return EMG_GAIN;
            if (chan < 4)
                return Accelerometer(2 << (conf & 3));
            return chan < 7 ? 32768 / 2000f : 32768 / 0.0049f;
        }
    }

    // The bridge amplifier of 150 or 300 V/V that MODE? reports.
    public class SensorTrignoDR : SensorBase
    {
        public override float GetGain(int conf, int chan)
        {
            return chan == 0 ? ((conf & 2) == 0 ? 150 : 300) : 1;
        }
    }

    // Trigger levels in volts around a 1.65 V bias.
    public class SensorTrignoTrigger : SensorBase
    {
        public override float GetOffset(int conf, int chan)
        {
            return -1.65f;
        }
    }
}
