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
    }
}
