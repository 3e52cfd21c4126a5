namespace NinjaTrader.NinjaScript.Strategies
{
    /// <summary>
    /// Names of the orders the recovery sends on its own, outside the strategy's managed orders:
    /// the protective stop re-sent for an adopted position and the market exit that closes it.
    /// </summary>
    public static class VelneFenAutoActions
    {
        public const string RecRepairing = "RecProtect";
        public const string RecStaged = "RecExit";
    }
}
