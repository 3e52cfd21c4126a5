/*
 * Keeps the flags detallesVisibles and porQueVisible in step with the state store prefs.Boxes,
 * under two resource keys. B9InitBoxes loads them. B9Toggled writes both back and saves with
 * SavePrefs. B9BeforeBox writes only the flag whose command prefix matches the argument, and does
 * not save.
 */
#region Using declarations

using System;
using System.Windows;
using System.Windows.Controls;

using NinjaTrader.Cbi;
using SharpDX;
using SharpDX.DirectWrite;
using VelneFenLib.MCEPro;
using Resources;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro
    {
        private void B9InitBoxes()
        {
            // A flag keeps its current value while its key has no stored state yet, so a first
            // load leaves the field defaults in place.
            if (prefs.Boxes.HasState(StringResources.YL())) detallesVisibles = prefs.Boxes.IsOpen(StringResources.YL());
            if (prefs.Boxes.HasState(StringResources.bAu())) porQueVisible = prefs.Boxes.IsOpen(StringResources.bAu());
        }
        private void B9Toggled()
        {
            prefs.Boxes.SetState(StringResources.YL(), detallesVisibles ? MpBoxState.Abierto : MpBoxState.Cerrado);
            prefs.Boxes.SetState(StringResources.bAu(), porQueVisible ? MpBoxState.Abierto : MpBoxState.Cerrado);
            SavePrefs();
        }
        private void B9BeforeBox(string arg)
        {
            // The prefix checks are ordinal and independent, so one arg could update both keys.
            // arg must be non-null or StartsWith throws.
            if (arg.StartsWith(StringResources.bHY(), StringComparison.Ordinal))
                prefs.Boxes.SetState(StringResources.YL(), detallesVisibles ? MpBoxState.Abierto : MpBoxState.Cerrado);
            if (arg.StartsWith(StringResources.bHy(), StringComparison.Ordinal))
                prefs.Boxes.SetState(StringResources.bAu(), porQueVisible ? MpBoxState.Abierto : MpBoxState.Cerrado);
        }
    }
}
