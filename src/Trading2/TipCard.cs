using System.Collections.Generic;
using Resources;
using VelneFenLib.MCEPro;

namespace Trading2
{
    /// <summary>
    /// The restriction notice that RestrictionMessages.GetNotice builds for the MCE Pro panel.
    /// Items are the key words whose presence in a line marks it as already covered by the card.
    /// </summary>
    public sealed class TipCard
    {
        public bool IsVisible;
        public string Caption = StringResources.B();
        public MpOverlayColor AllowedColor;
        public MpOverlayColor BlockedColor;
        public string Label = StringResources.B();
        public string Description = StringResources.B();
        public string Note = StringResources.B();
        public string Category = StringResources.B();
        public string Footer = StringResources.B();
        public string Heading = StringResources.B();
        public string Tip = StringResources.B();
        public readonly List<string> Items = new List<string>();
    }
}
