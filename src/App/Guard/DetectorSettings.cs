/*
 * Bundles the tunable numbers and switches for signal detection, session hours and trade limits
 * into one mutable object, with field initializers serving as defaults. DescribeSettings turns a
 * subset of them into one line of text by joining resource strings with the values. Doubles and
 * session times are formatted with the invariant culture, so that text does not change with the
 * machine's locale.
 */
using System;
using System.Globalization;
using Resources;

namespace App.Guard
{
    public sealed class DetectorSettings
    {
        public bool UseDisplacement = true; public int MinPullbacks = 2; public double PullbackRatio = 0.50;
        public bool UseStructure = true; public int MaxPullbackBars = 3; public double MinRetraceRatio = 0.50;
        public bool UseMomentum = true; public double MaxRetraceRatio = 0.60;
        public int MinBarsBetween = 5; public double LowerThreshold = 25; public double UpperThreshold = 75; public double MaxThreshold = 80;
        public int MinRiskReward = 2; public double RiskRewardMin = 2.0; public double RiskRewardTarget = 1.5;
        public int LookbackBars = 20; public double StopBufferRatio = 1.25;
        public int ConfirmBars = 2; public double TolerancePct = 0.10;
        public int SwingWindow = 3; public int SwingStrength = 3; public int MinSwingSize = 1;
        /// <summary>
        /// Session boundaries are time-of-day offsets; the defaults span 09:30 to 16:00.
        /// </summary>
        public TimeSpan SessionOpen = new TimeSpan(9, 30, 0);
        public TimeSpan SessionClose = new TimeSpan(16, 0, 0);
        public int NewsBlackoutMinutes = 30; public int MaxHoldMinutes = 60; public int MaxTrades = 20; public int MaxDailyLosses = 5; public bool IsLocked = false;
        public int MaxOpenPositions = 1; public int CooldownBars = 2; public int MinSignalGap = 2; public bool EnableLogging = true;
        /// <summary>
        /// Unlike the other switches, UseRiskCheck has no initializer, so it starts as false.
        /// </summary>
        public bool UseRiskCheck;

        /// <summary>
        /// Builds the summary in a fixed field order. Each enabled switch appends its own resource
        /// text, while a disabled one appends the same resource string that the text fields
        /// elsewhere start with. Integers are appended with default formatting, but doubles and
        /// TimeSpans pass InvariantCulture explicitly.
        /// </summary>
        public string DescribeSettings()
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            return StringResources.BjJ() + MinPullbacks + StringResources.Bjj() + PullbackRatio.ToString(StringResources.Bq(), culture) +
                   StringResources.BjK() + MaxPullbackBars + StringResources.Bjk() + MinRetraceRatio.ToString(StringResources.Bq(), culture) +
                   StringResources.BjL() + MaxRetraceRatio.ToString(StringResources.Bq(), culture) +
                   StringResources.Bjl() + MinBarsBetween +
                   StringResources.BjM() + LowerThreshold.ToString(StringResources.BR(), culture) + StringResources.dr() + UpperThreshold.ToString(StringResources.BR(), culture) +
                   StringResources.Bjm() + MaxThreshold.ToString(StringResources.BR(), culture) +
                   StringResources.BjN() + MinRiskReward + StringResources.Bjn() + RiskRewardMin.ToString(StringResources.Bq(), culture) +
                   StringResources.BjO() + RiskRewardTarget.ToString(StringResources.Bq(), culture) +
                   StringResources.Bjo() + (UseStructure ? StringResources.wr() : StringResources.B()) +
                   (UseMomentum ? StringResources.Tv() : StringResources.B()) +
                   (UseRiskCheck ? StringResources.wS() : StringResources.B()) +
                   StringResources.a() + SessionOpen.ToString(StringResources.kz(), culture) + StringResources.dr() + SessionClose.ToString(StringResources.kz(), culture) +
                   StringResources.BjP() + NewsBlackoutMinutes + StringResources.Bjp();
        }
    }
}
