using Resources;
using System;
using System.Collections.Generic;
using Trading2;
using VelneFenLib.MCEPro;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class AccountSafetyTests
    {
        private static readonly DateTime Issued = new DateTime(2026, 3, 10, 10, 0, 0);

        [Fact]
        public void TheAccountListClassifiesAccountsAndATrialLicenceLeavesOnlySimAccountsUsable()
        {
            string sim = StringResources.aCj() + "101", real = "APEX-REAL", blocked = "X" + StringResources.aCL();
            var entries = new[]
            {
                new AccountEntry { AccountId = real }, new AccountEntry { AccountId = sim },
                new AccountEntry { AccountId = blocked }, new AccountEntry { AccountId = sim },
                new AccountEntry { AccountId = "HIDDEN", IsListed = false }
            };
            List<AccountRow> trial = AccountListBuilder.BuildAccountList(entries, true, false, sim, new[] { real }, new string[0]);
            Assert.Equal(3, trial.Count);
            AccountRow simRow = trial.Find(r => r.AccountId == sim), realRow = trial.Find(r => r.AccountId == real);
            Assert.Equal(MpAcctClass.Sim, simRow.AccountClass);
            Assert.True(simRow.IsCurrent);
            Assert.True(simRow.IsRestricted);
            Assert.Equal(MpAcctClass.Real, realRow.AccountClass);
            Assert.False(realRow.IsRestricted);
            Assert.Equal(MpAcctClass.Bloqueada, trial.Find(r => r.AccountId == blocked).AccountClass);

            List<AccountRow> live = AccountListBuilder.BuildAccountList(entries, true, true, sim, new[] { real }, new string[0]);
            Assert.True(live.Find(r => r.AccountId == real).IsRestricted);
        }

        [Fact]
        public void TheConfirmationCodeIsAcceptedOnlyForItsAccountInsideItsWindow()
        {
            var challenge = new ConfirmationChallenge();
            string code = challenge.Issue("BUY", "2", "APEX-REAL", MpAcctClass.Real, "tag", Issued);
            string first, second;
            Assert.Equal(StringResources.bmx(), challenge.Verify(code, "APEX-REAL", Issued.AddSeconds(0.2), out first, out second));
            Assert.Equal(StringResources.bmW(), challenge.Verify(code + "9", "APEX-REAL", Issued.AddSeconds(1), out first, out second));
            // Too early and a wrong code keep the request, so the right answer still passes.
            Assert.Null(challenge.Verify(code, "APEX-REAL", Issued.AddSeconds(5), out first, out second));
            Assert.Equal("BUY", first);
            Assert.Equal("2", second);
            Assert.Equal(1, challenge.SucceededCount);

            string late = challenge.Issue("SELL", "1", "APEX-REAL", MpAcctClass.Real, "tag", Issued);
            Assert.NotEqual(code, late);
            Assert.Equal(2, challenge.SecondsRemaining(Issued.AddSeconds(3)));
            Assert.StartsWith(StringResources.bmw(), challenge.Verify(late, "APEX-REAL", Issued.AddSeconds(5.1), out first, out second));
            Assert.False(challenge.IsWithinWindow(Issued.AddSeconds(1)));

            string other = challenge.Issue("SELL", "1", "APEX-REAL", MpAcctClass.Real, "tag", Issued);
            Assert.Equal(StringResources.bmY(), challenge.Verify(other, "SIM101", Issued.AddSeconds(1), out first, out second));
            Assert.Equal(StringResources.bmW(), challenge.Verify(other, "APEX-REAL", Issued.AddSeconds(1), out first, out second));
        }
    }
}
