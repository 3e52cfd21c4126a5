/*
 * Holds the switches, colors and sizes that the overlay renderer reads on each draw; colors are
 * RGBA arrays with components from 0 to 1.
 */
namespace Analytics
{
    public sealed class OverlaySettings
    {
        public bool IncludeHidden;

        /// <summary>
        /// Maps a session or level index to a color: 0 gives purple, 1 gives blue, and any other
        /// value, including 2 or a negative number, gives green. It returns the stored array
        /// itself, not a copy.
        /// </summary>
        public float[] GetPalette(int index)
        {
            switch (index)
            {
                case 1:
                    return this.BlueColor;
                case 0:
                    return PurpleColor;
            }
            return this.GreenColor;
        }

        /// <summary>
        /// True when any of six drawing switches is on; the renderer draws nothing when this is
        /// false. ShowValueLabels, ShowUnconfirmed and IncludeHidden do not count.
        /// </summary>
        public bool Any
        {
            get
            {
                return ShowFills || ShowLabels || ShowSignalLines || this.ShowSubtitle || ShowHeader || this.ShowMarkers;
            }
        }

        public float[] PurpleColor = new float[]
        {
            0.62f,
            0.42f,
            0.95f,
            1f
        };

        public float[] BlueColor = new float[]
        {
            0.25f,
            0.55f,
            1f,
            1f
        };

        public float[] GreenColor = new float[]
        {
            0.2f,
            0.8f,
            0.42f,
            1f
        };

        /// <summary>
        /// Alpha of the session fills. The session edge line uses min(0.6, 4 × this), which is 0.32
        /// by default.
        /// </summary>
        public float FillOpacity = 0.08f;

        public float SecondaryLineScale = 1.3f;

        public float ScaleMultiplier = 1f;

        public bool ShowFills = true;

        public bool ShowLabels = true;

        public bool ShowSignalLines = true;

        public bool ShowValueLabels = true;

        public bool ShowSubtitle = true;

        public bool ShowHeader = true;

        public bool ShowMarkers = true;

        public bool ShowUnconfirmed = true;
    }
}
