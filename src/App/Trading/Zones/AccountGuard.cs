/*
 * Decides whether an account identifier must be refused for automatic trading, matching it by
 * substring rather than by equality.
 */
using System;
using Resources;

namespace App.Trading.Zones
{
    /// <summary>Cuenta en la que la operativa automática nunca debe ejecutarse.</summary>
    public static class AccountGuard
    {
        public const string BlockedAccountId = "7000001";
        public const string BlockedAccountMessage = "🔴 CUENTA 7000001 BLOQUEADA — TalsaTec Auto nunca opera en esta cuenta (regla permanente). Elige otra cuenta.";

        public static bool IsBlockedAccount(string account)
        {
            // Null or empty is never blocked; otherwise one resource string is stripped out, then
            // another is searched for anywhere in what remains, ignoring case.
            return !string.IsNullOrEmpty(account)
                && account.Replace(StringResources.Bs(), StringResources.B()).IndexOf(StringResources.aCL(), StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
