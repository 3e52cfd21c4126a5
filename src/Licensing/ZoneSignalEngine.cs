/*
 * Runs a per-bar decision state machine. Each call scores momentum from the first snapshot, fixes
 * a direction from the trend rank or composite score, counts agreeing and opposing snapshots, and
 * picks the most relevant same-side zone the bar overlaps. The state then moves between blocked,
 * preparing, waiting for a pullback, waiting for confirmation and confirmed. Confirmation,
 * pullback and previous-bar fields persist between calls, so Evaluate must be fed bars once each,
 * in time order. On each state change a report row is emitted. Confirmed rows stay open and are
 * updated on later bars until expiry, and DrainPendingTrades flushes whatever remains.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VelneFenLib.Legacy;
namespace Licensing {public sealed class ZoneSignalEngine{private readonly ZoneThresholds thresholds;private VelneFenLib.Legacy.McExec state;private int confirmedDirection=0;private int barsSinceConfirm=0;private double confirmedStop=0.0;private bool awaitingPullback;private int pullbackDirection;private int pullbackBars;private double pullbackLevel=0.0;private double pullbackExtreme=0.0;private double previousHigh=double.NaN;private double previousLow=double.NaN;private readonly List<ReportRow> openRows=new List<ReportRow>();
/// <summary>
/// Copied into the IsWin field of every report row Evaluate creates.
/// </summary>
public bool ExtendedLogging;
/// <summary>
/// Holds the lower-cased zone text captured while a pullback is armed, for use in the confirmation
/// note.
/// </summary>
private string pullbackZoneText=Resources.StringResources.B();public ZoneSignalEngine(ZoneThresholds settings){thresholds=settings;}
/// <summary>
/// Uses the invariant culture so the decimal separator does not depend on the machine's locale.
/// </summary>
private static string FormatPrice(double value){return value.ToString(Resources.StringResources.Bq(),(IFormatProvider)CultureInfo.InvariantCulture);}
/// <summary>
/// Zero and negative directions share one word; only positive directions get the other.
/// </summary>
private static string DirectionWord(int direction){if(direction<=0)return Resources.StringResources.Ch();return Resources.StringResources.CH();}
/// <summary>
/// The buffer is a price distance: RejectionVolumeRatio counts ticks. Open rows are updated before
/// any new row is added, and rows dated on or after this bar are skipped anyway.
/// </summary>
public PositionState Evaluate(SignalState signal,EngineState trend,ZoneSet2 zones,List<ReportRow> finishedRows){var result=new PositionState();var snapshot=signal.Snapshots[0];var tickSize=thresholds.TickSize;var buffer=thresholds.RejectionVolumeRatio*tickSize;this.UpdateOpenRows(signal,finishedRows);double meanScore=0.0,volumeScore=0.0;
        // The z-score of the close against the smoothed mean falls back to DeviationFromMean/3
        // when StdDev is zero. For example, close 105, mean 100 and StdDev 2 give 2.5, and with
        // ImpulseRangeFactor 2 the score is 1.25.
        if(snapshot.IsTrendActive&&snapshot.Atr>0.0){var deviation=snapshot.StdDev>0.0?(snapshot.ClosePrice-snapshot.SmoothedMean)/snapshot.StdDev:snapshot.DeviationFromMean/3.0;meanScore=deviation/thresholds.ImpulseRangeFactor;}
        if(snapshot.Atr>0.0)volumeScore=snapshot.ChangeTenBars/thresholds.HighVolumeRatio;
        // The score with the larger magnitude wins, and a tie keeps meanScore.
        double score=(Math.Abs(meanScore)>=Math.Abs(volumeScore))?meanScore:volumeScore;double strongThreshold=Math.Min(thresholds.ImpulseBodyFactor/thresholds.ImpulseRangeFactor,thresholds.RejectionWickRatio/thresholds.HighVolumeRatio);
        // These result fields carry the score, not prices. Quantity is its sign, and ExitBar is a
        // strength tier. With strongThreshold 1.5, a score of 1.25 gives tier 1 and -2 gives tier
        // 2 with Quantity -1.
        result.EntryPrice=score;result.Quantity=Math.Sign(score);result.ExitBar=Math.Abs(score)>=strongThreshold?2:(Math.Abs(score)>=1.0?1:0);
        // This is the score normalised to [-1,1]; 1.25/1.5 gives 0.833.
        result.StopPrice=Math.Max(-1.0,Math.Min(1.0,score/strongThreshold));
        // A nonzero trend rank takes precedence. The composite score is used only if its magnitude
        // is at least 1 and the snapshot has enough history.
        int direction=0;if(trend!=null&&trend.Rank!=0)direction=trend.Rank;else if(Math.Abs(snapshot.CompositeScore)>=1&&snapshot.HasEnoughHistory)direction=Math.Sign(snapshot.CompositeScore);result.EntryBar=direction;
        var supporting=new List<string>();var opposing=new List<string>();
        // Snapshots 1 to 3 vote by the sign of CompositeScore times direction, and a product of
        // zero counts for neither list. Each is labelled by the DefaultSymbols entry at the same
        // index.
        for(int index=1;index<4;index++){var other=signal.Snapshots[index];if(!other.HasEnoughHistory||other.IsFlagged||direction==0)continue;int agreement=other.CompositeScore*direction;if(agreement>=1)supporting.Add(TrendSignalEngine.DefaultSymbols[index]);else if(agreement<=-1)opposing.Add(TrendSignalEngine.DefaultSymbols[index]);} result.ScaleOutCount=supporting.Count;result.RetryCount=opposing.Count;
        // Bias is 1 with at least two supporters and no opposition, and -1 with two or more
        // opposing, which blocks trading below.
        result.MaxHoldBars=direction==0?0:(supporting.Count>=2&&opposing.Count==0?1:(opposing.Count>=2?-1:0));
        // Overlap test: the code treats signal.TargetPrice as the bar low and StopPrice as the bar
        // high. Only a strictly higher Relevance replaces the pick, so ties keep the first zone.
        if(zones!=null&&direction!=0)foreach(Zone2 zone in zones.Zones)if(zone.Side==direction&&zone.Kind!=ScZoneType.Liquidez&&signal.TargetPrice<=zone.Top&&signal.StopPrice>=zone.Bottom){if(result.ActiveZone==null||zone.Relevance>result.ActiveZone.Relevance)result.ActiveZone=zone;}
        // Kept so that the end of the method can tell whether the state changed and a row is due.
        var previousState=state;
        string blockReason=GetBlockingWarning(signal);
        // Blocking clears any confirmation and armed pullback, so the next tradable bar starts
        // from scratch.
        if(blockReason!=null||direction==0||result.MaxHoldBars<0){
                // The entry note gives the block reason, the missing direction, or the opposing
                // symbols. The exit note is empty only for reasons starting with one particular
                // prefix.
                state=McExec.NoOperar;confirmedDirection=0;awaitingPullback=false;result.EntryNote=blockReason??(direction==0?Resources.StringResources.cr():(Resources.StringResources.cq()+string.Join(Resources.StringResources.Bt(),opposing.ToArray())+Resources.StringResources.cR()));result.ExitNote=(blockReason!=null&&blockReason.StartsWith(Resources.StringResources.cS()))?Resources.StringResources.B():Resources.StringResources.cs();}
        else{
            // barsSinceConfirm rises before the checks, so the bar after confirmation counts as 1.
            // Checks run in order: direction flip, close beyond the stored stop, then age over
            // StaleLevelBars.
            if(confirmedDirection!=0){barsSinceConfirm++;string cancelReason=null;if(confirmedDirection!=direction)cancelReason=Resources.StringResources.cT();else if(confirmedDirection>0?snapshot.ClosePrice<confirmedStop:snapshot.ClosePrice>confirmedStop)cancelReason=Resources.StringResources.ct();else if(barsSinceConfirm>thresholds.StaleLevelBars)cancelReason=Resources.StringResources.cU()+thresholds.StaleLevelBars+Resources.StringResources.cu();
                // After a cancel the same bar falls through to the pullback logic below.
                if(cancelReason!=null){confirmedDirection=0;result.ExitNote=Resources.StringResources.cV()+cancelReason+Resources.StringResources.F();}}
            // While still confirmed the state is unchanged, so no new report row is created.
            if(confirmedDirection!=0){state=confirmedDirection>0?McExec.LongConfirmado:McExec.ShortConfirmado;result.HighWaterMark=confirmedStop;result.EntryNote=BuildSetupText(direction,supporting,result.ActiveZone,trend)+Resources.StringResources.F();result.ExitNote=Resources.StringResources.cv()+FormatPrice(confirmedStop)+Resources.StringResources.F();}
            else{
                // With mean 100, ATR 2 and MinRangeFactor 0.5, a long needs a close within 99..101
                // and a bar low at or below 101.
                bool nearMean=snapshot.IsTrendActive&&snapshot.Atr>0.0&&Math.Abs(snapshot.ClosePrice-snapshot.SmoothedMean)<=thresholds.MinRangeFactor*snapshot.Atr&&(direction>0?signal.TargetPrice<=snapshot.SmoothedMean+thresholds.MinRangeFactor*snapshot.Atr:signal.StopPrice>=snapshot.SmoothedMean-thresholds.MinRangeFactor*snapshot.Atr);
                // A strong move is tier 1 or above with the score's sign matching the direction.
                bool atLevel=result.ActiveZone!=null||nearMean;bool strongMove=result.ExitBar>=1&&result.Quantity==direction;
                if(awaitingPullback&&pullbackDirection!=direction)awaitingPullback=false;
                // The extreme is set only when arming, but the level is refreshed every bar spent
                // at a level. Without a zone, the level is the lower of the mean and the bar low
                // for longs.
                if(atLevel&&!strongMove){if(!awaitingPullback){awaitingPullback=true;pullbackDirection=direction;pullbackBars=0;pullbackExtreme=direction>0?signal.TargetPrice:signal.StopPrice;}if(result.ActiveZone!=null){pullbackLevel=direction>0?result.ActiveZone.Bottom:result.ActiveZone.Top;pullbackZoneText=ZoneTypeText(result.ActiveZone).ToLowerInvariant();}else{pullbackLevel=direction>0?Math.Min(snapshot.SmoothedMean,signal.TargetPrice):Math.Max(snapshot.SmoothedMean,signal.StopPrice);pullbackZoneText=Resources.StringResources.cW();}}
                // pullbackBars rises before the expiry check, so the arming bar counts as 1.
                // Expiry after LookbackBars applies only once price has left the level, while a
                // close beyond level ± buffer ends the wait at once.
                if(awaitingPullback){pullbackBars++;pullbackExtreme=direction>0?Math.Min(pullbackExtreme,signal.TargetPrice):Math.Max(pullbackExtreme,signal.StopPrice);bool levelBroken=direction>0?snapshot.ClosePrice<pullbackLevel-buffer:snapshot.ClosePrice>pullbackLevel+buffer;if(levelBroken){awaitingPullback=false;result.ExitNote=Resources.StringResources.cw();}else if(pullbackBars>thresholds.LookbackBars&&!atLevel)awaitingPullback=false;}
                result.IsClosing=awaitingPullback;bool triggered=false;
                // No trigger is possible on the first call, since previousHigh is still NaN.
                // Either a directional bar that breaks the previous high or low, or a zone index
                // equal to the direction, qualifies, but the one-bar change must also agree.
                if(awaitingPullback&&!double.IsNaN(previousHigh)){bool breakout=direction>0?(signal.EntryPrice>signal.ExitPrice&&signal.EntryPrice>previousHigh):(signal.EntryPrice<signal.ExitPrice&&signal.EntryPrice<previousLow);bool zoneAligned=zones!=null&&zones.ActiveIndex==direction;triggered=(breakout||zoneAligned)&&(snapshot.ChangeOneBar*direction)>0.0;}
                // The stop sits one buffer beyond the pullback extreme. For example, extreme 98.50
                // with tick 0.25 and ratio 2 gives a buffer of 0.5 and a stop of 98.00.
                if(awaitingPullback&&triggered!=false&&supporting.Count>=thresholds.PivotRadius&&opposing.Count<=1&&!strongMove){confirmedDirection=direction;barsSinceConfirm=0;awaitingPullback=false;confirmedStop=direction>0?pullbackExtreme-buffer:pullbackExtreme+buffer;state=direction>0?McExec.LongConfirmado:McExec.ShortConfirmado;result.HighWaterMark=confirmedStop;result.LowWaterMark=signal.EntryPrice;result.EntryNote=BuildSetupText(direction,supporting,result.ActiveZone,trend)+Resources.StringResources.cX()+(pullbackZoneText.Length>0?pullbackZoneText:Resources.StringResources.cx())+Resources.StringResources.F();result.ExitNote=Resources.StringResources.cv()+FormatPrice(confirmedStop)+Resources.StringResources.F();}
                else if(awaitingPullback){state=McExec.EsperarConfirmacion;result.EntryNote=BuildSetupText(direction,supporting,result.ActiveZone,trend)+(result.ActiveZone!=null?(Resources.StringResources.cy()+ZoneTypeText(result.ActiveZone).ToLowerInvariant()):Resources.StringResources.cY())+Resources.StringResources.cZ();result.ExitNote=triggered&&supporting.Count<thresholds.PivotRadius?Resources.StringResources.DA():Resources.StringResources.cz()+DirectionWord(direction)+Resources.StringResources.F();}
                else if(strongMove){state=McExec.EsperarRetroceso;result.EntryNote=Resources.StringResources.Da()+DirectionWord(direction)+Resources.StringResources.DB()+(result.ExitBar>=2?(Resources.StringResources.DC()):(Resources.StringResources.Db()))+Resources.StringResources.F();result.ExitNote=Resources.StringResources.Dc();}
                else {state=direction>0?McExec.PrepararLong:McExec.PrepararShort;result.EntryNote=BuildSetupText(direction,supporting,null,trend)+Resources.StringResources.F();result.ExitNote=Resources.StringResources.DD();}}
        } result.Executor=state;result.IsActive=state!=previousState;previousHigh=signal.StopPrice;previousLow=signal.TargetPrice;
        // Only confirmed states produce open rows that are tracked for excursions. Every other
        // state change is recorded as finished immediately.
        if(result.IsActive){int side=state==McExec.LongConfirmado?1:(state==McExec.ShortConfirmado?-1:0);var row=new ReportRow{day=signal.EntryDate,Symbol=StateText(state),Comment=result.EntryNote,Entry=signal.EntryPrice,Target=result.HighWaterMark,Direction=SignLabel(result.MaxHoldBars),Pattern=SignalText(result),Remarks=result.ActiveZone!=null?ZoneTypeText(result.ActiveZone):Resources.StringResources.B(),TradeCount=side,IsWin=ExtendedLogging};if(side!=0)openRows.Add(row);else finishedRows.Add(row);}
        return result;}
/// <summary>
/// Iterates backwards, so RemoveAt does not shift rows not yet visited. Profit and MaxDrawdown are
/// running maxima in ticks; a long at 100 with a high of 101 and tick 0.25 gives 4. MaxFavorable is
/// overwritten each bar from EntryPrice. A row leaves after ZoneExpiryBars updates.
/// </summary>
private void UpdateOpenRows(SignalState signal,List<ReportRow> finishedRows){for(int index=openRows.Count-1;index>=0;index--){var row=openRows[index];if(signal.EntryDate<=row.day)continue;row.ExecutionCount++;double favorable=row.TradeCount>0?signal.StopPrice-row.Entry:row.Entry-signal.TargetPrice;double adverse=row.TradeCount>0?row.Entry-signal.TargetPrice:signal.StopPrice-row.Entry;row.Profit=Math.Max(row.Profit,favorable/thresholds.TickSize);row.MaxDrawdown=Math.Max(row.MaxDrawdown,adverse/thresholds.TickSize);row.MaxFavorable=(row.TradeCount>0?signal.EntryPrice-row.Entry:row.Entry-signal.EntryPrice)/thresholds.TickSize;if(row.ExecutionCount>=thresholds.ZoneExpiryBars){finishedRows.Add(row);openRows.RemoveAt(index);}}}
/// <summary>
/// Marks each remaining row IsLong, moves it out, and empties the open list. Call it once the bars
/// are exhausted.
/// </summary>
public void DrainPendingTrades(List<ReportRow> rows){foreach(ReportRow row in openRows){row.IsLong=true;rows.Add(row);}openRows.Clear();}
/// <summary>
/// Warnings are scanned in order, and the first one matching any prefix decides. Only the first
/// prefix keeps the rest of the warning in its reason.
/// </summary>
private static string GetBlockingWarning(SignalState signal){foreach(string warning in signal.Warnings){string reason;if(warning.StartsWith(Resources.StringResources.Dd())){reason=Resources.StringResources.DE()+warning.Substring(Resources.StringResources.Dd().Length)+Resources.StringResources.F();return reason;}if(warning.StartsWith(Resources.StringResources.BU())){reason=Resources.StringResources.De();return reason;}if(warning.StartsWith(Resources.StringResources.DF())){reason=Resources.StringResources.Df();return reason;}if(warning.StartsWith(Resources.StringResources.Bv())){reason=Resources.StringResources.DG();return reason;}if(warning.StartsWith(Resources.StringResources.Dg())){reason=Resources.StringResources.DH();return reason;}}return null;}
/// <summary>
/// The opening word depends on whether the trend rank equals the direction. The suffix differs for
/// one supporter versus several.
/// </summary>
private static string BuildSetupText(int direction,List<string> supporting,Zone2 zone,EngineState trend){string text=(trend!=null&&trend.Rank==direction?Resources.StringResources.Dh():Resources.StringResources.Da())+DirectionWord(direction);if(supporting.Count>0){text+=Resources.StringResources.DI()+JoinList(supporting)+(supporting.Count==1?Resources.StringResources.DJ():Resources.StringResources.Di());}else text+=Resources.StringResources.Dj();return text;}
/// <summary>
/// With three items, the first two are joined by the list separator and the last is attached with a
/// different connector; a single item is returned as is.
/// </summary>
private static string JoinList(List<string> items){if(items.Count<=1)return string.Join(Resources.StringResources.B(),items.ToArray());return string.Join(Resources.StringResources.Bt(),items.GetRange(0,items.Count-1).ToArray())+Resources.StringResources.DK()+items[items.Count-1];}
/// <summary>
/// Any state not listed, including NoOperar, gets the fallback text.
/// </summary>
public static string StateText(McExec value){switch(value){case McExec.PrepararLong:return Resources.StringResources.Dk();case McExec.PrepararShort:return Resources.StringResources.DL();case McExec.EsperarRetroceso:return Resources.StringResources.Dl();case McExec.EsperarConfirmacion:return Resources.StringResources.DM();case McExec.LongConfirmado:return Resources.StringResources.Dm();case McExec.ShortConfirmado:return Resources.StringResources.DN();}return Resources.StringResources.bU();}
public static string SignLabel(int value){if(value>0)return Resources.StringResources.Do();if(value<0)return Resources.StringResources.DO();return Resources.StringResources.Dn();}
/// <summary>
/// Tier 0 has its own text. Otherwise the strength word pairs with a side word, where a zero
/// Quantity takes the negative one.
/// </summary>
public static string SignalText(PositionState position){if(position.ExitBar==0)return Resources.StringResources.DP();return (position.ExitBar>=2?(Resources.StringResources.DR()):(Resources.StringResources.Dq()))+(position.Quantity>0?Resources.StringResources.DQ():Resources.StringResources.Dp());}
/// <summary>
/// Both order-block kinds share one text, and unlisted kinds get the fallback.
/// </summary>
public static string ZoneTypeText(Zone2 zone){switch(zone.Kind){case ScZoneType.ObAlcista:case ScZoneType.ObBajista:return Resources.StringResources.Dr();case ScZoneType.Demanda:return Resources.StringResources.DS();case ScZoneType.Oferta:return Resources.StringResources.Ds();case ScZoneType.AltoVolumen:return Resources.StringResources.DT();case ScZoneType.Rechazo:return Resources.StringResources.Dt();}return Resources.StringResources.DU();}}}
