using System;
using Resources;

namespace App.Protection
{
    /// <summary>
    /// One detached suite window as the layout keeps it: its id, the module key it shows, the
    /// instrument it is bound to (empty for none) and its placement.
    /// </summary>
    public sealed class ChartPanel2
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Module = StringResources.B();
        public string Anchor = StringResources.B();
        public WindowPlacement Layout = new WindowPlacement();
    }
}
