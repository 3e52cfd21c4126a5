/*
 * Builds one AnalysisResult from a CatalogState. It makes a TradeSettings item per market
 * snapshot, a ReportEntry per product, a ReportSummary per suite product group, catalog detail
 * rows and a list of ErrorDetail issues. BuildAnalysis drives the whole pass in a fixed order:
 * markets, then products, then pending and uncovered rule rows, then offer groups, then enabled
 * offers, then catalog items, and last it sorts the issues. ModeClassifier picks each product
 * row's mode by checking tags, pinning, default-catalog membership and locked scan sessions in a
 * set priority order. ComputeRowWithContext checks a drawdown rule against one snapshot, taking
 * funding data from the state's maps when present and from FundedSourceCache otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Protection;
using App.Trading.Zones;
using Licensing;
using Licensing2;
using Resources;
using VelneFenLib;

namespace Analysis
{
    /// <summary>
    /// Mutable container filled in a single BuildAnalysis pass. The list fields are readonly
    /// references whose contents are appended during the build, and Total stays NaN unless at least
    /// one market supplied a value.
    /// </summary>
    public sealed class AnalysisResult
    {
        /// <summary>
        /// Number of market snapshots turned into Items; null markets and markets without a symbol
        /// are not counted.
        /// </summary>
        public int ItemCount;
        /// <summary>
        /// Counts only markets whose IsStale flag is set, so it is always between 0 and ItemCount.
        /// </summary>
        public int ValidItemCount;
        public int RowCount;
        /// <summary>
        /// Set only when at least one market contributed to Total and at least one other market had
        /// no value.
        /// </summary>
        public bool HasFullTotal;
        /// <summary>
        /// 1 when the catalog is the default one, otherwise 5, including when the state has no
        /// catalog.
        /// </summary>
        public int Level;
        /// <summary>
        /// 1 when every item is valid, 3 when none is, and 2 for a mix or for no items at all.
        /// </summary>
        public int StatusCode;
        public double Total = double.NaN;
        public readonly List<TradeSettings> Items = new List<TradeSettings>();
        public readonly List<ReportEntry> Rows = new List<ReportEntry>();
        public readonly List<ReportSummary> Summaries = new List<ReportSummary>();
        public string StatusText = StringResources.acG();
        public readonly List<string[]> Details = new List<string[]>();
        public readonly List<ErrorDetail> Issues = new List<ErrorDetail>();
        public string SummaryText = StringResources.B();
        public string Notes = StringResources.B();
    }

    public static class ModeClassifier
    {
        public const string ModeAuto = "AUTO";
        public const string ModeManualMce = "MANUAL · MCE";
        public const string ModeManual = "MANUAL";
        public const string ModeCopier = "COPIADOR";

        /// <summary>
        /// Maps a tag to one of three resource mode strings by ordinal prefix match, testing the
        /// groups in order so the first matching prefix wins. Null, empty or unmatched codes give
        /// null, which callers treat as "no mode from this tag".
        /// </summary>
        public static string ModeFromCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }
            if (code.StartsWith(StringResources.acH(), StringComparison.Ordinal)
                || code.StartsWith(StringResources.ach(), StringComparison.Ordinal))
            {
                return StringResources.Yp();
            }
            if (code.StartsWith(StringResources.PE(), StringComparison.Ordinal)
                || code.StartsWith(StringResources.acI(), StringComparison.Ordinal)
                || code.StartsWith(StringResources.aci(), StringComparison.Ordinal))
            {
                return StringResources.TL();
            }
            if (code.StartsWith(StringResources.acJ(), StringComparison.Ordinal))
            {
                return StringResources.acj();
            }
            return null;
        }

        /// <summary>
        /// Resolves a product's mode in strict priority order: a tag mapping to Yp, then pinning
        /// (TL), then the first tag with any mode, then a default-catalog item, then a locked Auto
        /// session (TL), then a locked MCEPro session (acj), else Zw. For example, tags [t1→TL,
        /// t2→Yp] give Yp, because the first loop only looks for Yp and so outranks earlier tags
        /// and pinning.
        /// </summary>
        public static string ResolveMode(ProductRecord product, CatalogState state)
        {
            foreach (string tag in product.Tags)
            {
                if (ModeFromCode(tag) == StringResources.Yp())
                {
                    return StringResources.Yp();
                }
            }

            if (product.IsPinned)
            {
                return StringResources.TL();
            }

            // Returns the first tag, in list order, that maps to any mode; a Yp match cannot reach
            // here because the first loop would already have returned.
            foreach (string tag in product.Tags)
            {
                string mode = ModeFromCode(tag);
                if (mode != null)
                {
                    return mode;
                }
            }

            // Only a default catalog counts; the item code must equal the product title ignoring
            // case, and items in the acG or sK family are excluded.
            if (state.Catalog != null && state.Catalog.IsDefault)
            {
                foreach (CatalogItem item in state.Catalog.Items)
                {
                    if (string.Equals(item.Code, product.Title, StringComparison.OrdinalIgnoreCase)
                        && item.Family != StringResources.acG()
                        && item.Family != StringResources.sK())
                    {
                        return StringResources.Yp();
                    }
                }
            }

            // Auto sessions match on exact case-insensitive account and on
            // LicenseAliases.SameProduct, and need a report that is locked.
            foreach (ScanSession session in state.Offers)
            {
                if (session.Target.Module == ScSuiteModule.Auto
                    && string.Equals(session.Target.Account, product.Title, StringComparison.OrdinalIgnoreCase)
                    && LicenseAliases.SameProduct(session.Target.Product, product.Description)
                    && session.Report != null
                    && session.Report.IsLocked)
                {
                    return StringResources.TL();
                }
            }

            // MCEPro sessions use looser matching: AccountClassifier.SameAccount for the account
            // and CleanName-normalised product names compared ignoring case.
            foreach (ScanSession session in state.Offers)
            {
                if (session.Target.Module == ScSuiteModule.MCEPro
                    && AccountClassifier.SameAccount(session.Target.Account, product.Title)
                    && string.Equals(SuiteGroups.CleanName(session.Target.Product), SuiteGroups.CleanName(product.Description), StringComparison.OrdinalIgnoreCase)
                    && session.Report != null
                    && session.Report.IsLocked)
                {
                    return StringResources.acj();
                }
            }

            return StringResources.Zw();
        }

        /// <summary>
        /// Ranks a mode for sorting or display: TL gives 4, Yp gives 2, acj gives 1, and anything
        /// else, including Zw and null, gives 0. BuildAnalysis stores it in ReportEntry.Day.
        /// </summary>
        public static int ModeRank(string mode)
        {
            if (mode == StringResources.TL())
            {
                return 4;
            }
            if (mode == StringResources.Yp())
            {
                return 2;
            }
            if (mode == StringResources.acj())
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Keeps TL and Yp unchanged, maps acj to NZ and folds every other value into acg. The
        /// result becomes ReportEntry.Kind and the category of the missing-weight issue.
        /// </summary>
        public static string NormalizeMode(string mode)
        {
            if (mode == StringResources.TL())
            {
                return StringResources.TL();
            }
            if (mode == StringResources.Yp())
            {
                return StringResources.Yp();
            }
            if (mode == StringResources.acj())
            {
                return StringResources.NZ();
            }
            return StringResources.acg();
        }
    }

    public static class ReportBuilder
    {
        /// <summary>
        /// Every number is parsed and formatted with the invariant culture, so decimal separators
        /// in reports and parsed values do not depend on the machine's locale.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Cuts text at the first ordinal occurrence of the a() value; null is first replaced by
        /// B() so IndexOf cannot throw. When the value is absent (-1) or found at index 0, the
        /// whole text is returned, so a leading match never yields an empty string.
        /// </summary>
        public static string TrimAtSeparator(string text)
        {
            text = text ?? StringResources.B();
            int index = text.IndexOf(StringResources.a(), StringComparison.Ordinal);
            if (index <= 0)
            {
                return text;
            }
            return text.Substring(0, index);
        }

        /// <summary>
        /// Largest absolute value parsed from the acK lookup across all Auto sessions for the
        /// account, matched ignoring case. Values that fail to parse are skipped, and the result is
        /// 0 when none qualify; for example, reports holding "-1500" and "900" give 1500.
        /// </summary>
        public static double MaxMagnitude(CatalogState state, string account)
        {
            double max = 0d;
            foreach (ScanSession session in state.Offers)
            {
                double value;
                if (session.Target.Module == ScSuiteModule.Auto
                    && string.Equals(session.Target.Account, account, StringComparison.OrdinalIgnoreCase)
                    && session.Report != null
                    && double.TryParse(session.Report.LookupValue(StringResources.acK()), NumberStyles.Float, Invariant, out value)
                    && Math.Abs(value) > max)
                {
                    max = Math.Abs(value);
                }
            }
            return max;
        }

        /// <summary>
        /// Uses the state's selected family, or Yd when state is null; BuildAnalysis then returns
        /// an empty result for the null state.
        /// </summary>
        public static AnalysisResult Build(CatalogState state)
        {
            return BuildAnalysis(state, state != null ? state.SelectedFamily : StringResources.Yd());
        }

        /// <summary>
        /// Returns the first rule, in offer order, from an Auto session for this account whose ack
        /// value is non-empty and parses into a rule with Any set. Later sessions are not examined,
        /// and null means no usable rule was found.
        /// </summary>
        public static DrawdownRule FindSourceEntry(CatalogState state, string account)
        {
            foreach (ScanSession session in state.Offers)
            {
                if (session.Target.Module != ScSuiteModule.Auto
                    || !string.Equals(session.Target.Account, account, StringComparison.OrdinalIgnoreCase)
                    || session.Report == null)
                {
                    continue;
                }

                string text = session.Report.LookupValue(StringResources.ack());
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                DrawdownRule rule = DrawdownRule.Parse(text);
                if (rule.Any)
                {
                    return rule;
                }
            }
            return null;
        }

        /// <summary>
        /// Passes a null state, so funding data always comes from FundedSourceCache.
        /// </summary>
        public static LimitResult ComputeRow(DrawdownRule rule, MarketSnapshot snapshot, DateTime now)
        {
            return ComputeRowWithContext(rule, snapshot, now, null);
        }

        public static LimitResult ComputeRowWithContext(DrawdownRule rule, MarketSnapshot snapshot, DateTime now, CatalogState state)
        {
            // A missing rule or snapshot yields null rather than an exception; BuildAnalysis
            // treats null as "no limit row".
            if (rule == null || snapshot == null)
            {
                return null;
            }

            // Limit checks are dated by trading day, so a time after the cutoff counts toward the
            // next day.
            DateTime tradingDay = ProductInfo.RollToNextDayAfterCutoff(now);
            FundingState funding;
            ScFundedSource source;
            // When the state carries zone data, the cache is never read: a missing zone leaves
            // funding null, and a missing funding map or key falls back to ScFundedSource.None.
            if (state != null && state.ZonesByKey != null)
            {
                if (!state.ZonesByKey.TryGetValue(snapshot.Symbol, out funding))
                {
                    funding = null;
                }
                if (state.FundingByKey == null || !state.FundingByKey.TryGetValue(snapshot.Symbol, out source))
                {
                    source = ScFundedSource.None;
                }
            }
            else
            {
                funding = FundedSourceCache.LoadRecord(snapshot.Symbol, out source);
            }

            double limit = LimitEvaluator.ResolveLimit(snapshot.LowPrice, snapshot.OpenPrice, snapshot.HighPrice);
            double delta = FundedSourceCache.ComputeDelta(funding, tradingDay, snapshot.OpenPrice, snapshot.ClosePrice);
            LimitResult result = LimitEvaluator.Evaluate(rule, funding, limit, snapshot.OpenPrice, delta, tradingDay);
            // An unreadable funding source does not stop evaluation; the result is still produced
            // but carries an extra acL block. FundedSource is set afterwards on every returned
            // result.
            if (source == ScFundedSource.Unreadable)
            {
                LimitEvaluator.AddBlock(result, StringResources.acL(), null);
            }
            result.FundedSource = source;
            return result;
        }

        /// <summary>
        /// Converts the current UTC time into the first of two zone IDs that resolves on this
        /// system. Any exception, such as an unknown ID, moves on to the next one. If both fail, it
        /// falls back to a fixed UTC-4 offset with no daylight adjustment.
        /// </summary>
        private static DateTime GetMarketTime()
        {
            string[] zoneIds = new string[] { StringResources.acl(), StringResources.acM() };
            foreach (string zoneId in zoneIds)
            {
                try
                {
                    return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(zoneId));
                }
                catch
                {
                }
            }
            return DateTime.UtcNow.AddHours(-4d);
        }

        /// <summary>
        /// The pass runs in a fixed order with side effects that depend on it: Items must all exist
        /// before the product loop raises their RetryCount, and `uncovered` and `seen` link the
        /// group summaries to the placeholder summaries added after them. A null state returns the
        /// default, empty result.
        /// </summary>
        public static AnalysisResult BuildAnalysis(CatalogState state, string family)
        {
            AnalysisResult result = new AnalysisResult();
            if (state == null)
            {
                return result;
            }

            double total = 0d;
            bool hasValue = false;
            bool missingValue = false;
            // The catalog's group name marks one market symbol as the group's own entry when the
            // EndHour and Portfolio values are set below.
            string defaultCode = state.Catalog != null ? state.Catalog.GroupName : StringResources.B();

            foreach (MarketSnapshot market in state.Markets)
            {
                if (market == null || string.IsNullOrEmpty(market.Symbol))
                {
                    continue;
                }

                // Suffix is appended only to the stale and enabled Region texts; the third Region
                // text takes no suffix.
                string nameSuffix = market.Name.Length > 0 ? StringResources.a() + market.Name : StringResources.B();
                TradeSettings settings = new TradeSettings();
                settings.Code = market.Symbol;
                // IsEnabled, MaxLots (1 against 3) and ValidItemCount all follow market.IsStale;
                // market.IsEnabled only feeds the classifier and the Region choice.
                settings.IsEnabled = market.IsStale;
                settings.Description = AccountClassifier.Classify(market.Symbol, market.IsEnabled);
                settings.MinLots = AccountClassifier.GetRank(settings.Description);
                settings.Region = market.IsStale
                    ? StringResources.acn() + nameSuffix
                    : market.IsEnabled ? StringResources.acN() + nameSuffix : StringResources.acm();
                settings.MaxLots = market.IsStale ? 1 : 3;
                // A NaN or zero low price falls back to the open price.
                settings.EntryPrice = !double.IsNaN(market.LowPrice) && market.LowPrice != 0d ? market.LowPrice : market.OpenPrice;
                settings.Currency = ValueFormatter.FormatNegativeMarked(settings.EntryPrice);
                // Only a positive stop price is kept; anything else leaves ExitPrice NaN.
                settings.ExitPrice = !double.IsNaN(market.StopPrice) && market.StopPrice > 0d ? market.StopPrice : double.NaN;
                settings.Threshold = market.ClosePrice;
                settings.StopLoss = market.HighPrice;
                // Adds close and high prices with NaN read as 0, and gives NaN only when both are
                // NaN; for example, close 120 and high NaN give 120.
                settings.TakeProfit = double.IsNaN(market.ClosePrice) && double.IsNaN(market.HighPrice)
                    ? double.NaN
                    : (double.IsNaN(market.ClosePrice) ? 0d : market.ClosePrice) + (double.IsNaN(market.HighPrice) ? 0d : market.HighPrice);
                settings.StepCount = ValueFormatter.GetTrendDirection(settings.TakeProfit);

                // Markets with a NaN sum mark the total as incomplete instead of adding zero,
                // which feeds Total and HasFullTotal after the loop.
                if (!double.IsNaN(settings.TakeProfit))
                {
                    total += settings.TakeProfit;
                    hasValue = true;
                }
                else
                {
                    missingValue = true;
                }

                bool hasTarget = !double.IsNaN(market.TargetPrice) && market.TargetPrice > 0d;
                bool hasStop = !double.IsNaN(market.StopPrice) && market.StopPrice > 0d;
                // Broker text has three forms: target with an optional stop, stop alone, or It
                // when neither price is positive.
                if (hasTarget)
                {
                    settings.Broker = StringResources.aco() + ValueFormatter.FormatNegativeMarked(market.TargetPrice)
                        + (hasStop ? StringResources.acP() + ValueFormatter.FormatNegativeMarked(market.StopPrice) : StringResources.B());
                }
                else
                {
                    settings.Broker = hasStop ? StringResources.acO() + ValueFormatter.FormatNegativeMarked(market.StopPrice) : StringResources.It();
                }

                double maxAmount = MaxMagnitude(state, market.Symbol);
                // The headroom block runs only when some Auto report gave a non-zero magnitude for
                // this symbol.
                if (maxAmount > 0d)
                {
                    double baseline = 0d;
                    double peak = 0d;
                    double[] series;
                    // A series needs at least two entries, baseline then peak; otherwise both stay
                    // 0 before clamping.
                    if (state.Series.TryGetValue(market.Symbol, out series) && series != null && series.Length >= 2)
                    {
                        baseline = series[0];
                        peak = series[1];
                    }

                    double room = ProductInfo.ClampAmount(maxAmount, peak, baseline);
                    settings.Spread = room;
                    settings.Account = StringResources.acp() + ValueFormatter.FormatSignedValue(baseline)
                        + StringResources.acQ() + room.ToString(StringResources.BR(), Invariant)
                        + StringResources.acq() + maxAmount.ToString(StringResources.BR(), Invariant)
                        + StringResources.Ls();

                    // Headroom at or below 1e-9 raises a level-3 issue; headroom under a quarter
                    // of the maximum raises a level-2 one. For example, a maximum of 2000 and room
                    // of 400 gives 400 < 500, so a level-2 warning.
                    if (room <= 1e-09)
                    {
                        result.Issues.Add(new ErrorDetail(3, market.Symbol, StringResources.acR() + market.Symbol + StringResources.acr(), StringResources.TL()));
                    }
                    else if (room < maxAmount * 0.25)
                    {
                        result.Issues.Add(new ErrorDetail(2, market.Symbol, StringResources.acS() + room.ToString(StringResources.BR(), Invariant) + StringResources.acs() + market.Symbol, StringResources.TL()));
                    }
                }

                DrawdownRule rule = FindSourceEntry(state, market.Symbol);
                if (rule != null)
                {
                    try
                    {
                        // The state's LastUpdated is used when set and market time only when it is
                        // DateTime.MinValue. Any exception is swallowed into a null Mode, so one
                        // bad market does not abort the whole build.
                        settings.Mode = ComputeRowWithContext(rule, market, state.LastUpdated != DateTime.MinValue ? state.LastUpdated : GetMarketTime(), state);
                    }
                    catch
                    {
                        settings.Mode = null;
                    }

                    if (settings.Mode != null)
                    {
                        settings.Platform = LimitEvaluator.DescribeStatus(settings.Mode);
                        // A breach outranks the usage warning; otherwise a ratio of 0.75 or more
                        // warns with the ratio shown as a percentage (0.82 becomes 82 in the BR
                        // format) and the remaining margin.
                        if (settings.Mode.DrawdownBreached)
                        {
                            result.Issues.Add(new ErrorDetail(3, market.Symbol, StringResources.acT() + market.Symbol + StringResources.act(), StringResources.TL()));
                        }
                        else if (!double.IsNaN(settings.Mode.DrawdownUsedRatio) && settings.Mode.DrawdownUsedRatio >= 0.75)
                        {
                            string message = StringResources.acU() + market.Symbol + StringResources.acu()
                                + (settings.Mode.DrawdownUsedRatio * 100d).ToString(StringResources.BR(), Invariant)
                                + StringResources.acV() + ValueFormatter.FormatNegativeMarked(settings.Mode.DrawdownMargin)
                                + StringResources.aN();
                            result.Issues.Add(new ErrorDetail(2, market.Symbol, message, StringResources.TL()));
                        }

                        // Day and evaluation target notices are level 1 and are raised apart from
                        // the drawdown checks.
                        if (settings.Mode.DayTargetReached)
                        {
                            result.Issues.Add(new ErrorDetail(1, market.Symbol, StringResources.acv() + market.Symbol + StringResources.acW(), StringResources.TL()));
                        }
                        if (settings.Mode.EvaluationTargetReached)
                        {
                            result.Issues.Add(new ErrorDetail(1, market.Symbol, StringResources.acw() + market.Symbol + StringResources.acX(), StringResources.TL()));
                        }
                    }
                }

                // The group's own symbol gets EndHour 1. Otherwise every matching catalog item
                // rewrites Portfolio with no break, so the last match's multiplier wins and
                // EndHour becomes 2.
                if (state.Catalog != null && !string.IsNullOrEmpty(defaultCode) && string.Equals(defaultCode, market.Symbol, StringComparison.OrdinalIgnoreCase))
                {
                    settings.Portfolio = StringResources.acx();
                    settings.EndHour = 1;
                }
                else if (state.Catalog != null)
                {
                    foreach (CatalogItem item in state.Catalog.Items)
                    {
                        if (string.Equals(item.Code, market.Symbol, StringComparison.OrdinalIgnoreCase))
                        {
                            settings.Portfolio = StringResources.acY() + item.Multiplier.ToString(StringResources.Eo(), Invariant) + StringResources.aN();
                            settings.EndHour = 2;
                        }
                    }
                }
                // Caching is enabled only for markets found in a default catalog.
                settings.UseCache = settings.EndHour > 0 && state.Catalog != null && state.Catalog.IsDefault;

                // StartHour counts approved Auto sessions for this symbol. Product names are
                // trimmed, and List.Contains drops only exact, case-sensitive duplicates before
                // the case-insensitive sort.
                List<string> products = new List<string>();
                foreach (ScanSession session in state.Offers)
                {
                    if (session == null || session.Target == null || session.Target.Module != ScSuiteModule.Auto || session.Report == null)
                    {
                        continue;
                    }
                    if (session.Report.IsApproved == true && string.Equals(session.Target.Account, market.Symbol, StringComparison.OrdinalIgnoreCase))
                    {
                        settings.StartHour++;
                        string product = (session.Target.Product ?? StringResources.B()).Trim();
                        if (product.Length > 0 && !products.Contains(product))
                        {
                            products.Add(product);
                        }
                    }
                }
                products.Sort(StringComparer.OrdinalIgnoreCase);

                if (settings.StartHour == 0)
                {
                    settings.Template = StringResources.B();
                }
                else
                {
                    // Template lists the sorted products joined by Bt, and adds the session count
                    // only when there is more than one; no approved session leaves it as B().
                    settings.Template = StringResources.Tl()
                        + (products.Count > 0 ? StringResources.a() + string.Join(StringResources.Bt(), products.ToArray()) : StringResources.B())
                        + (settings.StartHour > 1 ? StringResources.a() + settings.StartHour + StringResources.ZQ() : StringResources.B());
                }

                // An enabled market that is not stale raises a level-3 issue under category acg.
                if (market.IsEnabled && !market.IsStale)
                {
                    result.Issues.Add(new ErrorDetail(3, market.Symbol, StringResources.acy() + market.Symbol + StringResources.acZ(), StringResources.acg()));
                }

                result.Items.Add(settings);
                result.ItemCount++;
                if (market.IsStale)
                {
                    result.ValidItemCount++;
                }
            }

            // Total is NaN rather than 0 when no market had a value, so an empty sum is not shown
            // as zero.
            result.Total = hasValue ? total : double.NaN;
            result.HasFullTotal = missingValue && hasValue;

            // Summary text checks the cases in order: no items, all valid, none valid, then a
            // mixed "valid of total" text; for example, 2 of 5 valid gives acz + "2" + bi + "5"
            // and StatusCode 2.
            if (result.ItemCount == 0)
            {
                result.SummaryText = StringResources.aDB();
            }
            else if (result.ValidItemCount == result.ItemCount)
            {
                result.SummaryText = StringResources.aDa();
            }
            else if (result.ValidItemCount == 0)
            {
                result.SummaryText = StringResources.aDA();
            }
            else
            {
                result.SummaryText = StringResources.acz() + result.ValidItemCount + StringResources.bi() + result.ItemCount;
            }
            result.StatusCode = result.ItemCount == 0 ? 2 : result.ValidItemCount == result.ItemCount ? 1 : result.ValidItemCount == 0 ? 3 : 2;

            foreach (ProductRecord product in state.Products)
            {
                // Products with zero priority or another family get no row; the sign of Priority
                // selects the category and Month, and its absolute value becomes Year.
                if (product == null || product.Priority == 0 || !FamilyCatalog.MatchesFamily(family, product.Description))
                {
                    continue;
                }

                ReportEntry row = new ReportEntry();
                row.Id = product.Title;
                row.Title = product.Description;
                row.Year = Math.Abs(product.Priority);
                row.Category = product.Priority > 0 ? StringResources.bD() : StringResources.bc();
                row.Month = product.Priority > 0 ? 1 : 3;
                // The resolved mode drives the rank, the normalised kind, the session lookup and
                // both issue checks below.
                row.Subtitle = ModeClassifier.ResolveMode(product, state);
                row.Day = ModeClassifier.ModeRank(row.Subtitle);
                row.Kind = ModeClassifier.NormalizeMode(row.Subtitle);
                row.Status = ValueFormatter.FormatPrecise(product.MinValue);
                row.Footer = ValueFormatter.FormatPrecise(product.Weight);
                row.Tag = ValueFormatter.FormatPrecise(product.Rate);
                row.Value = product.MaxValue;
                row.Unit = ValueFormatter.FormatSignedValue(product.MaxValue);
                row.Hour = ValueFormatter.GetTrendDirection(product.MaxValue);
                row.Source = product.Title + StringResources.p() + product.Description;

                // Only TL and acj modes look up a session label, from Auto and MCEPro sessions
                // respectively; the first session whose account and known family match is used.
                ScSuiteModule? module = null;
                if (row.Subtitle == StringResources.TL())
                {
                    module = ScSuiteModule.Auto;
                }
                else if (row.Subtitle == StringResources.acj())
                {
                    module = ScSuiteModule.MCEPro;
                }

                if (module.HasValue)
                {
                    foreach (ScanSession session in state.Offers)
                    {
                        if (session != null && session.Target != null
                            && session.Target.Module == module.Value
                            && AccountClassifier.SameAccount(session.Target.Account, product.Title)
                            && FamilyCatalog.ResolveKnownFamily(session.Target.Product) == FamilyCatalog.ResolveKnownFamily(product.Description))
                        {
                            row.Reference = session.Target.Label;
                            break;
                        }
                    }
                }

                // A TL row with no matching session label raises a level-2 issue naming the
                // category, year, description and title.
                if (row.Subtitle == StringResources.TL() && row.Reference.Length == 0)
                {
                    string message = StringResources.aDb() + row.Category + StringResources.Bs() + row.Year + StringResources.Bs()
                        + product.Description + StringResources.aDC() + product.Title + StringResources.aDc();
                    result.Issues.Add(new ErrorDetail(2, product.Title, message, StringResources.TL()));
                }

                // A NaN weight is flagged at level 3 for every mode except the Zw fallback, filed
                // under the row's normalised kind.
                if (double.IsNaN(product.Weight) && row.Subtitle != StringResources.Zw())
                {
                    string message = StringResources.aDD() + row.Category + StringResources.Bs() + row.Year + StringResources.Bs()
                        + product.Description + StringResources.aDC() + product.Title + StringResources.aDd()
                        + row.Subtitle + StringResources.aN();
                    result.Issues.Add(new ErrorDetail(3, product.Title, message, row.Kind));
                }

                result.Rows.Add(row);
                // Each product row whose title equals an item's code, ignoring case, increments
                // that item's RetryCount, so the count is the number of matching product rows.
                foreach (TradeSettings item in result.Items)
                {
                    if (string.Equals(item.Code, product.Title, StringComparison.OrdinalIgnoreCase))
                    {
                        item.RetryCount++;
                    }
                }
            }

            // Rows sort ordinal by Id then Title, so uppercase sorts before lowercase; RowCount is
            // taken after all rows are added.
            result.Rows.Sort(CompareRows);
            result.RowCount = result.Rows.Count;

            // Each pending suite row yields a level-2 issue keyed by its Kind, or by TL when Kind
            // is empty.
            foreach (SourceEntry entry in SuiteGuard.SelectPendingSuiteRows(state.Rules, state.Offers))
            {
                result.Issues.Add(new ErrorDetail(2, entry.Kind.Length > 0 ? entry.Kind : StringResources.TL(), StringResources.aDE() + SuiteGuard.FormatRowTag(entry), StringResources.TL()));
            }

            // Uncovered rows are selected once and used twice: to label groups that have no Auto
            // module, and afterwards to add issues and placeholder summaries.
            List<SourceEntry> uncovered = SuiteGuard.SelectUncoveredRows(state.Rules, state.Offers);
            List<SuiteGroup> groups = SuiteGroups.GroupByProduct(state.Offers);
            // Names already summarised, compared ignoring case, so an uncovered row whose cleaned
            // label matches a group does not get a second summary.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (SuiteGroup group in groups)
            {
                if (!FamilyCatalog.MatchesFamily(family, group.Name))
                {
                    continue;
                }

                seen.Add(group.Name);
                ReportSummary summary = new ReportSummary
                {
                    Name = group.Name,
                    Alias = FamilyCatalog.NormalizeFamily(FamilyCatalog.ResolveKnownFamily(group.Name))
                };
                double minScore = double.NaN;
                bool hasData = false;

                // Only the first Auto module is shown, and the others appear as a count in Left.
                // Total is 1 when approved, 3 otherwise, and 2 when the module has no report.
                if (group.AutoModules.Count > 0)
                {
                    ScanSession auto = group.AutoModules[0];
                    summary.Header = auto.Target.Label;
                    ScanReport report = auto.Report;
                    if (report != null)
                    {
                        bool approved = report.IsApproved == true;
                        summary.Left = (approved ? StringResources.aDe() : StringResources.acG())
                            + (report.IsLocked ? StringResources.a() + TrimAtSeparator(report.Contact) : StringResources.B())
                            + (group.AutoModules.Count > 1 ? StringResources.aDF() + (group.AutoModules.Count - 1) + StringResources.aN() : StringResources.B());
                        summary.Total = approved ? 1 : 3;

                        if (report.Destination.Length > 0)
                        {
                            summary.Bottom = report.Destination;
                        }
                        hasData = true;
                        // The minimum score starts from the Auto module; the Pro and other modules
                        // below can only lower it.
                        minScore = auto.MinScore;
                        if (report.Source.Length > 0)
                        {
                            // A non-empty report Source raises a level-3 issue keyed by aDG plus
                            // the group name.
                            result.Issues.Add(new ErrorDetail(3, StringResources.aDG() + group.Name, report.Source, StringResources.TL()));
                        }
                    }
                    else
                    {
                        summary.Left = StringResources.aDf();
                        summary.Total = 2;
                    }
                }
                else
                {
                    // With no Auto module, a matching uncovered entry marks the group MM/2;
                    // otherwise it gets It/5. The loop has no break, but only whether a match
                    // exists affects the result.
                    SourceEntry match = null;
                    foreach (SourceEntry entry in uncovered)
                    {
                        if (string.Equals(SuiteGroups.CleanName(entry.Label), group.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            match = entry;
                        }
                    }

                    if (match != null)
                    {
                        summary.Left = StringResources.MM();
                        summary.Total = 2;
                    }
                    else
                    {
                        summary.Left = StringResources.It();
                        summary.Total = 5;
                    }
                }

                // Pro status comes from the first Pro module's report Region and Level, or aDf and
                // 2 when it has no report; its Destination fills Bottom only when Bottom still
                // holds the It value.
                if (group.ProModules.Count > 0)
                {
                    ScanSession pro = group.ProModules[0];
                    summary.Trailer = pro.Target.Label;
                    ScanReport proReport = pro.Report;
                    summary.Right = proReport == null ? StringResources.aDf() : proReport.Region;
                    summary.Passed = proReport == null ? 2 : proReport.Level;
                    if (proReport != null)
                    {
                        hasData = true;
                        if (double.IsNaN(minScore) || pro.MinScore < minScore)
                        {
                            minScore = pro.MinScore;
                        }
                        if (summary.Bottom == StringResources.It() && proReport.Destination.Length > 0)
                        {
                            summary.Bottom = proReport.Destination;
                        }
                    }
                }
                else
                {
                    summary.Right = StringResources.It();
                    summary.Passed = 5;
                }

                // The other-module column uses the first such module, with every aDg occurrence
                // removed from its Region text.
                if (group.OtherModules.Count > 0)
                {
                    ScanSession other = group.OtherModules[0];
                    summary.Notes = other.Target.Label;
                    ScanReport otherReport = other.Report;
                    summary.Top = otherReport == null ? StringResources.aDf() : otherReport.Region.Replace(StringResources.aDg(), StringResources.B());
                    summary.Failed = otherReport == null ? 2 : otherReport.Level;
                    if (otherReport != null)
                    {
                        hasData = true;
                        if (double.IsNaN(minScore) || other.MinScore < minScore)
                        {
                            minScore = other.MinScore;
                        }
                    }
                }
                else
                {
                    summary.Top = StringResources.It();
                    summary.Failed = 5;
                }

                // Freshness uses the smallest MinScore among modules that had a report; with none,
                // minScore stays NaN and hasData is false.
                ScFresh freshness = DataFreshness.GetFreshness(minScore, hasData);
                summary.Separator = DataFreshness.FreshnessLabel(minScore, hasData);
                summary.Skipped = DataFreshness.GetRefreshMinutes(freshness);
                result.Summaries.Add(summary);
            }

            // Every uncovered row in the family adds a level-2 issue, even when its name already
            // has a summary; a placeholder summary is added only the first time the name is seen.
            foreach (SourceEntry entry in uncovered)
            {
                string name = SuiteGroups.CleanName(entry.Label);
                if (!FamilyCatalog.MatchesFamily(family, name))
                {
                    continue;
                }

                result.Issues.Add(new ErrorDetail(2, StringResources.aDG() + name, SuiteGuard.FormatRowDetail(entry), StringResources.TL()));
                if (!seen.Contains(name))
                {
                    seen.Add(name);
                    ReportSummary summary = new ReportSummary();
                    summary.Name = name;
                    summary.Alias = FamilyCatalog.NormalizeFamily(FamilyCatalog.ResolveKnownFamily(name));
                    summary.Left = StringResources.MM();
                    summary.Total = 2;
                    summary.Right = StringResources.It();
                    summary.Passed = 5;
                    summary.Top = StringResources.It();
                    summary.Failed = 5;
                    summary.Separator = StringResources.aDH();
                    summary.Skipped = 2;
                    result.Summaries.Add(summary);
                }
            }

            // Each enabled offer in the family adds a level-2 issue showing its duration with
            // every TU occurrence removed, filed under the module name.
            foreach (ScanSession session in state.Offers)
            {
                if (session.IsEnabled && FamilyCatalog.MatchesFamily(family, session.Target.Product))
                {
                    string message = StringResources.aDh()
                        + SuiteLabels.FormatDuration(session.MinScore).Replace(StringResources.TU(), StringResources.B())
                        + StringResources.aCi();
                    result.Issues.Add(new ErrorDetail(2, session.Target.Label, message, SuiteLabels.ModuleName(session.Target.Module)));
                }
            }

            // A missing catalog is replaced by an empty CatalogGroup so the status fields and the
            // item loop still run.
            CatalogGroup catalog = state.Catalog ?? new CatalogGroup();
            result.StatusText = catalog.IsDefault ? StringResources.aDe() : StringResources.acG();
            result.Level = catalog.IsDefault ? 1 : 5;

            // Item family maps to a level: aDI gives 1, acG gives 5, yE or aDi gives 2, any other
            // gives 3. Each item adds a four-string detail row ending with that level.
            foreach (CatalogItem item in catalog.Items)
            {
                int level;
                if (item.Family == StringResources.aDI())
                {
                    level = 1;
                }
                else if (item.Family == StringResources.acG())
                {
                    level = 5;
                }
                else if (item.Family == StringResources.yE() || item.Family == StringResources.aDi())
                {
                    level = 2;
                }
                else
                {
                    level = 3;
                }

                string notesSuffix = item.Notes.Length > 0 ? StringResources.a() + item.Notes : StringResources.B();
                result.Details.Add(new string[]
                {
                    (catalog.GroupName.Length > 0 ? catalog.GroupName : StringResources.aDJ()) + StringResources.Ee() + item.Code,
                    StringResources.kJ() + item.Multiplier.ToString(StringResources.Eo(), Invariant) + (item.Label.Length > 0 ? StringResources.a() + item.Label : StringResources.B()),
                    item.Family + notesSuffix,
                    level.ToString(Invariant)
                });

                // Only default catalogs raise item issues. The acG check excludes level 5, so only
                // levels 2 and 3 get here: level 3 becomes a level-3 issue and level 2 a level-2
                // issue.
                if (catalog.IsDefault && level >= 2 && item.Family != StringResources.acG())
                {
                    result.Issues.Add(new ErrorDetail(level == 3 ? 3 : 2, StringResources.Yp(), item.Code + StringResources.LP() + item.Family + notesSuffix, StringResources.Yp()));
                }
            }

            // A default catalog whose title is non-empty and not acn raises a level-3 issue.
            if (catalog.IsDefault && catalog.Title.Length > 0 && catalog.Title != StringResources.acn())
            {
                result.Issues.Add(new ErrorDetail(3, StringResources.Yp(), StringResources.aDj() + catalog.GroupName + StringResources.Bs() + catalog.Title, StringResources.Yp()));
            }

            // Issues sort by Code descending, so the highest levels come first; List.Sort is not
            // stable, so issues with equal codes keep no guaranteed order.
            result.Issues.Sort(CompareIssues);
            return result;
        }

        private static int CompareRows(ReportEntry left, ReportEntry right)
        {
            int order = string.CompareOrdinal(left.Id, right.Id);
            if (order == 0)
            {
                return string.CompareOrdinal(left.Title, right.Title);
            }
            return order;
        }

        /// <summary>
        /// Reversed comparison: comparing right to left gives descending order.
        /// </summary>
        private static int CompareIssues(ErrorDetail left, ErrorDetail right)
        {
            return right.Code.CompareTo(left.Code);
        }
    }

    /// <summary>
    /// Holds one rule row; in this code its Label is cleaned into a group name and its Kind keys
    /// the pending-row issues.
    /// </summary>
    public sealed class SourceEntry
    {
        public bool IsPrimary;
        public bool IsSecondary;
        public string Name = StringResources.B();
        public string Code = StringResources.B();
        public string Group = StringResources.B();
        public string Label = StringResources.B();
        public string Kind = StringResources.B();
        public string Note = StringResources.B();
    }
}
