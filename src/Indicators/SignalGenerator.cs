/*
 * Turns a user strategy into trade records, one call to GenerateSignals per bar. The constructor
 * numbers every node of the strategy trees, so per-node state can be keyed by that position and by
 * side (0 long, 1 short). Each bar, GenerateSignals evaluates the payload tree for each enabled
 * side through EvaluateNode. EvaluateNode recurses into EvaluateSequence for step-by-step nodes
 * and into EvaluateCondition for leaves. A match either becomes an entry at once through
 * CreateEntry/BuildEntry, or is parked as a pending signal that later bars confirm or drop.
 * barCounter, the per-day counters and analyzer.Session, which is swapped in and restored, are
 * shared across these methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Indicators
{

	/// <summary>
	/// 策略运行态：绑定到用户策略，保存入场维度快照与延迟入场等跨Bar状态。
	/// </summary>
	public sealed class SignalGenerator
	{
		/// <summary>
		/// Indexed by (int)DayOfWeek in IsTradingDay, so it needs at least seven characters; the
		/// character for a weekday is searched for in Config.Schedule.
		/// </summary>
		private static readonly string dayCodes =Resources.StringResources.bZG();
		/// <summary>用户策略</summary>
		public readonly SetupProfile Config;
		/// <summary>策略名</summary>
		public readonly string Symbol;
		/// <summary>允许交易时段</summary>
		private readonly List<KeyValuePair<TimeSpan,TimeSpan>> tradingRanges;
		/// <summary>日终平仓时间(EOD)</summary>
		private TimeSpan endOfDayTime;
		/// <summary>当前 Bar 计数器</summary>
		private int barCounter;
		/// <summary>策略校验或运行出错信息；非空时不再生成信号。</summary>
		public string HaltReason=Resources.StringResources.B();
		/// <summary>策略全部维度扁平列表（按前序遍历编号）</summary>
		private readonly List<ConfigNode> nodes=new List<ConfigNode>();
		/// <summary>
		/// 各维度满足时的 Bar 索引：hitHistory[多0/空1][维度编号]。
		/// 用于维度满足后在若干Bar内保持有效。
		/// </summary>
		private readonly Dictionary<int,List<int>>[] hitHistory=new []{new Dictionary<int,List<int>>(),new Dictionary<int,List<int>>()};
		/// <summary>
		/// 顺序维度状态：键=维度编号。值 [方向*2]=当前步骤，[方向*2+1]=起始Bar，[4+方向]=上一步骤Bar。
		/// </summary>
		private readonly Dictionary<int, int[]> sequenceStates=new Dictionary<int, int[]>();
		/// <summary>
		/// 顺序维度临时存储：对照低点/高点和交易点价格。
		/// sequenceSnapshots[多0/空1][维度编号]，重新开始时重置。
		/// </summary>
		private readonly Dictionary<int, ValueSnapshot>[] sequenceSnapshots=new []{new Dictionary<int,ValueSnapshot>(),new Dictionary<int,ValueSnapshot>()};
		/// <summary>最近一次完成确认的临时存储：按方向索引 0=多/1=空。</summary>
		private readonly ValueSnapshot[] confirmedSnapshots=new ValueSnapshot[2];
		/// <summary>
		/// 维度结果临时存储：键=维度编号×2+方向。值=[满足Bar, 触发价, 对照点, 交易点]
		/// </summary>
		private readonly Dictionary<int, double[]> nodeResults=new Dictionary<int, double[]>();
		/// <summary>
		/// 条件中产生的价位。
		/// triggerLevel=触发价，referenceLevel=对照点，tradeLevel=交易点
		/// </summary>
		private double triggerLevel=double.NaN, referenceLevel=double.NaN, tradeLevel=double.NaN;
		/// <summary>
		/// 维度执行过程中的实时诊断：解释每个维度当前是否通过、过滤或阻止。
		/// </summary>
		public string LastLogMessage=Resources.StringResources.B();
		/// <summary>自定义条件中一次性信号命中记录。新交易日会被清空。</summary>
		private readonly Dictionary<string, bool> oneShotHits=new Dictionary<string, bool>();
		/// <summary>当前交易日。新交易日会清空同日次数、一次性命中、待执行入场和已确认快照。</summary>
		private DateTime currentDay=DateTime.MinValue;
		/// <summary>同一交易日已计划入场次数。新交易日归零。</summary>
		public int DailyEntryCount;
		/// <summary>成功生成入场信号总次数。</summary>
		public int EmittedCount;
		/// <summary>因止损规则被拒绝的入场总次数。</summary>
		public int RejectedCount;
		/// <summary>已尝试入场的总次数。</summary>
		public int AttemptCount;
		/// <summary>
		/// 待执行的入场列表。
		/// </summary>
		private readonly List<PendingSignal> pendingSignals=new List<PendingSignal>();
		/// <summary>为用户策略创建运行态对象。</summary>
		public SignalGenerator(SetupProfile profile)
		{
			Config=profile;
			// The hash of the profile serves as the strategy identifier.
			Symbol=profile.ComputeHash();
			string parseError;
			// parseError is discarded. A null result becomes an empty list, which makes
			// IsInTradingRanges return false for every time, so no new signals are produced and
			// pending ones expire.
			tradingRanges=SetupProfile.ParseTimeRanges(profile.Calendar, out parseError)??new List<KeyValuePair<TimeSpan,TimeSpan>>();
			if (!TimeSpan.TryParse(profile.TimeWindow, CultureInfo.InvariantCulture, out endOfDayTime))
			{
				// Used only when TimeWindow cannot be parsed with the invariant culture.
				endOfDayTime=new TimeSpan(16, 0, 0);
			}
			List<string> warnings;
			// Warnings are ignored. Any error halts the generator before the first bar, because
			// GenerateSignals returns an empty list while HaltReason is non-empty.
			List<string> errors=profile.Validate(out warnings);
			if (errors.Count > 0)
			{
				HaltReason=string.Join(Resources.StringResources.Baf(), errors.ToArray());
			}
			// The payload is registered first, so its root gets position 0 and the SiteRule tree
			// continues the numbering after it.
			Register(profile.Payload);
			Register(profile.SiteRule);
		}
		/// <summary>把策略维度链接成扁平列表。</summary>
		private void Register(ConfigNode node)
		{
			if (node == null)
			{
				return;
			}
			// Positions are pre-order. A root with children A(A1) and B gets root=0, A=1, A1=2,
			// B=3. These numbers key hitHistory, sequenceStates, sequenceSnapshots, nodeResults
			// and one-shot keys.
			node.Position=nodes.Count;
			nodes.Add(node);
			foreach (ConfigNode child in node.Children)
			{
				Register(child);
			}
			// A node's Parent is numbered after its children, because EvaluateSequence evaluates
			// it as an abort condition and its results need their own index.
			if (node.Parent != null)
			{
				Register(node.Parent);
			}
		}
		/// <summary>判断 TimeSpan 是否落在某个交易时段。</summary>
		private bool IsInTradingRanges(TimeSpan time)
		{
			foreach (KeyValuePair<TimeSpan,TimeSpan> range in tradingRanges)
			{
				// A range with Key<=Value is inclusive at both ends. Key>Value wraps past
				// midnight: 22:00–02:00 accepts 23:30 and 01:00 but rejects 12:00. An empty list
				// accepts nothing.
				if (range.Key <= range.Value ? (time>=range.Key && time<=range.Value) : (time>=range.Key || time<=range.Value))
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>判断日期是否属于策略允许的有效交易日。</summary>
		private bool IsTradingDay(DateTime time)
		{
			// The session date from PeriodicAnalyzer is used instead of the calendar date, so a
			// session that starts the evening before is judged by its session day.
			DateTime day = PeriodicAnalyzer.SessionDate(time);
			char code=dayCodes[(int)day.DayOfWeek];
			return Config.Schedule.IndexOf(code) >= 0;
		}
		/// <summary>检测策略是否满足入场条件（逐Bar调用），返回需要生成的已确认入场列表。</summary>
		public List<TradeRecord> GenerateSignals(PeriodicAnalyzer analyzer)
		{
			List<TradeRecord> result=new List<TradeRecord>();
			// Once halted, by validation or by an exception in a later bar, no further bars are
			// processed and barCounter stops advancing.
			if (HaltReason.Length > 0)
			{
				return result;
			}
			// Incremented first, so every bar index stored this call (hits, step bars, pending
			// StartBar, node results) refers to this bar.
			barCounter++;
			DateTime day = PeriodicAnalyzer.SessionDate(analyzer.LastBarTime);
			// On a new session date, per-day state is cleared, so a pending signal or a confirmed
			// sequence snapshot never carries into the next session.
			if (day != currentDay)
			{
				currentDay=day;
				DailyEntryCount=0;
				oneShotHits.Clear();
				pendingSignals.Clear();
				confirmedSnapshots[0]=confirmedSnapshots[1]=null;
			}
			IndicatorEngine engine = analyzer.GetPeriod(Config.IntervalMinutes);
			Bar bar = engine.BarAt(0);
			// This early return comes after the counter and day bookkeeping, so a bar-less call
			// still consumes a bar index.
			if (bar == null)
			{
				return result;
			}
			// allowed gates only entries. The trees below are still evaluated on every bar, so
			// sequence steps and hold windows keep advancing outside the trading window.
			bool allowed=IsInTradingRanges(analyzer.LastBarTime.TimeOfDay) && IsTradingDay(analyzer.LastBarTime);
			// A side is disabled when Config.Kind equals the resource value compared for that
			// side.
			bool[] enabled=new bool[]{Config.Kind != Resources.StringResources.byB(), Config.Kind != Resources.StringResources.bya()};
			bool[] matched=new bool[2];
			string[] reasons=new string[2];
			for (int side=0; side<2; side++)
			{
				if (!enabled[side])
				{
					continue;
				}
				// direction is +1 for long and -1 for short. side is the matching 0/1 index used
				// for per-side arrays.
				int direction=side == 0 ? 1 : -1;
				List<string> labels=new List<string>();
				try
				{
					matched[side]=EvaluateNode(Config.Payload, analyzer, direction, side, labels);
				}
				catch (Exception ex)
				{
					HaltReason=Resources.StringResources.byY() + ex.Message;
					return result;
				}
				reasons[side]=string.Join(Resources.StringResources.a(), labels.ToArray());
			}
			// The loop walks a copy because entries are removed from pendingSignals inside it.
			foreach (PendingSignal pending in pendingSignals.ToArray())
			{
				// A signal created this bar has StartBar == barCounter, so confirmation is tried
				// only from the next bar on.
				if (barCounter > pending.StartBar)
				{
					// Expiry: with SiteLevel=3 and StartBar=10, bars 11–13 may confirm, and bar 14
					// (difference 4 > 3) drops it. A bar outside the allowed window also drops it.
					if (barCounter - pending.StartBar > Math.Max(1, Config.SiteLevel) || !allowed)
					{
						pendingSignals.Remove(pending);
						LastLogMessage=FormatTime(analyzer.LastBarTime) + Resources.StringResources.byy() + DirectionLabel(pending.Direction) + Resources.StringResources.byZ();
						continue;
					}
					bool triggered=false;
					int direction=pending.Direction;
					if (Config.SiteCode == Resources.StringResources.bwF())
					{
						// Breakout confirmation: a close beyond the signal bar's extreme plus
						// SiteOffset ticks. For a long with High=100, Low=98, SiteOffset=2, tick
						// 0.25, the trigger is 100.5, so a close of 100.75 confirms and a close of
						// 97.9 cancels.
						double triggerPrice = direction > 0 ? pending.UpperBound + Config.SiteOffset * analyzer.Smoothing : pending.LowerBound - Config.SiteOffset * analyzer.Smoothing;
						triggered=direction > 0 ? bar.Close > triggerPrice : bar.Close < triggerPrice;
						if (!triggered && (direction > 0 ? bar.Close < pending.LowerBound : bar.Close > pending.UpperBound))
						{
							pendingSignals.Remove(pending);
							LastLogMessage=FormatTime(analyzer.LastBarTime) + Resources.StringResources.byy() + DirectionLabel(direction) + Resources.StringResources.byz();
							continue;
						}
					}
					else if (Config.SiteCode == Resources.StringResources.bwf())
					{
						List<string> confirmLabels = new List<string>();
						// Rule confirmation evaluates the SiteRule tree for the pending direction.
						// In any other mode triggered stays false, and the signal waits until it
						// expires.
						triggered=EvaluateNode(Config.SiteRule, analyzer, direction, direction > 0 ? 0 : 1, confirmLabels);
					}
					if (triggered)
					{
						pendingSignals.Remove(pending);
						// The entry's reason text joins the original match reasons with the
						// confirmation label. CreateEntry may still return null when the stop
						// rules reject the entry.
						TradeRecord entry=CreateEntry(analyzer, direction, pending.Reasons + Resources.StringResources.bZA() + SetupCatalog.PickLabelVariant(Config.SiteCode).ToLowerInvariant(), pending);
						if (entry != null)
						{
							result.Add(entry);
						}
					}
				}
			}
			// Pending signals have been handled above, and new matches are only acted on inside
			// the allowed window.
			if (!allowed)
			{
				return result;
			}
			for (int side=0; side<2; side++)
			{
				// The filter carries the direction for the RemoveAll predicate used below.
				SignalFilter filter=new SignalFilter();
				if (!matched[side])
				{
					continue;
				}
				filter.TargetDirection=side == 0 ? 1 : -1;
				// Priority acts as a daily cap when positive. With Priority=2, the third match of
				// the session is logged and skipped.
				if (Config.Priority > 0 && DailyEntryCount >= Config.Priority)
				{
					LastLogMessage=FormatTime(analyzer.LastBarTime) + Resources.StringResources.Bs() + DirectionLabel(filter.TargetDirection) + Resources.StringResources.bZa() + Config.Priority + Resources.StringResources.aN();
					continue;
				}
				// Both counters rise before any entry is built, so a match whose entry is rejected
				// or still pending already uses up one of the day's slots.
				DailyEntryCount++;
				AttemptCount++;
				// Immediate mode builds the entry on this bar. Every other mode parks a pending
				// signal.
				if (Config.SiteCode == Resources.StringResources.bxV())
				{
					TradeRecord entry = CreateEntry(analyzer, filter.TargetDirection, reasons[side], null);
					if (entry != null)
					{
						result.Add(entry);
					}
				}
				else
				{
					// Only one pending signal per direction is kept. A new match replaces the
					// older one, restarting its expiry count and bounds.
					pendingSignals.RemoveAll(filter.MatchesDirection);
					PendingSignal pending=new PendingSignal();
					pending.Direction=filter.TargetDirection;
					pending.StartBar=barCounter;
					pending.CreatedAt=analyzer.LastBarTime;
					// The signal bar's High/Low become the breakout bounds and feed the stop type
					// that reads the pending bounds.
					pending.UpperBound=bar.High;
					pending.LowerBound=bar.Low;
					pending.Reasons=reasons[side];
					pendingSignals.Add(pending);
					LastLogMessage=FormatTime(analyzer.LastBarTime) + Resources.StringResources.bZB() + DirectionLabel(filter.TargetDirection) + Resources.StringResources.a() + reasons[side];
				}
			}
			return result;
		}
		private static string FormatTime(DateTime time)
		{
			// The invariant culture keeps log timestamps independent of the machine locale.
			return time.ToString(Resources.StringResources.aQs(), CultureInfo.InvariantCulture);
		}
		private static string DirectionLabel(int direction)
		{
			return direction > 0 ? Resources.StringResources.bD() : Resources.StringResources.bc();
		}
		private TradeRecord CreateEntry(PeriodicAnalyzer analyzer,int direction,string reasons,PendingSignal pending)
		{
			// The last completed sequence snapshot for this direction (possibly null) is installed
			// as analyzer.Session while the entry is built. The finally block puts the previous
			// session back even if BuildEntry throws.
			ValueSnapshot savedSession=analyzer.Session;
			analyzer.Session=confirmedSnapshots[direction>0?0:1];
			try
			{
				return BuildEntry(analyzer,direction,reasons,pending);
			}
			finally
			{
				analyzer.Session=savedSession;
			}
		}
		private TradeRecord BuildEntry(PeriodicAnalyzer analyzer,int direction,string reasons,PendingSignal pending)
		{
			// This reads the same engine and bar that GenerateSignals already checked for null.
			// The entry price is that bar's close.
			IndicatorEngine engine = analyzer.GetPeriod(Config.IntervalMinutes);
			Bar bar = engine.BarAt(0);
			double tick = analyzer.Smoothing;
			double price = bar.Close;
			double stop = double.NaN;
			int offsetTicks = Config.DeviceCount;
			string stopType = Config.DeviceType;
			if (stopType == Resources.StringResources.bxv())
			{
				// Stop beyond the current bar's extreme by offsetTicks: a long with Low=98, 2
				// ticks of 0.25 gives 97.5.
				stop = direction > 0 ? bar.Low - offsetTicks * tick : bar.High + offsetTicks * tick;
			}
			else if (stopType == Resources.StringResources.bwh())
			{
				// Uses the signal bar's bounds when the entry comes from a confirmed pending
				// signal, otherwise the current bar, as in the previous stop type.
				stop = pending != null
					? (direction > 0 ? pending.LowerBound - offsetTicks * tick : pending.UpperBound + offsetTicks * tick)
					: (direction > 0 ? bar.Low - offsetTicks * tick : bar.High + offsetTicks * tick);
			}
			else if (stopType == Resources.StringResources.bwI())
			{
				// Extreme over the last max(1, DeviceWeight) bars including the current one. Long
				// lows 99, 98.5 and 99.2 give 98.5 minus the offset. The loop stops early when
				// bars run out.
				int lookback=Math.Max(1, Config.DeviceWeight);
				double extreme=direction > 0 ? double.MaxValue : double.MinValue;
				for (int i = 0; i < lookback; i++)
				{
					Bar previous = engine.BarAt(i);
					if (previous == null)
					{
						break;
					}
					extreme = direction > 0 ? Math.Min(extreme, previous.Low) : Math.Max(extreme, previous.High);
				}
				stop = direction > 0 ? extreme - offsetTicks * tick : extreme + offsetTicks * tick;
			}
			else if (stopType == Resources.StringResources.StringAt6213())
			{
				// The pivot comes from the DeviceRatio period; the second argument is true for
				// shorts, matching its use as the high-pivot flag in EvaluateCondition. With no
				// pivot the stop is NaN, and the entry is rejected.
				IndicatorEngine.Pivot pivot=analyzer.GetPeriod(Config.DeviceRatio).FindPivot(Config.DeviceLimit, direction < 0, 0);
				stop = pivot == null ? double.NaN : (direction > 0 ? pivot.Price - offsetTicks * tick : pivot.Price + offsetTicks * tick);
			}
			else if (stopType == Resources.StringResources.aBL())
			{
				// ATR(14) times DeviceFactor: price 100, factor 1.5, ATR 2 gives a long stop of 97
				// or a short stop of 103.
				double atr=engine.Atr(14, 0);
				stop = double.IsNaN(atr) ? double.NaN : price - direction * Config.DeviceFactor * atr;
			}
			else if (stopType == Resources.StringResources.bwi())
			{
				// A fixed distance of at least one tick.
				stop=price - direction*Math.Max(1, offsetTicks)*tick;
			}
			else if (stopType == Resources.StringResources.qd())
			{
				// The stop comes from the rule template's value, moved offsetTicks further away
				// from price.
				double level=analyzer.GetValue(Config.DeviceRuleTemplate, Resources.StringResources.bQV(), direction);
				stop=double.IsNaN(level) ? double.NaN : level - direction * offsetTicks * tick;
			}

			// The record is filled before the validity checks, but it is only returned when they
			// pass.
			TradeRecord record=new TradeRecord();
			record.Instrument=Config;
			record.Side=direction;
			record.Timestamp=analyzer.LastBarTime;
			record.Quantity=price;
			record.Reference=reasons;
			record.Notes=Resources.StringResources.aoY() + Config.Code + Resources.StringResources.p() + analyzer.LastBarTime.ToString(Resources.StringResources.nC(), CultureInfo.InvariantCulture) + Resources.StringResources.p() + DirectionLabel(direction);
			if (double.IsNaN(stop))
			{
				RejectedCount++;
				LastLogMessage=FormatTime(analyzer.LastBarTime) + Resources.StringResources.Bs() + DirectionLabel(direction) + Resources.StringResources.bZb();
				return null;
			}
			// risk is the distance from price to stop on the losing side: long at 100 with stop 99
			// gives 1. A stop on the wrong side gives negative risk and is rejected like any risk
			// under half a tick.
			double risk=(price - stop) * direction;
			if (risk < tick * 0.5)
			{
				RejectedCount++;
				LastLogMessage=FormatTime(analyzer.LastBarTime) + Resources.StringResources.Bs() + DirectionLabel(direction) + Resources.StringResources.bZC();
				return null;
			}
			// A positive DeviceMax sets a minimum distance. With DeviceMax=8 and tick 0.25, a risk
			// of 1.0 (4 ticks) moves the stop out to 2.0 away.
			if (Config.DeviceMax > 0 && risk < Config.DeviceMax*tick)
			{
				stop=price - direction*Config.DeviceMax*tick;
				risk=Config.DeviceMax*tick;
			}
			// A positive DeviceMin rejects larger risks, with 1e-9 to absorb float error. With
			// DeviceMin=20 and tick 0.25, a risk of 5.5 (22 ticks) is rejected.
			if (Config.DeviceMin > 0 && risk > Config.DeviceMin*tick + 1e-9)
			{
				RejectedCount++;
				LastLogMessage=FormatTime(analyzer.LastBarTime) + Resources.StringResources.Bs() + DirectionLabel(direction) + Resources.StringResources.bZc() + (risk / tick).ToString(Resources.StringResources.BR(), CultureInfo.InvariantCulture) + Resources.StringResources.bZD() + Config.DeviceMin;
				return null;
			}
			// The stop, rounded to the tick grid, is stored in EntryPrice. risk is then recomputed
			// from the rounded value, so targets use the distance actually stored.
			record.EntryPrice=Math.Round(stop/tick)*tick;
			risk=(price - record.EntryPrice) * direction;
			if (Config.Zone == Resources.StringResources.Ll())
			{
				// In this mode ExitPrice keeps the multiple, and the target is that many risks
				// away: price 100, risk 1, multiple 2 gives 102 for a long.
				record.ExitPrice=Config.ZoneTimeout;
				record.TargetPrice=price + direction*Config.ZoneTimeout*risk;
			}
			else if (Config.Zone == Resources.StringResources.qd())
			{
				double target=analyzer.GetValue(Config.ZoneRuleTemplate, Resources.StringResources.bQV(), direction);
				if (!double.IsNaN(target))
				{
					// The template level is pulled ZoneLevel ticks back toward price. It is kept
					// only if it still lies more than one tick on the profit side; otherwise this
					// method leaves TargetPrice unset.
					target -= direction*Config.ZoneLevel*tick;
					if ((target - price) * direction > tick)
					{
						record.TargetPrice=target;
					}
				}
			}
			if (!double.IsNaN(record.TargetPrice))
			{
				record.TargetPrice=Math.Round(record.TargetPrice/tick)*tick;
			}
			// Only entries that pass every check increment EmittedCount.
			EmittedCount++;
			LastLogMessage=FormatTime(analyzer.LastBarTime) + Resources.StringResources.bRA() + DirectionLabel(direction) + Resources.StringResources.a() + reasons;
			return record;
		}
		/// <summary>
		/// 检测维度是否满足条件，维护满足记录及维度结果存储。
		/// </summary>
		private bool EvaluateNode(ConfigNode node, PeriodicAnalyzer analyzer, int direction, int side, List<string> labels)
		{
			bool matched;
			string kind=node.Kind;
			// Every child is evaluated before combining, with no short-circuit, so each child's
			// hit history and stored results update on every bar. A node without children is
			// false.
			if (kind == Resources.StringResources.bxy())
			{
				matched=true;
				List<bool> childResults=new List<bool>();
				foreach (ConfigNode child in node.Children)
				{
					childResults.Add(EvaluateNode(child, analyzer, direction, side, labels));
				}
				foreach (bool childResult in childResults)
				{
					matched &= childResult;
				}
				if (node.Children.Count == 0)
				{
					matched = false;
				}
			}
			else if (kind == Resources.StringResources.Bdf())
			{
				matched=false;
				List<bool> childResults=new List<bool>();
				foreach (ConfigNode child in node.Children)
				{
					// Children are evaluated with null labels, so nothing inside this node adds
					// reason labels. An empty node stays false.
					childResults.Add(EvaluateNode(child, analyzer, direction, side, null));
				}
				foreach (bool childResult in childResults)
				{
					matched |= childResult;
				}
			}
			else if (kind == Resources.StringResources.bI())
			{
				// True only with exactly one child that is inactive, counting that child's hold
				// window.
				matched = node.Children.Count == 1 && !EvaluateNode(node.Children[0], analyzer, direction, side, null);
			}
			else if (kind == Resources.StringResources.bxY())
			{
				matched = EvaluateSequence(node, analyzer, direction, side);
			}
			else
			{
				// The levels are reset first so that a condition that sets none doesn't store
				// levels left over from an earlier leaf. Results are stored under position*2+side
				// together with the bar index.
				triggerLevel = referenceLevel = tradeLevel = double.NaN;
				matched = EvaluateCondition(node, analyzer, direction);
				if (matched)
				{
					nodeResults[node.Position*2 + side] = new double[]{barCounter, triggerLevel, referenceLevel, tradeLevel};
				}
			}
			// Only nodes of this kind carry a hold window, read from the node's parameter. For all
			// other kinds holdBars is 0.
			int holdBars = node.Kind == Resources.StringResources.bxX() ? (int)node.GetNumber(Resources.StringResources.BCh(), 0d) : 0;
			if (!hitHistory[side].TryGetValue(node.Position, out List<int> hits))
			{
				hits=new List<int>();
				hitHistory[side][node.Position]=hits;
			}
			if (matched)
			{
				hits.Add(barCounter);
				// Only the latest hit is ever read, so once the list passes 200 the oldest 100 are
				// dropped to bound memory.
				if (hits.Count > 200)
				{
					hits.RemoveRange(0, 100);
				}
			}
			// Active on a real match, or within holdBars bars of the last one. With holdBars=3 and
			// a last hit at bar 50, the node is active through bar 53 and inactive at 54. Only
			// real matches are recorded, so the hold never extends itself.
			bool active=matched || (holdBars > 0 && hits.Count > 0 && barCounter - hits[hits.Count - 1] <= holdBars);
			// Labels come only from active nodes of this kind, and only when the caller passed a
			// list.
			if (active && labels != null && node.Kind == Resources.StringResources.bxX())
			{
				labels.Add(node.Render());
			}
			return active;
		}
		/// <summary>
		/// 顺序维度检测：按顺序检查子维度条件，带步骤时限和中止条件。
		/// </summary>
		private bool EvaluateSequence(ConfigNode node, PeriodicAnalyzer analyzer, int direction, int side)
		{
			// One state array per node serves both sides through the side offsets. Snapshots are
			// kept per side.
			if (!sequenceStates.TryGetValue(node.Position, out int[] state))
			{
				state=new int[6];
				sequenceStates[node.Position]=state;
			}
			if (!sequenceSnapshots[side].TryGetValue(node.Position, out ValueSnapshot snapshot))
			{
				snapshot=new ValueSnapshot();
				sequenceSnapshots[side][node.Position]=snapshot;
			}
			ValueSnapshot savedSession=analyzer.Session;
			// Children are evaluated against this sequence's own snapshot, which a zone condition
			// reads as analyzer.Session. The caller's session is restored in the finally block.
			analyzer.Session=snapshot;
			List<bool> stepResults;
			bool aborted;
			int step,startBar;
			bool completed;
			try
			{
				stepResults=new List<bool>();
				// All steps are evaluated on every bar, whatever the current step, so their
				// histories and stored results stay current for CaptureStep.
				foreach (ConfigNode child in node.Children)
				{
					stepResults.Add(EvaluateNode(child, analyzer, direction, side, null));
				}
				// The Parent tree acts as an abort condition and is only consulted when it has
				// children.
				aborted=node.Parent != null && node.Parent.Children.Count > 0 && EvaluateNode(node.Parent, analyzer, direction, side, null);
				step=state[side*2];
				startBar=state[side*2+1];
				// Overall time limit: with Scale=10 and a start at bar 100, bar 111 resets to step
				// 0.
				if (step > 0 && barCounter - startBar > Math.Max(1, node.Scale))
				{
					step=0;
					LastLogMessage=FormatTime(analyzer.LastBarTime) + Resources.StringResources.Bs() + DirectionLabel(direction) + Resources.StringResources.bZd() + node.Scale + Resources.StringResources.bB();
				}
				// Gap limit for the next step: with Weights[2]=5 and the previous step at bar 40,
				// bar 46 resets. The message is built before step is cleared because it prints the
				// step numbers.
				if (step > 0 && step < node.Weights.Count && node.Weights[step] > 0 && barCounter - state[4+side] > node.Weights[step])
				{
					LastLogMessage=FormatTime(analyzer.LastBarTime) + Resources.StringResources.Bs() + DirectionLabel(direction) + Resources.StringResources.bZE() + (step + 1) + Resources.StringResources.bZe() + node.Weights[step] + Resources.StringResources.bZF() + step + Resources.StringResources.aN();
					step=0;
				}
				if (step > 0)
				{
					// The abort only counts on bars after the last step's bar, so an abort
					// condition that is true on the same bar a step advanced does not cancel it.
					if (aborted && barCounter > state[4+side])
					{
						step=0;
						LastLogMessage=FormatTime(analyzer.LastBarTime) + Resources.StringResources.Bs() + DirectionLabel(direction) + Resources.StringResources.bZf() + node.Parent.Render();
					}
				}
				completed=false;
				if (step == 0)
				{
					// The snapshot is cleared whenever the sequence is idle. This happens on the
					// same bar as a reset above, so a timed-out sequence can restart at once if
					// its first step holds. The node needs at least one child, otherwise
					// stepResults[0] throws and GenerateSignals records it in HaltReason.
					snapshot.Reset();
					if (stepResults[0])
					{
						step=1;startBar=barCounter;
						state[4+side]=barCounter;
						CaptureStep(node.Children[0], analyzer, snapshot, side, true, node.Margin);
					}
				}
				else if (barCounter > state[4+side] && stepResults[step])
				{
					CaptureStep(node.Children[step], analyzer, snapshot, side, false, node.Margin);
					step++;
					state[4+side]=barCounter;
					if (step >= node.Children.Count)
					{
						completed=true;
						step=0;
						// A copy is stored because the live snapshot is reset on the next idle
						// bar, while CreateEntry may read the confirmed copy later in the same
						// session.
						confirmedSnapshots[side]=snapshot.Clone();
					}
				}
				state[side*2]=step;
				state[side*2+1]=startBar;
			}
			finally
			{
				analyzer.Session=savedSession;
			}
			// True only on the completing bar. A sequence node has no hold window of its own.
			return completed;
		}
		/// <summary>对指定维度运行一次，更新临时存储中的对照点和交易点。</summary>
		private void CaptureStep(ConfigNode node, PeriodicAnalyzer analyzer, ValueSnapshot snapshot, int side, bool first, int lookback)
		{
			// The result of this step's node, or of a nested descendant, recorded on the current
			// bar, if any.
			double[] result=FindNodeResult(node, side);
			if (result != null && !double.IsNaN(result[1]))
			{
				// Previous always takes the latest step's trigger price. Current is set only by
				// the first step, and becomes NaN when that step gives none. After a sequence,
				// Current therefore holds the first trigger and Previous the last.
				snapshot.Previous=result[1];
				if (first)
				{
					snapshot.Current=result[1];
				}
			}
			else if (first)
			{
				snapshot.Current=double.NaN;
			}
			if (result != null && !double.IsNaN(result[2]))
			{
				// The reference and trade levels move together, and only when the reference level
				// exists.
				snapshot.Smoothed=result[2];
				snapshot.SmoothedPrevious=result[3];
			}
			IndicatorEngine engine = analyzer.GetPeriod(Config.IntervalMinutes);
			double low=double.MaxValue,high=double.MinValue;
			// The low/high over the last max(1, Margin) bars, current bar included, are stored in
			// Average and AveragePrevious. A flat or missing range (high <= low) leaves the
			// earlier values in place.
			for (int count=Math.Max(1, lookback), i=0; i<count; i++)
			{
				Bar bar=engine.BarAt(i);
				if (bar == null)
				{
					break;
				}
				low=Math.Min(low, bar.Low);
				high=Math.Max(high, bar.High);
			}
			if (high > low)
			{
				snapshot.Average=low;
				snapshot.AveragePrevious=high;
			}
		}
		/// <summary>从维度树中查找当前Bar的维度结果（嵌套递归）。</summary>
		private double[] FindNodeResult(ConfigNode node, int side)
		{
			// A NOT node yields no levels, since its own match means its child did not match.
			if (node == null || node.Kind == Resources.StringResources.bI())
			{
				return null;
			}
			if (node.Kind == Resources.StringResources.bxX())
			{
				// A stored result counts only if it was recorded on this bar; older entries for
				// the same key are ignored.
				if (!nodeResults.TryGetValue(node.Position * 2 + side, out double[] result) || (int)result[0] != barCounter)
				{
					return null;
				}
				return result;
			}
			// Depth-first search: the first child result carrying a trigger or reference level
			// wins, otherwise the first result with both NaN is used.
			double[] fallback=null;
			foreach (ConfigNode child in node.Children)
			{
				double[] childResult=FindNodeResult(child, side);
				if (childResult != null)
				{
					if (!double.IsNaN(childResult[1]) || !double.IsNaN(childResult[2]))
					{
						return childResult;
					}
					if (fallback == null)
					{
						fallback=childResult;
					}
				}
			}
			return fallback;
		}
		private static bool IsBeyond(double value, double level, int direction)
		{
			// Strict comparison in the trade direction: with direction +1, 101 is beyond 100, and
			// with -1, 99 is.
			return direction > 0 ? value > level : value < level;
		}
		private bool EvaluateCondition(ConfigNode node, PeriodicAnalyzer analyzer, int direction)
		{
			double tick=analyzer.Smoothing;
			IndicatorEngine engine=analyzer.GetPeriod(Config.IntervalMinutes);
			string periodText=node.GetText(Resources.StringResources.bwB(), Resources.StringResources.Od());
			// When the node names a different numeric period, it is evaluated only on bars where
			// that period's latest bar has the analyzer's last bar time. Text that is not a number
			// keeps the strategy interval.
			if (periodText != Resources.StringResources.Od() && int.TryParse(periodText, out int period) && period != Config.IntervalMinutes)
			{
				engine=analyzer.GetPeriod(periodText);
				Bar periodBar=engine.BarAt(0);
				if (periodBar == null || periodBar.Time != analyzer.LastBarTime)
				{
					return false;
				}
			}
			Bar bar = engine.BarAt(0);
			if (bar == null)
			{
				return false;
			}
			string group=node.GroupName;
			if (group == Resources.StringResources.bwm())
			{
				double level=analyzer.GetValue(node, Resources.StringResources.bQV(), direction);
				triggerLevel=level;
				if (double.IsNaN(level))
				{
					return false;
				}
				double offset=node.GetNumber(Resources.StringResources.bwq(), 0d) * tick;
				// With level 100, offset 0.5 and a long, the close-beyond mode needs a close above
				// 100.5, and the other mode needs a close below 99.5.
				bool closeBeyond=node.GetText(Resources.StringResources.bwo(), Resources.StringResources.bwp()) == Resources.StringResources.bwp();
				if (!closeBeyond)
				{
					return IsBeyond(level - direction * offset, bar.Close, direction);
				}
				return IsBeyond(bar.Close, level + direction * offset, direction);
			}
			if (group == Resources.StringResources.bwr())
			{
				Bar previous=engine.BarAt(1);
				double level=analyzer.GetValue(node, Resources.StringResources.bQV(), direction);
				triggerLevel=level;
				if (previous == null || double.IsNaN(level))
				{
					return false;
				}
				// Cross: the previous close was not beyond the level and the current close is
				// beyond level plus the offset. Both bars are compared to the current level value.
				return !IsBeyond(previous.Close, level, direction) && IsBeyond(bar.Close, level + direction * node.GetNumber(Resources.StringResources.bwq(), 0d) * tick, direction);
			}
			if (group == Resources.StringResources.bwT())
			{
				double level=analyzer.GetValue(node, Resources.StringResources.bQV(), direction);
				triggerLevel=level;
				if (double.IsNaN(level))
				{
					return false;
				}
				double tolerance = node.GetNumber(Resources.StringResources.bwu(), 2d) * tick;
				// Touch: the bar's range reaches within the tolerance (2 ticks by default) of the
				// level. Level 100, tick 0.25, Low 100.4, High 101: 100.4 <= 100.5 and 101 >=
				// 99.5, so it matches.
				return bar.Low <= level + tolerance && bar.High >= level - tolerance;
			}
			if (group == Resources.StringResources.bwv())
			{
				double level=analyzer.GetValue(node, Resources.StringResources.bQV(), direction);
				triggerLevel=level;
				if (double.IsNaN(level))
				{
					return false;
				}
				double tolerance = node.GetNumber(Resources.StringResources.bwu(), 2d) * tick;
				double offset = node.GetNumber(Resources.StringResources.bwq(), 1d) * tick;
				// A touch from the trade side, then a close at least the offset (1 tick by
				// default) beyond the level.
				bool touched = direction > 0 ? bar.Low <= level + tolerance : bar.High >= level - tolerance;
				return touched && IsBeyond(bar.Close, level + direction * offset, direction);
			}
			if (group == Resources.StringResources.Qx())
			{
				double level=analyzer.GetValue(node, Resources.StringResources.bQV(), direction);
				triggerLevel=level;
				if (double.IsNaN(level))
				{
					return false;
				}
				double minDistance = node.GetNumber(Resources.StringResources.bwZ(), 2d) * tick;
				double maxDistance = node.GetNumber(Resources.StringResources.kB(), 0d) * tick;
				// For a long, distance is how far the low dipped below the level. It must lie
				// between the minimum (2 ticks by default) and the maximum when that is positive,
				// with the close back above the level. Level 100, Low 99.4, tick 0.25: a distance
				// of 0.6 passes the 0.5 minimum.
				double distance = direction > 0 ? level - bar.Low : bar.High - level;
				return distance >= minDistance - 1e-9 && (maxDistance <= 0 || distance <= maxDistance + 1e-9) && IsBeyond(bar.Close, level, direction);
			}
			if (group == Resources.StringResources.bXa())
			{
				double level=analyzer.GetValue(node, Resources.StringResources.bQV(), direction);
				triggerLevel=level;
				if (double.IsNaN(level))
				{
					return false;
				}
				// The key combines position and direction. oneShotHits is cleared at each new
				// session date, so this condition fires at most once per node, direction and
				// session.
				string key=node.Position + Resources.StringResources.p() + direction;
				if (oneShotHits.ContainsKey(key))
				{
					return false;
				}
				if (IsBeyond(bar.Close, level + direction * node.GetNumber(Resources.StringResources.bwq(), 0d) * tick, direction))
				{
					oneShotHits[key]=true;
					return true;
				}
				return false;
			}
			if (group == Resources.StringResources.bXC())
			{
				double level=analyzer.GetValue(node, Resources.StringResources.bQV(), direction);
				triggerLevel=level;
				if (double.IsNaN(level))
				{
					return false;
				}
				double distance=Math.Abs(bar.Close - level);
				// The distance between close and level is compared with a limit (20 by default) in
				// ticks, or in ATR(14) multiples when the unit parameter selects the ATR option.
				// The compare parameter selects within the limit or at least the limit.
				double limit = node.GetNumber(Resources.StringResources.bXF(), 20d);
				if (node.GetText(Resources.StringResources.bXG(), Resources.StringResources.bwi()) == Resources.StringResources.aBL())
				{
					double atr=engine.Atr(14, 0);
					if (double.IsNaN(atr))
					{
						return false;
					}
					limit *= atr;
				}
				else
				{
					limit *= tick;
				}
				return node.GetText(Resources.StringResources.bwo(), Resources.StringResources.bXE()) == Resources.StringResources.bXE() ? distance <= limit : distance >= limit;
			}
			if (group == Resources.StringResources.bXH())
			{
				// Candle checks run on the period named by the node. ratio is a percentage of the
				// bar range, 50% by default.
				IndicatorEngine candleEngine=analyzer.GetPeriod(node.GetText(Resources.StringResources.bWI(), Resources.StringResources.Br()));
				Bar current=candleEngine.BarAt(0);
				Bar previous=candleEngine.BarAt(1);
				if (current == null)
				{
					return false;
				}
				double range=current.High - current.Low;
				double ratio = node.GetNumber(Resources.StringResources.bXl(), 50d) / 100d;
				string pattern=node.GetText(Resources.StringResources.bXJ(), Resources.StringResources.StringAt6100());
				if (pattern == Resources.StringResources.StringAt6100())
				{
					// The default pattern just needs a body in the trade direction.
					return IsBeyond(current.Close, current.Open, direction);
				}
				if (pattern == Resources.StringResources.bXj())
				{
					if (IsBeyond(current.Close, current.Open, direction) && range > 0)
					{
						// Body at least ratio of the range: a range of 2 with ratio 0.5 needs a
						// body of 1 or more.
						return Math.Abs(current.Close - current.Open) >= ratio * range;
					}
					return false;
				}
				if (pattern == Resources.StringResources.bXK())
				{
					if (range <= 0)
					{
						return false;
					}
					// For a long, the wick under the body must be at least ratio of the range; for
					// a short, the wick above the body.
					double wick=direction > 0 ? Math.Min(current.Open, current.Close) - current.Low : current.High - Math.Max(current.Open, current.Close);
					return wick >= ratio * range;
				}
				if (pattern == Resources.StringResources.bXk())
				{
					// The current body is in the trade direction, the previous one is not, and the
					// current open and close span the previous close and open.
					return previous != null && IsBeyond(current.Close, current.Open, direction) && !IsBeyond(previous.Close, previous.Open, direction) && (direction > 0 ? current.Close >= previous.Open && current.Open <= previous.Close : current.Close <= previous.Open && current.Open >= previous.Close);
				}
				if (pattern == Resources.StringResources.bXL())
				{
					// For a long, the close must lie within ratio of the range from the high; for
					// a short, from the low.
					return range > 0 && (direction > 0 ? current.High - current.Close <= ratio * range : current.Close - current.Low <= ratio * range);
				}
				return false;
			}
			if (group == Resources.StringResources.bXn())
			{
				IndicatorEngine rangeEngine=analyzer.GetPeriod(node.GetText(Resources.StringResources.bWI(), Resources.StringResources.Br()));
				Bar current=rangeEngine.BarAt(0);
				if (current == null)
				{
					return false;
				}
				double range=current.High - current.Low;
				// The bar range is compared with a limit, 1.5 by default, in ATR(14) units taken
				// with offset 1, or in ticks. The default compare mode requires range >= limit.
				double limit = node.GetNumber(Resources.StringResources.bWq(), 1.5d);
				if (node.GetText(Resources.StringResources.bXG(), Resources.StringResources.aBL()) == Resources.StringResources.aBL())
				{
					double atr=rangeEngine.Atr(14, 1);
					if (double.IsNaN(atr))
					{
						return false;
					}
					limit *= atr;
				}
				else
				{
					limit *= tick;
				}
				return node.GetText(Resources.StringResources.bwo(), Resources.StringResources.bXe()) == Resources.StringResources.bXe() ? range >= limit : range <= limit;
			}
			if (group == Resources.StringResources.tR())
			{
				IndicatorEngine pivotEngine=analyzer.GetPeriod(node.GetText(Resources.StringResources.bWI(), Resources.StringResources.aWS()));
				// Pivots of the given strength (2 by default). FindPivot's third argument picks
				// the latest pivot (0) or the one before it (1).
				int strength = (int)node.GetNumber(Resources.StringResources.mH(), 2d);
				Bar current=pivotEngine.BarAt(0);
				Bar previous=pivotEngine.BarAt(1);
				if (current == null)
				{
					return false;
				}
				IndicatorEngine.Pivot lastHigh=pivotEngine.FindPivot(strength, true, 0);
				IndicatorEngine.Pivot priorHigh=pivotEngine.FindPivot(strength, true, 1);
				IndicatorEngine.Pivot lastLow=pivotEngine.FindPivot(strength, false, 0);
				IndicatorEngine.Pivot priorLow=pivotEngine.FindPivot(strength, false, 1);
				string mode=node.GetText(Resources.StringResources.bXJ(), Resources.StringResources.sd());
				if (mode == Resources.StringResources.ts())
				{
					// Structure mode: for a long, both the last high and the last low exceed the
					// ones before them; for a short, both are lower.
					return lastHigh != null && priorHigh != null && lastLow != null && priorLow != null && (direction > 0 ? lastHigh.Price > priorHigh.Price && lastLow.Price > priorLow.Price : lastHigh.Price < priorHigh.Price && lastLow.Price < priorLow.Price);
				}
				IndicatorEngine.Pivot breakPivot=direction > 0 ? lastHigh : lastLow;
				if (breakPivot == null || previous == null)
				{
					return false;
				}
				// Break: this close is beyond the last pivot on the trade side, and the previous
				// close was not, so it fires only on the crossing bar.
				bool broke=IsBeyond(current.Close, breakPivot.Price, direction) && !IsBeyond(previous.Close, breakPivot.Price, direction);
				if (mode == Resources.StringResources.sd())
				{
					return broke;
				}
				IndicatorEngine.Pivot opposite=direction > 0 ? lastLow : lastHigh;
				IndicatorEngine.Pivot priorOpposite=direction > 0 ? priorLow : priorHigh;
				if (opposite == null || priorOpposite == null)
				{
					return false;
				}
				// The third mode also requires, for a long, that the latest low is below the low
				// before it, and for a short that the latest high is above the high before it.
				return broke && IsBeyond(priorOpposite.Price, opposite.Price, direction);
			}
			if (group == Resources.StringResources.aoK())
			{
				IndicatorEngine breakoutEngine=analyzer.GetPeriod(node.GetText(Resources.StringResources.bWI(), Resources.StringResources.aWS()));
				List<IndicatorEngine.Breakout> breakouts=breakoutEngine.ScanBreakouts();
				Bar current=breakoutEngine.BarAt(0);
				if (current == null)
				{
					return false;
				}
				double minSize = node.GetNumber(Resources.StringResources.bwZ(), 4d) * tick;
				int maxAge = (int)node.GetNumber(Resources.StringResources.bXV(), 30d);
				int lastIndex=breakoutEngine.Count - 1;
				bool retest=node.GetText(Resources.StringResources.bXT(), Resources.StringResources.Ir()) == Resources.StringResources.Ir();
				// Breakouts are checked newest first. Each must match the direction, be at most
				// maxAge bars old (30 by default), and have BreakLevel above ReferenceLevel by at
				// least minSize (4 ticks by default).
				for (int i = breakouts.Count - 1; i >= 0; i--)
				{
					IndicatorEngine.Breakout breakout=breakouts[i];
					if (breakout.Direction != direction || lastIndex - breakout.Index > maxAge || breakout.BreakLevel - breakout.ReferenceLevel < minSize - 1e-9)
					{
						continue;
					}
					if (!retest)
					{
						// Without retest, any qualifying breakout that is not yet resolved
						// matches.
						if (!breakout.IsResolved && breakout.Index <= lastIndex)
						{
							return true;
						}
					}
					else if (breakout.Index < lastIndex && (direction > 0 ? current.Low <= breakout.BreakLevel && current.Close > breakout.BreakLevel && current.Low >= breakout.ReferenceLevel - 1e-9 : current.High >= breakout.ReferenceLevel && current.Close < breakout.ReferenceLevel && current.High <= breakout.BreakLevel + 1e-9))
					{
						return true;
					}
				}
				return false;
			}
			if (group == Resources.StringResources.bXW())
			{
				IndicatorEngine oscillatorEngine=analyzer.GetPeriod(node.GetText(Resources.StringResources.bWI(), Resources.StringResources.aWS()));
				int length = Math.Max(1, (int)node.GetNumber(Resources.StringResources.bWH(), 14d));
				double threshold = node.GetNumber(Resources.StringResources.bWq(), 50d);
				double value;
				string oscillatorType=node.GetText(Resources.StringResources.bXx(), Resources.StringResources.bXy());
				if (oscillatorType == Resources.StringResources.bXy())
				{
					value=oscillatorEngine.Rsi(length, 0);
					if (direction < 0)
					{
						// The RSI is mirrored for shorts, so one threshold serves both sides: an
						// RSI of 30 becomes 70 and passes a threshold of 50 with the default
						// greater-than compare.
						value=100 - value;
					}
				}
				else if (oscillatorType == Resources.StringResources.aBL())
				{
					value=oscillatorEngine.Atr(length, 0) / tick;
				}
				else
				{
					double currentAverage=oscillatorEngine.Ema(length, 0);
					double previousAverage=oscillatorEngine.Ema(length, 1);
					// Otherwise the value is the EMA's one-bar change in ticks, signed by
					// direction, so a rising EMA is positive for longs.
					value=(currentAverage - previousAverage) / tick * direction;
				}
				if (double.IsNaN(value))
				{
					return false;
				}
				return node.GetText(Resources.StringResources.bwo(), Resources.StringResources.bXe()) == Resources.StringResources.bXe() ? value > threshold : value < threshold;
			}
			if (group == Resources.StringResources.bxa())
			{
				IndicatorEngine crossEngine=analyzer.GetPeriod(node.GetText(Resources.StringResources.bWI(), Resources.StringResources.aWS()));
				int fastLength = Math.Max(1, (int)node.GetNumber(Resources.StringResources.bxC(), 9d));
				int slowLength = Math.Max(1, (int)node.GetNumber(Resources.StringResources.bxD(), 21d));
				bool useEma=node.GetText(Resources.StringResources.bXJ(), Resources.StringResources.bVz()) == Resources.StringResources.bVz();
				double fast = useEma ? crossEngine.Ema(fastLength, 0) : crossEngine.Sma(fastLength, 0);
				double slow = useEma ? crossEngine.Ema(slowLength, 0) : crossEngine.Sma(slowLength, 0);
				double fastPrevious = useEma ? crossEngine.Ema(fastLength, 1) : crossEngine.Sma(fastLength, 1);
				double slowPrevious = useEma ? crossEngine.Ema(slowLength, 1) : crossEngine.Sma(slowLength, 1);
				// Fast and slow averages default to lengths 9 and 21, EMA or SMA. The state mode
				// only needs fast beyond slow; the cross mode also needs the previous pair not to
				// be beyond, with every value non-NaN.
				return !double.IsNaN(fast) && !double.IsNaN(slow) && (node.GetText(Resources.StringResources.bXT(), Resources.StringResources.bxE()) == Resources.StringResources.bxE() ? IsBeyond(fast, slow, direction) : !double.IsNaN(fastPrevious) && !double.IsNaN(slowPrevious) && IsBeyond(fast, slow, direction) && !IsBeyond(fastPrevious, slowPrevious, direction));
			}
			if (group == Resources.StringResources.Vt())
			{
				IndicatorEngine volumeEngine=analyzer.GetPeriod(node.GetText(Resources.StringResources.bWI(), Resources.StringResources.Br()));
				Bar current=volumeEngine.BarAt(0);
				double average=volumeEngine.Momentum(Math.Max(1, (int)node.GetNumber(Resources.StringResources.bWH(), 20d)), 0);
				// Volume must reach the multiplier (1.5 by default) times the positive value of
				// Momentum(length, 0).
				return current != null && !double.IsNaN(average) && average > 0 && current.Volume >= node.GetNumber(Resources.StringResources.bxG(), 1.5d) * average;
			}
			if (group == Resources.StringResources.bxh())
			{
				string source=node.GetText(Resources.StringResources.bxj(), Resources.StringResources.amU());
				IndicatorValues values=analyzer.CurrentBucket;
				if (values == null)
				{
					return false;
				}
				double upper;
				double lower;
				if (source == Resources.StringResources.amU())
				{
					// A temporary node is built and queried twice, with direction +1 for the upper
					// bound and -1 for the lower one.
					ConfigNode rangeNode=ConfigNode.CreateWithValues(Resources.StringResources.BdG(), new object[]{Resources.StringResources.bQV(), Resources.StringResources.bve(), Resources.StringResources.bWj(), node.GetText(Resources.StringResources.bWj(), Resources.StringResources.aQh()), Resources.StringResources.bWL(), node.GetNumber(Resources.StringResources.bWL(), 15d)});
					upper=analyzer.GetValue(rangeNode, Resources.StringResources.bQV(), 1);
					lower=analyzer.GetValue(rangeNode, Resources.StringResources.bQV(), -1);
				}
				else if (source == Resources.StringResources.km())
				{
					ConfigNode rangeNode=ConfigNode.CreateWithValues(Resources.StringResources.BdG(), new object[]{Resources.StringResources.bQV(), Resources.StringResources.bvc()});
					upper=analyzer.GetValue(rangeNode, Resources.StringResources.bQV(), 1);
					lower=analyzer.GetValue(rangeNode, Resources.StringResources.bQV(), -1);
				}
				else if (source == Resources.StringResources.bWZ())
				{
					ConfigNode rangeNode=ConfigNode.CreateWithValues(Resources.StringResources.BdG(), new object[]{Resources.StringResources.bQV(), Resources.StringResources.bvd()});
					upper=analyzer.GetValue(rangeNode, Resources.StringResources.bQV(), 1);
					lower=analyzer.GetValue(rangeNode, Resources.StringResources.bQV(), -1);
				}
				else
				{
					// Without a named source, the upper bound comes from the bucket's Lowest, and
					// only from 09:30 bar time on; before that it is NaN and the check fails.
					upper=analyzer.LastBarTime.TimeOfDay >= new TimeSpan(9, 30, 0) ? values.Lowest : double.NaN;
					lower=values.Slope;
				}
				if (double.IsNaN(upper) || double.IsNaN(lower))
				{
					return false;
				}
				// The width in ticks is compared with the limit (200 by default): within it in the
				// default mode, at least it otherwise.
				double rangeTicks=(upper - lower) / tick;
				double limit = node.GetNumber(Resources.StringResources.bJK(), 200d);
				return node.GetText(Resources.StringResources.bwo(), Resources.StringResources.bXE()) == Resources.StringResources.bXE() ? rangeTicks <= limit : rangeTicks >= limit;
			}
			if (group == Resources.StringResources.bxl())
			{
				IndicatorEngine zoneEngine=analyzer.GetPeriod(node.GetText(Resources.StringResources.bWI(), Resources.StringResources.aWS()));
				Bar current=zoneEngine.BarAt(0);
				Bar previous=zoneEngine.BarAt(1);
				// Only evaluated when the zone period's latest bar carries the analyzer's last bar
				// time.
				if (current == null || current.Time != analyzer.LastBarTime)
				{
					return false;
				}
				string mode = node.GetText(Resources.StringResources.bXT(), Resources.StringResources.Ir());
				if (node.GetText(Resources.StringResources.cx(), Resources.StringResources.bxo()) == Resources.StringResources.bWx())
				{
					// The snapshot source reads the zone from analyzer.Session, which holds the
					// sequence snapshot when this runs inside EvaluateSequence. With no session or
					// no stored reference level it fails.
					if (analyzer.Session == null || double.IsNaN(analyzer.Session.Smoothed))
					{
						return false;
					}
					double bottom=analyzer.Session.Smoothed;
					double top=analyzer.Session.SmoothedPrevious;
					if (MatchesZone(mode, direction, current, previous, bottom, top))
					{
						referenceLevel=bottom;
						tradeLevel=top;
						triggerLevel=direction > 0 ? top : bottom;
						return true;
					}
					return false;
				}
				// The parameters are passed to GetChannels, with the first floored at 0.1. The
				// crossing mode looks for channels facing the opposite direction.
				List<IndicatorEngine.Channel> channels=zoneEngine.GetChannels(Math.Max(0.1, node.GetNumber(Resources.StringResources.bxP(), 2d)), (int)node.GetNumber(Resources.StringResources.bxq(), 3d));
				int lastIndex=zoneEngine.Count - 1;
				int maxTouches = (int)node.GetNumber(Resources.StringResources.bxS(), 0d);
				int maxAge = (int)node.GetNumber(Resources.StringResources.bXV(), 300d);
				int channelDirection=mode == Resources.StringResources.KJ() ? -direction : direction;
				for (int i = channels.Count - 1; i >= 0; i--)
				{
					IndicatorEngine.Channel channel=channels[i];
					// Channels are checked newest first. A candidate must have started before the
					// current bar, be at most maxAge bars old (300 by default), be unbroken, and
					// have no more prior touches than maxTouches, which by default (0) admits only
					// untouched channels.
					if (channel.Direction != channelDirection || channel.StartIndex >= lastIndex || lastIndex - channel.StartIndex > maxAge || channel.WasBroken || channel.PreviousTouches > maxTouches || !MatchesZone(mode, direction, current, previous, channel.Bottom, channel.Top))
					{
						continue;
					}
					// The channel bounds become the reference and trade levels, and the trigger is
					// the far edge in the trade direction.
					referenceLevel=channel.Bottom;
					tradeLevel=channel.Top;
					triggerLevel=direction > 0 ? channel.Top : channel.Bottom;
					return true;
				}
				return false;
			}
			if (group == Resources.StringResources.tk())
			{
				TimeSpan time=analyzer.LastBarTime.TimeOfDay;
				if (!TimeSpan.TryParse(node.GetText(Resources.StringResources.bWj(), Resources.StringResources.aQh()), CultureInfo.InvariantCulture, out TimeSpan start) || !TimeSpan.TryParse(node.GetText(Resources.StringResources.bWm(), Resources.StringResources.aZT()), CultureInfo.InvariantCulture, out TimeSpan end))
				{
					return false;
				}
				// Same wrap rule as the trading ranges: a start after the end spans midnight. A
				// window that fails to parse never matches.
				return start <= end ? time >= start && time <= end : time >= start || time <= end;
			}
			// An unrecognised group never matches.
			return false;
		}
		private static bool MatchesZone(string mode,int direction,Bar current,Bar previous,double bottom,double top)
		{
			// Zone 99–100: a bar from 99.5 to 100.5 overlaps it, and a long close at 100.25 above
			// the top satisfies the overlap-and-close-beyond mode.
			bool overlaps=current.Low <= top && current.High >= bottom;
			if (mode == Resources.StringResources.bxn())
			{
				return overlaps;
			}
			if (mode == Resources.StringResources.bpJ())
			{
				return current.Close >= bottom && current.Close <= top;
			}
			if (mode == Resources.StringResources.Ir())
			{
				return overlaps && (direction > 0 ? current.Close > top : current.Close < bottom);
			}
			if (mode == Resources.StringResources.KJ())
			{
				// Crossing mode: the close is beyond the far edge, and the previous close, if
				// there is one, was not.
				return direction > 0 ? current.Close > top && (previous == null || previous.Close <= top) : current.Close < bottom && (previous == null || previous.Close >= bottom);
			}
			return false;
		}
		/// <summary>
		/// A parked entry waiting for confirmation. StartBar is the barCounter value at creation,
		/// and the bounds are the signal bar's High and Low.
		/// </summary>
		private sealed class PendingSignal
		{
			public int Direction;
			public int StartBar;
			public DateTime CreatedAt;
			public double UpperBound;
			public double LowerBound;
			public string Reasons;
		}

		/// <summary>
		/// Holds the direction so its MatchesDirection method can be passed to RemoveAll as a
		/// predicate.
		/// </summary>
		private sealed class SignalFilter
		{
			public int TargetDirection;

			public bool MatchesDirection(PendingSignal signal)
			{
				return signal.Direction==TargetDirection;
			}
		}

	}

}
