// Stand-in for the National Instruments DSP filters that the program calls (IirFilterBase,
// ButterworthLowpassFilter): the filtering itself is handed on to NWaves' Butterworth low-pass.
using NWaves.Filters.Butterworth;

namespace NationalInstruments.Analysis.Dsp.Filters
{
    public abstract class IirFilterBase
    {
        protected LowPassFilter filter;

        // Filters the samples in place; the filter's state carries over to the next call.
        public float[] FilterData(float[] samples)
        {
            for (int i = 0; i < samples.Length; i++)
                samples[i] = filter.Process(samples[i]);
            return samples;
        }

        public void Reset()
        {
            filter.Reset();
        }
    }

    public class ButterworthLowpassFilter : IirFilterBase
    {
        public ButterworthLowpassFilter(int order, double samplingRate, double cutoff)
        {
            filter = new LowPassFilter(cutoff / samplingRate, order);
        }
    }
}
