/*
 * Parses a license from a dictionary of values and schedules its refresh attempts. ParseLicense
 * runs its checks in a fixed order and returns at the first failed one, so later fields stay at
 * their defaults and Status tells the caller how far parsing got. IsActiveAt then reads that
 * Status together with the validity window. RefreshScheduler keeps three timestamps and a failure
 * counter. The caller updates them through RecordOutcome, StartCooldown and Quarantine and polls
 * IsRefreshDue and IsCheckDue, and every poll also waits for BlockedUntil to pass.
 */
using System;
using Resources;

namespace Analysis
{
public sealed class LicenseInfo
{
    /// <summary>
    /// Holds a UTC value when a date was parsed; DateTime.MinValue means missing or unparseable,
    /// and ParseLicense then substitutes `now`.
    /// </summary>
    public DateTime ValidFrom;
    public DateTime ValidUntil;
    public string PrimaryKey = StringResources.B();
    public string SecondaryKey = StringResources.B();
    public string Status = StringResources.B();
    /// <summary>
    /// Stays 1 when the Level entry is absent or null.
    /// </summary>
    public int Level = 1;
    public readonly System.Collections.Generic.List<string> Features = new System.Collections.Generic.List<string>();
    /// <summary>
    /// Stays 0 when absent or not convertible; negative inputs are clamped to 0.
    /// </summary>
    public int MaxUsers;

    /// <summary>
    /// Ordinal comparison makes key case significant. ParseLicense rejects the whole input if any
    /// key falls outside these ten, so a new field needs an entry here before it can be read.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> AllowedKeys = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
    {
        StringResources.abM(),
        StringResources.abc(),
        StringResources.abD(),
        StringResources.abn(),
        StringResources.abO(),
        StringResources.abo(),
        StringResources.abP(),
        StringResources.abm(),
        StringResources.abN(),
        StringResources.abR()
    };
    private static readonly System.Text.RegularExpressions.Regex KeyPattern = new System.Text.RegularExpressions.Regex(StringResources.abr());
    private static readonly System.Text.RegularExpressions.Regex FeaturePattern = new System.Text.RegularExpressions.Regex(StringResources.abS());

    /// <summary>
    /// Each rejection sets the abl status and returns the partly filled object rather than null, so
    /// callers always get an instance. Expiry is tested only after every structural check passes,
    /// and the final status then depends on EventSchemas.IsRegistered.
    /// </summary>
    public static LicenseInfo ParseLicense(System.Collections.Generic.Dictionary<string, object> values, DateTime now)
    {
        LicenseInfo info = new LicenseInfo();
        if (values == null)
        {
            info.Status = StringResources.abl();
            return info;
        }

        // Unknown keys are rejected before anything else is read, but PrimaryKey is still filled
        // in so the caller can tell which license failed.
        foreach (var key in values.Keys)
        {
            if (!LicenseInfo.AllowedKeys.Contains(key))
            {
                info.Status = StringResources.abl();
                info.PrimaryKey = Licensing.JsonReader.GetStringValue(values, StringResources.abM()) ?? StringResources.B();
                return info;
            }
        }

        object raw;
        info.PrimaryKey = Licensing.JsonReader.GetStringValue(values, StringResources.abM()) ?? StringResources.B();
        info.SecondaryKey = Licensing.JsonReader.GetStringValue(values, StringResources.abc()) ?? StringResources.B();
        if (values.TryGetValue(StringResources.abD(), out raw) && raw != null)
        {
            try
            {
                // Conversion failure, such as non-numeric text or a value beyond the Int32 range,
                // rejects the license instead of keeping the default level.
                info.Level = System.Convert.ToInt32(raw, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                info.Status = StringResources.abl();
                return info;
            }
        }

        // A missing key becomes StringResources.B() first, so that value must also satisfy
        // KeyPattern to pass.
        if (!LicenseInfo.KeyPattern.IsMatch(info.PrimaryKey) || !LicenseInfo.KeyPattern.IsMatch(info.SecondaryKey))
        {
            info.Status = StringResources.abl();
            return info;
        }

        foreach (var field in new[] { StringResources.abm(), StringResources.abN() })
        {
            var text = Licensing.JsonReader.GetStringValue(values, field) ?? StringResources.B();
            // Both fields are optional but are capped at 200 characters, and any text matched by
            // Sanitizer.SensitiveValuePattern rejects the license.
            if (text.Length > 200 || Licensing2.Sanitizer.SensitiveValuePattern.IsMatch(text))
            {
                info.Status = StringResources.abl();
                return info;
            }
        }

        info.ValidFrom = LicenseInfo.ParseUtcDate(Licensing.JsonReader.GetStringValue(values, StringResources.abn()) ?? StringResources.B());
        info.ValidUntil = LicenseInfo.ParseUtcDate(Licensing.JsonReader.GetStringValue(values, StringResources.abO()) ?? StringResources.B());
        if (info.ValidFrom == DateTime.MinValue)
        {
            info.ValidFrom = now;
        }

        // The end date is mandatory and may lie at most 45 days after the start: a span of exactly
        // 45 days passes, 46 days fails. An end before the start gives a negative span and is not
        // rejected here.
        if (info.ValidUntil == DateTime.MinValue || (info.ValidUntil - info.ValidFrom) > TimeSpan.FromDays(45))
        {
            info.Status = StringResources.abl();
            return info;
        }

        // Only a List<object> is read; any other type under this key is ignored as though no
        // features were given.
        var features = values.TryGetValue(StringResources.abo(), out raw) ? raw as System.Collections.Generic.List<object> : null;
        if (features != null)
        {
            foreach (var item in features)
            {
                string feature = System.Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture);
                // One invalid item rejects the license, yet items added before it remain in
                // Features.
                if (!LicenseInfo.FeaturePattern.IsMatch(feature))
                {
                    info.Status = StringResources.abl();
                    return info;
                }
                info.Features.Add(feature);
            }
        }

        // Unlike Level, a bad value here is ignored and MaxUsers keeps 0.
        if (values.TryGetValue(StringResources.abP(), out raw) && raw != null)
        {
            try
            {
                info.MaxUsers = System.Math.Max(0, System.Convert.ToInt32(raw, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { }
        }

        if (now > info.ValidUntil)
        {
            info.Status = StringResources.abp();
            return info;
        }
        info.Status = Licensing2.EventSchemas.IsRegistered(info.SecondaryKey, info.Level) ? StringResources.abq() : StringResources.abQ();
        return info;
    }

    /// <summary>Activa y con <paramref name="at" /> dentro de las fechas de vigencia.</summary>
    public bool IsActiveAt(DateTime at)
    {
        // Both bounds are inclusive, so the exact ValidUntil instant still counts as active.
        return this.Status == StringResources.abq() && at >= ValidFrom && at <= ValidUntil;
    }

    /// <summary>
    /// RoundtripKind keeps an explicit zone or trailing Z. Text without a zone is labelled UTC
    /// without shifting, so 10:00 stays 10:00 UTC, while a +02:00 offset is converted, so
    /// 10:00+02:00 becomes 08:00 UTC.
    /// </summary>
    private static DateTime ParseUtcDate(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return DateTime.MinValue;
        }
        DateTime parsed;
        if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out parsed))
        {
            return parsed.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc) : parsed.ToUniversalTime();
        }
        return DateTime.MinValue;
    }
}
}

