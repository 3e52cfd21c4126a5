using App.Trading.Zones;
using Resources;

namespace App.Guard
{
    public static class ChartValueReader
    {
        /// <summary>
        /// Reads two viewport widths from the panel's scale object by field name. Returns null when
        /// the scale is missing or its flag field is false; otherwise a two-element array in fixed
        /// order.
        /// </summary>
        public static double[] GetReplayViewportWidths(object chartPanel)
        {
            object chartScale = ReflectionReader.ReadField(chartPanel, StringResources.Vv());
            if (chartScale == null)
                return null;
            if (!ReflectionReader.ReadBool(chartScale, StringResources.BLm()))
                return null;
            return new double[]
            {
                ReflectionReader.ReadDouble(chartScale, StringResources.BLN()),
                ReflectionReader.ReadDouble(chartScale, StringResources.BLn())
            };
        }

        /// <summary>
        /// The two outside levels of the bar engine, read from its private state: the session VWAP
        /// and the volume profile's point of control, in that order. Null while the engine has
        /// built neither.
        /// </summary>
        public static double[] ReadLevels(Trading3.AnchoredVwapEngine engine)
        {
            Trading3.SessionVwap vwap = ReflectionReader.ReadField(engine, "sessionVwap") as Trading3.SessionVwap;
            Trading3.VolumeProfile2 profile = ReflectionReader.ReadField(engine, "volumeProfile") as Trading3.VolumeProfile2;
            if (vwap == null && profile == null)
                return null;
            return new double[] { vwap != null && vwap.IsValid ? vwap.Vwap : double.NaN, profile != null ? profile.PocPrice : double.NaN };
        }
    }
}
