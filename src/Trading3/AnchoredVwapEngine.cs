/*
 * Runs a per-bar market analysis pipeline and packages its results into a SessionContext that
 * carries a SignalReport. UpdateState feeds individual trades to the session VWAP, the volume
 * profile and the opening session. Evaluate runs once per bar, in a fixed order. It builds a
 * SlopeWindow from the SignalState and refreshes the VWAP figures on the first snapshot. It then
 * feeds 1-, 3- and 15-minute MarketStateEngines through two aggregators and updates the structure,
 * train, trend, pressure, profile, POC and opening-range trackers. Their outputs feed zone,
 * confluence, setup and signal evaluation. State such as the window counter, the aggregators, the
 * trackers and the previous window persists between calls, so each Evaluate builds on the bars
 * passed before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Protection;
using Licensing;
using Resources;
using VelneFenLib;

namespace Trading3
{
    public sealed class AnchoredVwapEngine
    {
        public StrategySettings Parameters;
        /// <summary>
        /// Set from parameters.PullbackRatio in the constructor and passed everywhere as the tick
        /// size. It is also the ATR floor in Evaluate and the tick size given to OutcomeModel on
        /// every bar.
        /// </summary>
        public double ReferencePrice;
        public double RiskBudget;
        public bool IsEthAnchor;
        /// <summary>
        /// Not applied once at construction. Both UpdateState and Evaluate copy it into the volume
        /// profile before feeding data, so a change takes effect on the next trade or bar.
        /// </summary>
        public MpPerfilAmbito ProfileScope;
        public MpAnclajeVwap AnchorMode;
        /// <summary>
        /// Optional second opening-range tracker. When it is not null, Evaluate updates it every
        /// bar and returns its state as the context's PreviousSignal.
        /// </summary>
        public OpeningRangeTracker SecondaryAnchor;
        /// <summary>
        /// Setup model that Evaluate fills from the PriceBar on every bar. The model is also
        /// exposed as the context's Calendar.
        /// </summary>
        public global::App.Protection.SetupDetector OutcomeModel = new global::App.Protection.SetupDetector();

        private MarketStateEngine oneMinuteEngine;
        private MarketStateEngine threeMinuteEngine;
        private MarketStateEngine fifteenMinuteEngine;
        private TimeframeAggregator threeMinuteAggregator;
        private TimeframeAggregator fifteenMinuteAggregator;
        private RangeDetector rangeDetector;
        private MomentumEvaluator momentumEvaluator;
        private ZoneAnalyzer zoneAnalyzer;
        private SignalEngine signalEngine;
        private TrainDetector trainDetector;
        private SessionVwap sessionVwap;
        private MarketStructureTracker structureTracker;
        private VolumeProfile2 volumeProfile;
        private PocDetector pocDetector;
        private PressureTracker pressureTracker;
        private TrendMeter trendMeter;
        private OpeningRangeTracker openingRange;
        private OpeningRangeSession openingSession;
        private RangeSnapshot rangeSnapshot;
        /// <summary>
        /// The window from the previous Evaluate call. It is only meaningful once hasPreviousWindow
        /// is true; before that, the current window stands in as PreviousBar.
        /// </summary>
        private SlopeWindow previousWindow;
        private bool hasPreviousWindow;
        private int windowCounter;
        /// <summary>
        /// Parallel to extraRangeNames: AddAnchor appends to both together, so index i in one list
        /// matches index i in the other.
        /// </summary>
        private readonly List<OpeningRangeTracker> extraRanges = new List<OpeningRangeTracker>();
        private readonly List<string> extraRangeNames = new List<string>();

        public OpeningRangeTracker Opening
        {
            get { return openingRange; }
        }

        /// <summary>
        /// Maps the flag to an anchor mode: true gives ETH_1800 and false gives RTH_0930. Every
        /// other setting comes from the main constructor.
        /// </summary>
        public AnchoredVwapEngine(StrategySettings parameters, double riskBudget, bool useEthAnchor, bool useSessionFilter, OpeningRangeTracker opening)
            : this(parameters, riskBudget, useEthAnchor ? MpAnclajeVwap.ETH_1800 : MpAnclajeVwap.RTH_0930, useSessionFilter, opening)
        {
        }

        public AnchoredVwapEngine(StrategySettings parameters, double riskBudget, MpAnclajeVwap anchorMode, bool useSessionFilter, OpeningRangeTracker opening)
        {
            // Only ETH_1800 counts as an ETH anchor here. Automatico leaves IsEthAnchor false but
            // switches the VWAP to sub-sessions below.
            bool ethAnchor = anchorMode == MpAnclajeVwap.ETH_1800;
            AnchorMode = anchorMode;
            Parameters = parameters;
            ReferencePrice = parameters.PullbackRatio;
            RiskBudget = riskBudget;
            IsEthAnchor = ethAnchor;

            double tickSize = ReferencePrice;
            // A non-positive AtrPeriod falls back to 14. The result is shared by all three
            // timeframe engines.
            int atrPeriod = parameters.AtrPeriod > 0 ? parameters.AtrPeriod : 14;
            TimeSpan sessionOpen = new TimeSpan(9, 30, 0);

            // The three engines are built the same way except for the timeframe, ZoneWidthLimit
            // (20, 30, 60) and the last argument (30, 25, 22).
            oneMinuteEngine = new MarketStateEngine(1,
                new AnalyzerSettings { MinBodyRatio = tickSize, MinConfirmBars = 2, ZoneWidthLimit = 20, AtrPeriod = atrPeriod },
                20, atrPeriod, 14, 30);
            threeMinuteEngine = new MarketStateEngine(3,
                new AnalyzerSettings { MinBodyRatio = tickSize, MinConfirmBars = 2, ZoneWidthLimit = 30, AtrPeriod = atrPeriod },
                20, atrPeriod, 14, 25);
            fifteenMinuteEngine = new MarketStateEngine(15,
                new AnalyzerSettings { MinBodyRatio = tickSize, MinConfirmBars = 2, ZoneWidthLimit = 60, AtrPeriod = atrPeriod },
                20, atrPeriod, 14, 22);
            threeMinuteAggregator = new TimeframeAggregator(3);
            fifteenMinuteAggregator = new TimeframeAggregator(15);
            rangeDetector = new RangeDetector { LookbackBars = 20, MaxWidthAtr = 5, NarrowWidthAtr = 2 };
            momentumEvaluator = new MomentumEvaluator
            {
                OverboughtLevel = 70,
                OversoldLevel = 30,
                StrongOverboughtLevel = 80,
                StrongOversoldLevel = 20,
                NearEmaThreshold = 1.5,
                FarEmaThreshold = 2.5
            };
            zoneAnalyzer = new ZoneAnalyzer(new StrategySettings2
            {
                EntryRatio = tickSize,
                LowScore = 55,
                HighScore = 70,
                MaxOppositeSignals = 2,
                MaxAgeBars = 240
            });
            // Strategy parameters are mapped straight onto detector fields: MinSignalsPerDay
            // becomes ReentryBars, ReverseSignals becomes IsActive, and CooldownBars becomes
            // MinBarsInRange.
            signalEngine = new SignalEngine(new DetectorSettings
            {
                RangeRatio = tickSize,
                MinRangeWidth = riskBudget,
                UseSessionFilter = useSessionFilter,
                ReentryBars = parameters.MinSignalsPerDay,
                SessionStart = sessionOpen,
                IsActive = parameters.ReverseSignals,
                MinBarsInRange = parameters.CooldownBars,
                AllowRetest = true
            });
            trainDetector = new TrainDetector();
            sessionVwap = new SessionVwap
            {
                IsAfterHours = ethAnchor,
                UsesSubSessions = anchorMode == MpAnclajeVwap.Automatico,
                SessionOpen = sessionOpen
            };
            structureTracker = new MarketStructureTracker();
            // Because && binds tighter than ||, the profile is overnight for ETH_1800 always, or
            // for Automatico only when ReverseSignals is set.
            volumeProfile = new VolumeProfile2
            {
                TickSize = tickSize,
                IsOvernightSession = anchorMode == MpAnclajeVwap.ETH_1800 || anchorMode == MpAnclajeVwap.Automatico && parameters.ReverseSignals,
                SessionStart = sessionOpen,
                Scope = ProfileScope
            };
            pocDetector = new PocDetector();
            pressureTracker = new PressureTracker();
            trendMeter = new TrendMeter();
            // A tracker passed in by the caller is used as is and can be shared with it. Otherwise
            // a fresh one is built with this tick size and the 9:30 open.
            openingRange = opening ?? new OpeningRangeTracker { MinTick = tickSize, SessionStart = sessionOpen };
            openingSession = new OpeningRangeSession(tickSize, sessionOpen);
        }

        /// <summary>
        /// A null range is ignored, so neither list grows. The name is stored without checks and
        /// later appended to the range's title text.
        /// </summary>
        public void AddAnchor(string name, OpeningRangeTracker range)
        {
            if (range == null)
                return;
            extraRanges.Add(range);
            extraRangeNames.Add(name);
        }

        /// <summary>
        /// Trade-level feed. It does no signal work and only accumulates data that the next
        /// Evaluate reads.
        /// </summary>
        public void UpdateState(DateTime time, double price, double volume, int ticks)
        {
            sessionVwap.AddTick(time, price, volume);
            volumeProfile.Scope = ProfileScope;
            volumeProfile.AddTrade(time, price, volume, ticks);
            openingSession.AddTrade(time, price, volume, ticks);
        }

        /// <summary>
        /// Reads state.Snapshots[0], so Snapshots must contain at least one entry. That snapshot is
        /// changed in place with the VWAP mean, deviation and slope.
        /// </summary>
        public SessionContext Evaluate(SignalState state, DateTime barStart, int sessionPhase, double delta, bool hasDelta)
        {
            MarketSnapshot snapshot = state.Snapshots[0];
            // The pre-increment makes the first window's Index 1. Each later call adds one,
            // whether or not any timeframe closes.
            SlopeWindow window = new SlopeWindow
            {
                Index = ++windowCounter,
                StartStamp = barStart,
                EndStamp = state.EntryDate,
                Primary = state.ExitPrice,
                Secondary = state.StopPrice,
                Tertiary = state.TargetPrice,
                Quaternary = state.EntryPrice,
                Quinary = state.PositionSize
            };

            sessionVwap.AddBar(window, state.EntryDate);
            snapshot.IsTrendActive = sessionVwap.IsValid;
            snapshot.SmoothedMean = sessionVwap.Vwap;
            snapshot.StdDev = sessionVwap.VwapStdDev;
            // When the snapshot has no ATR, the larger of ReferencePrice and StopPrice minus
            // TargetPrice is used instead. For example, with 0.25, 101 and 100 the result is 1.
            double atr = snapshot.Atr > 0 ? snapshot.Atr : Math.Max(ReferencePrice, state.StopPrice - state.TargetPrice);
            snapshot.SlopeChange = sessionVwap.IsValid ? sessionVwap.GetSlope(atr) : 0;
            if (sessionVwap.IsValid)
            {
                // When the VWAP is not valid, DeviationFromMean and MeanState keep whatever values
                // the snapshot already had.
                snapshot.DeviationFromMean = (state.EntryPrice - snapshot.SmoothedMean) / atr;
                // Example: an entry of 100.5 against a mean of 100 with an ATR of 1 gives 0.5, so
                // MeanState is 1. Any deviation strictly between -0.25 and 0.25 gives 0.
                snapshot.MeanState = snapshot.DeviationFromMean >= 0.25 ? 1 : snapshot.DeviationFromMean <= -0.25 ? -1 : 0;
            }
            window.IsActive = snapshot.IsTrendActive;
            window.Weight = snapshot.SmoothedMean;
            // A VWAP slope of at least 0.1 counts as Up and one of at most -0.1 counts as Down. An
            // invalid VWAP has a slope of 0, so it reads as Flat.
            window.Slope = snapshot.SlopeChange >= 0.1 ? ScSlope.Up : snapshot.SlopeChange <= -0.1 ? ScSlope.Down : ScSlope.Flat;
            oneMinuteEngine.Analyze(window);

            // Each 3-minute bar that the aggregator closes is analysed, and the range detector is
            // then updated from that analysis.
            bool threeMinuteClosed = false;
            foreach (SlopeWindow threeMinuteBar in threeMinuteAggregator.Aggregate(window, state.EntryDate))
            {
                threeMinuteEngine.Analyze(threeMinuteBar);
                rangeSnapshot = rangeDetector.Update(threeMinuteBar, threeMinuteEngine.LastAnalysis);
                threeMinuteClosed = true;
            }
            foreach (SlopeWindow fifteenMinuteBar in fifteenMinuteAggregator.Aggregate(window, state.EntryDate))
                fifteenMinuteEngine.Analyze(fifteenMinuteBar);
            // If no 3-minute bar closed on this call, the range detector is still updated, using
            // the 1-minute window and the current 3-minute ATR.
            if (!threeMinuteClosed)
                rangeSnapshot = rangeDetector.Update(window, threeMinuteEngine.Atr.Value);

            MarketStructure structure = structureTracker.Process(window, state.EntryDate, threeMinuteEngine.Atr.Value);
            List<ZoneTouch> swings = threeMinuteEngine.TrendEngine.Swings;
            // The train start is set two minutes before the most recent 3-minute swing.
            if (swings.Count > 0)
                trainDetector.UpdateTrainStart(swings[swings.Count - 1].Time.AddMinutes(-2));
            trendMeter.Update(window, delta, hasDelta, snapshot.VolumeRatio, oneMinuteEngine.Atr.Value);

            // Delta sets a direction only when it is at least 20% of window.Quinary, which comes
            // from state.PositionSize. With a Quinary of 1000, a delta of -250 gives -1 and a
            // delta of 150 gives 0.
            int deltaDirection = hasDelta && window.Quinary > 0 && Math.Abs(delta / window.Quinary) >= 0.2 ? Math.Sign(delta) : 0;
            TrainInfo train = trainDetector.UpdateCore(window, oneMinuteEngine.Atr.Value, snapshot.VolumeRatio, deltaDirection);
            pressureTracker.TrackPressure(window, snapshot.SmoothedMean, snapshot.IsTrendActive, threeMinuteEngine.Atr.Value, snapshot.SlopeChange, trendMeter.Value);
            volumeProfile.Scope = ProfileScope;
            volumeProfile.ProcessBar(window, state.EntryDate);
            openingSession.ProcessBar(window, state.EntryDate);

            // The primary opening range is updated before the extra anchors. Its state decides
            // below whether any extra anchor may stand in for it.
            SessionState openingState = openingRange.Update(window, state.EntryDate, oneMinuteEngine.Atr.Value);
            SessionState secondaryState = SecondaryAnchor != null ? SecondaryAnchor.Update(window, state.EntryDate, oneMinuteEngine.Atr.Value) : null;
            MomentumReport momentum = momentumEvaluator.EvaluateMomentum(threeMinuteEngine, oneMinuteEngine, window.Quaternary, window.Secondary, window.Tertiary, threeMinuteClosed);

            // Rebuilt on every bar. The VWAP level appears only while the VWAP is active, and the
            // range high and low only while the range is in force or broken.
            Dictionary<string, double> labels = new Dictionary<string, double>();
            if (snapshot.IsTrendActive)
                labels[StringResources.cW()] = snapshot.SmoothedMean;
            if (rangeSnapshot != null && (rangeSnapshot.InRange || rangeSnapshot.Broken))
            {
                labels[StringResources.KZ()] = rangeSnapshot.High;
                labels[StringResources.Kz()] = rangeSnapshot.Low;
            }
            // Labels must be assigned before Analyze, since the zone analysis runs on the labels
            // present at that point.
            zoneAnalyzer.levelLabels = labels;
            ZoneSet zones = zoneAnalyzer.Analyze(window);
            OutcomeModel.TickSize = ReferencePrice;

            // The opening-session price is NaN unless that session's VWAP is valid. Index carries
            // the structure direction, or 0 while the structure is in PrimeraRuptura or
            // RupturaEnFormacion.
            PriceBar priceBar = new PriceBar
            {
                Timestamp = state.EntryDate,
                Bar = window,
                Level = snapshot.SmoothedMean,
                HasData = snapshot.IsTrendActive,
                Price = openingSession.Tertiary.IsValid ? openingSession.Tertiary.Vwap : double.NaN,
                IsValid = openingSession.Tertiary.IsValid,
                High = oneMinuteEngine.Atr.Value,
                Low = trendMeter.Value,
                IsConfirmed = trendMeter.IsAligned,
                Sequence = momentum.DistanceBand,
                Direction = momentum.DistanceSign,
                Phase = zones,
                Index = structure != null &&
                        structure.State != MpStructState.PrimeraRuptura &&
                        structure.State != MpStructState.RupturaEnFormacion
                    ? structure.Direction
                    : 0
            };
            priceBar.Swings.AddRange(oneMinuteEngine.TrendEngine.Swings);
            List<TradeSetup> setups = new List<TradeSetup>(OutcomeModel.Evaluate(priceBar));

            // Every extra anchor is updated on every bar, even when it is not used, so each stays
            // current. An active one replaces openingState only while no active state has been
            // chosen yet.
            for (int i = 0; i < extraRanges.Count; i++)
            {
                SessionState extraState = extraRanges[i].Update(window, state.EntryDate, oneMinuteEngine.Atr.Value);
                if (extraState == null || !extraState.Active)
                    continue;
                // Once openingState is active, whether from the primary range or an earlier extra
                // anchor, later anchors are skipped. The first active anchor in registration order
                // wins.
                if (openingState != null && openingState.Active)
                    continue;

                extraState.FallbackText = extraRangeNames[i];
                // The anchor name is added to the title only when the title is not empty. An empty
                // title stays empty.
                if (extraState.TitleText.Length > 0)
                    extraState.TitleText = extraState.TitleText + StringResources.aM() + extraRangeNames[i] + StringResources.aN();
                openingState = extraState;
            }

            // A value area counts only when a POC exists and ValueAreaLow is a number. Otherwise
            // the value-area fields below become NaN.
            bool hasValueArea = volumeProfile.hasPoc && !double.IsNaN(volumeProfile.ValueAreaLow);
            int trendDirection;
            // Direction priority: a nonzero train level in Ruptura, Retesteo or RetestConfirmado
            // wins first. Otherwise the direction of a CambioConfirmado structure is used, and
            // otherwise 0.
            if (train != null && train.Level != 0 &&
                (train.TrainState == MpTrainState.Ruptura ||
                 train.TrainState == MpTrainState.Retesteo ||
                 train.TrainState == MpTrainState.RetestConfirmado))
                trendDirection = train.Level;
            else if (structure != null && structure.State == MpStructState.CambioConfirmado)
                trendDirection = structure.Direction;
            else
                trendDirection = 0;
            pocDetector.Update(window, volumeProfile.PocPrice, volumeProfile.hasPoc, snapshot.SmoothedMean, snapshot.IsTrendActive,
                threeMinuteEngine.Atr.Value, volumeProfile.GetPocShift(30), trendDirection, trendMeter.Value);

            // Phase 0 gives 1, phase 1 gives 0.8 and phase 2 gives 0.6. Any other value, negative
            // ones included, gives 0.4.
            double sessionWeight;
            switch (sessionPhase)
            {
                case 0:
                    sessionWeight = 1;
                    break;
                case 1:
                    sessionWeight = 0.8;
                    break;
                case 2:
                    sessionWeight = 0.6;
                    break;
                default:
                    sessionWeight = 0.4;
                    break;
            }
            // The fixed numbers 45, 35 and 20 are passed alongside the analyses in 15-, 3- and
            // 1-minute order.
            ConfluenceResult confluence = ConfluenceEvaluator.Evaluate(fifteenMinuteEngine.LastAnalysis, threeMinuteEngine.LastAnalysis,
                oneMinuteEngine.LastAnalysis, 45, 35, 20, sessionWeight);

            // On the first call PreviousBar is the current window. The OpenPrice initialiser calls
            // Ema.Update on the 3-minute engine with this bar's Quaternary.
            PocketState pocket = new PocketState
            {
                Execution = state,
                CurrentBar = window,
                PreviousBar = hasPreviousWindow ? previousWindow : window,
                EntryTime = state.EntryDate,
                Range = confluence,
                Breakout = momentum,
                Snapshot = rangeSnapshot,
                Quote = zones,
                StopLoss = oneMinuteEngine.Atr.Value,
                TakeProfit = threeMinuteEngine.Atr.Value,
                OpenPrice = threeMinuteEngine.Ema.Update(window.Quaternary),
                Signals = threeMinuteEngine.TrendEngine.Swings,
                PendingSignals = fifteenMinuteEngine.TrendEngine.Swings,
                PositionSize = sessionWeight,
                ZoneCount = sessionPhase,
                Flow = train,
                IsOpen = pressureTracker.IsTouchingZone,
                Note = pressureTracker.StatusText,
                BarsHeld = pressureTracker.ExitSide,
                MaxPrice = hasValueArea ? volumeProfile.ValueAreaLow : double.NaN,
                MinPrice = hasValueArea ? volumeProfile.ValueAreaHigh : double.NaN,
                LastSignalBar = volumeProfile.BalanceState,
                HasStop = pressureTracker.IsChoppy,
                Attempts = pressureTracker.EntrySide,
                EventText = pressureTracker.StrengthText,
                Context = structure,
                AverageVolume = volumeProfile.PocPrice,
                IsFilled = volumeProfile.hasPoc,
                IsClosed = pocDetector.IsInZone,
                IsReversed = pocDetector.HasMajority,
                TitleText = pocDetector.Headline,
                HeaderText = pocDetector.Summary,
                TimeText = volumeProfile.FormatRange(CultureInfo.InvariantCulture),
                PocState = pocDetector.State,
                Revision = pocDetector.Direction,
                IsPaused = pocDetector.HasMomentum,
                Score = trendMeter.Value,
                IsLong = trendMeter.IsAligned,
                BodyText = trendMeter.TrendText,
                FooterText = trendMeter.SignalText
            };
            ExecutionInfo signal = signalEngine.Evaluate(pocket);
            // The previous window is stored only after the signal engine runs, so during this call
            // it still holds the prior bar.
            previousWindow = window;
            hasPreviousWindow = true;

            // ExpiresAt is 09:30 on the entry's date. Note and Tag fall back to the empty resource
            // string when the VWAP is invalid or the signal text is null.
            SessionContext context = new SessionContext
            {
                Instrument = state,
                CurrentBar = window,
                CurrentTime = state.EntryDate,
                LastTime = barStart,
                Trend = signal,
                Momentum = confluence,
                Structure = momentum,
                Pivots = rangeSnapshot,
                OpeningRange = zones,
                Context = structure,
                Sessions = train,
                Signal = openingState,
                PreviousSignal = secondaryState,
                Calendar = OutcomeModel,
                Levels = setups,
                Spread = oneMinuteEngine.Atr.Value,
                Slippage = threeMinuteEngine.Atr.Value,
                Ceiling = window.Quaternary,
                Floor = trendMeter.Value,
                IsOpen = trendMeter.IsAligned,
                Poc = snapshot.SmoothedMean,
                IsActive = snapshot.IsTrendActive,
                Note = sessionVwap.IsValid ? sessionVwap.Description : StringResources.B(),
                Threshold = snapshot.StdDev,
                Tag = trendMeter.SignalText ?? StringResources.B(),
                Margin = snapshot.SlopeChange,
                Label = pressureTracker.StatusText,
                Generation = pressureTracker.ExitSide,
                Revision = pressureTracker.EntrySide,
                IsReady = pressureTracker.IsChoppy,
                Bid = openingSession.Tertiary.IsValid ? openingSession.Tertiary.Vwap : double.NaN,
                IsHalted = openingSession.Tertiary.IsValid,
                Ask = volumeProfile.PocPrice,
                IsClosing = volumeProfile.hasPoc,
                IsPaused = volumeProfile.IsConfirmed,
                PocState = pocDetector.State,
                Attempts = pocDetector.Direction,
                Comment = pocDetector.Headline,
                Mid = hasValueArea ? volumeProfile.ValueAreaLow : double.NaN,
                Last = hasValueArea ? volumeProfile.ValueAreaHigh : double.NaN,
                Priority = volumeProfile.BalanceState,
                High = openingSession.PrevPoc,
                Low = openingSession.NightPoc,
                ExpiresAt = state.EntryDate.Date + new TimeSpan(9, 30, 0),
                Ordinal = sessionPhase,
                IsLocked = state.IsShort,
                IsDirty = state.IsLong
            };
            context.Children.AddRange(oneMinuteEngine.TrendEngine.Swings);

            // The report is created from the shared results plus the fixed values 1 and false.
            // Profile, POC and VWAP fields are assigned afterwards, and Refresh runs only once all
            // of them are set.
            SignalReport report = SignalReport.Create(state, signal, confluence, momentum, rangeSnapshot, zones, null,
                ReferencePrice, RiskBudget, 1, false, StringResources.B(), StringResources.B(),
                oneMinuteEngine, threeMinuteEngine, fifteenMinuteEngine);
            report.Train = train;
            report.Structure = structure;
            report.Price = context.Mid;
            report.PriceAlt = context.Last;
            report.Offset = volumeProfile.BalanceState;
            report.Coefficient = volumeProfile.PocPrice;
            report.HasPoc = volumeProfile.hasPoc;
            report.IsUp = volumeProfile.IsConfirmed;
            report.PocState = pocDetector.State;
            report.Alert = pocDetector.Headline;
            report.Score = snapshot.SmoothedMean;
            report.HasNote = snapshot.IsTrendActive;
            // The open trade is attached only when the chosen opening state, primary or extra, is
            // active.
            report.OpenTrade = openingState != null && openingState.Active ? openingState : null;
            report.Refresh();
            context.Journal = report;
            return context;
        }
    }
}