namespace Analysis
{
/// <summary>
/// The first refresh attempt and the first check both fall due 2 minutes after construction.
/// </summary>
public sealed class RefreshScheduler
{
    public TimeSpan SuccessInterval = TimeSpan.FromMinutes(5.0);
    public TimeSpan InitialInterval = TimeSpan.FromMinutes(2.0);
    public TimeSpan CooldownInterval = TimeSpan.FromMinutes(15.0);
    public DateTime NextAttemptAt;
    public DateTime NextCheckAt;
    /// <summary>
    /// DateTime.MinValue means no block. Both Is*Due methods also require `now` to have reached
    /// this value.
    /// </summary>
    public DateTime BlockedUntil = DateTime.MinValue;
    /// <summary>
    /// Counts consecutive failures; RecordOutcome resets it on success.
    /// </summary>
    public int FailureCount;

    public RefreshScheduler(DateTime now)
    {
        NextAttemptAt = now + InitialInterval;
        NextCheckAt = now + TimeSpan.FromMinutes(2.0);
    }

    public bool IsRefreshDue(DateTime now)
    {
        return now >= NextAttemptAt && now >= BlockedUntil;
    }

    public bool IsCheckDue(DateTime now)
    {
        return now >= NextCheckAt && now >= BlockedUntil;
    }

    /// <summary>
    /// Only NextAttemptAt and FailureCount change, not NextCheckAt or BlockedUntil. For example, a
    /// third consecutive failure schedules the next attempt 30 minutes later.
    /// </summary>
    public void RecordOutcome(DateTime now, bool succeeded)
    {
        if (succeeded)
        {
            FailureCount = 0;
            NextAttemptAt = now + SuccessInterval;
            return;
        }

        FailureCount++;
        NextAttemptAt = now + RefreshScheduler.GetFailureDelay(FailureCount);
    }

    public void StartCooldown(DateTime now)
    {
        // Moves only the check schedule; refresh attempts keep their own timing.
        NextCheckAt = now + CooldownInterval;
    }

    /// <summary>Espera tras fallos: 5 min → 15 min → 30 min → 60 min.</summary>
    public static TimeSpan GetFailureDelay(int failures)
    {
        // Zero or negative counts also map to 5 minutes, and any count from 4 up stays capped at
        // 60.
        if (failures <= 1)
        {
            return TimeSpan.FromMinutes(5.0);
        }
        if (failures == 2)
        {
            return TimeSpan.FromMinutes(15.0);
        }
        if (failures == 3)
        {
            return TimeSpan.FromMinutes(30.0);
        }
        return TimeSpan.FromMinutes(60.0);
    }

    public void Quarantine(DateTime now)
    {
        // Blocks both refreshes and checks for 6 hours. A later RecordOutcome can set an earlier
        // NextAttemptAt, but IsRefreshDue still waits for BlockedUntil.
        BlockedUntil = now + TimeSpan.FromHours(6.0);
        NextAttemptAt = BlockedUntil;
    }
}
}
