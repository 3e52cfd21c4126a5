/*
 * Recovers a trade whose orders exist in the account outside normal entry flow, then manages that
 * trade until the account is flat. One path cancels an orphan order set, polls for a confirmed
 * cancel, and fails on any fill or after 10 seconds. Another adopts a recovered record: it fills
 * the shared rec* fields that the poll, command, exit, protection and flat-check methods read, and
 * RecRelease clears those fields. Every change to the record is saved through RecordStore.Save.
 * RecAudit independently counts consecutive checks in which stop-market cover is smaller than the
 * account position.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using System.Xml.Schema;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using Trading3;
using App.Trading.Zones;
using App.Guard;
using Runtime;
using ScRecState = VelneFenLib.Auto.ScRecState;
using ScRecStrings = VelneFenLib.Auto.ScRecStrings;
using MpTradePhase = VelneFenLib.MpTradePhase;
using MpCmdKind = VelneFenLib.MpCmdKind;
using LevelInfo = Runtime.LevelInfo;
namespace NinjaTrader.NinjaScript.Strategies
{
 public partial class VelneFenAuto : Strategy
 {
  private void RecOrphanStart(TradeOrder j,PullbackReport v,List<ReactionSample> ex,string origin){
        // After a failed orphan cancel, later calls only restate the failed state and panel text
        // and return. Nothing is cancelled again.
        if(recOrphanFailed){recState=ScRecState.RECOVERY_ORPHAN_CANCEL_FAILED;recText=ScRecStrings.OrphanCancelNoConfirm();panelMotive="\U0001f6d1 "+recText;return;}
  // recOrphanSent makes repeated calls do nothing while a cancel is outstanding. The list is
  // rebuilt from v.Records and keeps only payloads that are Order objects.
  if(recOrphanSent)return; recOrphans.Clear();
  foreach(PullbackLeg g in v.Records) if(g.Payload is Order) recOrphans.Add((Order)g.Payload);
  Log(VelneFenLibApp.VelneFenLibApp.HML,origin+" "+j.Side+" folio "+v.Text+" abierto fuera del recovery -> cancelando su ruta");
  // RecOrphanPoll needs the send time for its timeout and needs the record to resume recovery once
  // the cancel is confirmed.
  recOrphanSent=true; recOrphanUtc=RecNow(); recOrphanJ=j;
  RecTr("recover.orphancancel",recOrphans.Count+" ordenes");
  // A cancel that throws is only logged. recOrphanSent stays true, so if the orders remain live
  // the poll ends in the 10-second timeout failure.
  try{Account.Cancel(new List<Order>(recOrphans));}catch(Exception e){Log(VelneFenLibApp.VelneFenLibApp.HML,"recovery orphan cancel fallo: "+e.Message);}
  recState=ScRecState.OWNED_EXACT_MATCH; recText=v.Text+": gestionando -- cancelando las ordenes del folio huerfano";
  // Polls at once, so orders that are already terminal resolve within this same call.
  RecOrphanPoll();
 }
 private void RecOrphanPoll(){
  if(!recOrphanSent || recOrphanJ==null) return; TradeOrder j=recOrphanJ;
  // all stays true only if RecLive reports no order as live. filled turns true on any filled
  // quantity or a Filled or PartFilled state.
  bool all=true; bool filled=false;
  foreach(Order o in recOrphans){
   if(RecLive(o.OrderState)) all=false;
   if(o.Filled>0 || o.OrderState==OrderState.Filled || o.OrderState==OrderState.PartFilled) filled=true;
  }
  // The fill check runs before the all-terminal check. An order that filled and then reached a
  // final state still ends in failure, not resumption.
  if(filled){
   // SC-3.0.0.34-B.4: una orden del folio huérfano SE LLENÓ antes de
   // confirmarse su cancelación. Esa posición no fue reconstruida ni
   // protegida: Recovery fallido y el EA queda bloqueado.
   recOrphanSent=false; recOrphanFailed=true;
   recState=ScRecState.RECOVERY_ORPHAN_CANCEL_FAILED;
   recText=ScRecStrings.OrphanCancelFilled();
   RecLog(VelneFenLibApp.VelneFenLibApp.HMT,recText);
   return;
  }
  if(all){
   // Builds the log text as name#id:state for each order, for example "Stop1#123:Cancelled".
   string done=string.Join(", ",recOrphans.ConvertAll(delegate(Order o){return o.Name+"#"+o.OrderId+":"+o.OrderState;}).ToArray());
   // The orphan state is cleared before recovery continues, so a later poll returns at its first
   // check.
   recOrphanSent=false;recOrphans.Clear();recOrphanJ=null;
   List<LevelInfo> ex2; List<PullbackLeg> ac; List<ReactionSample> bal; HashSet<string> seen; PullbackReport re;
   // If the snapshot fails, recovery continues with an empty sample list instead of stopping.
   if(!RecSnapshot(out ex2,out ac,out bal,out seen)) bal=new List<ReactionSample>();
   re=new PullbackReport(); re.Messages.Add("post-orphan-cancel");
   RecClosedDuringOutage(j,re,bal,ScRecStrings.CancelNoFill());
   Log(VelneFenLibApp.VelneFenLibApp.HMU,j.Tag+" "+j.Side+" "+done+" -> ordenes del folio huerfano canceladas confirmadas, recovery reanudado");
   RecTr("recover.orphancancel.done",done);
  } else {
   // Elapsed time is measured from recOrphanUtc. A cancel sent at second 0 and still live when
   // polled at second 11 gives 11 > 10, so recovery is marked failed.
   if((RecNow()-recOrphanUtc).TotalSeconds>10){
    // SC-3.0.0.32 P1: timeout -> Recovery FALLIDO + panel.
    recOrphanSent=false; recOrphanFailed=true;
    recState=ScRecState.RECOVERY_ORPHAN_CANCEL_FAILED;
    recText="cancelacion del folio huerfano sin confirmar ("+recOrphans.Count+(" orden(es) aun ACTIVAS).");
    Log(VelneFenLibApp.VelneFenLibApp.HMT,j.Tag+" "+recText+" -> recovery FALLIDO, EA BLOQUEADO");
    panelMotive="\U0001f6d1 "+recText;
    RecTr("recover.orphancancel.fail",recText);
   }
  }
 }


 // Punto P3.2.3: resolucion real del PointValue del folio (el del symbol propietario).
 private double PvOfName(string instrument){ try { Instrument i=Instrument.GetInstrument(instrument,false); if(i!=null) return i.MasterInstrument.PointValue; } catch {} return PointValue(); }

 /// <summary>
 /// Adopta el folio recuperado como trade gestionado, con su ruta de stop y target vivos.
 /// </summary>
 private void RecAdopt(TradeOrder j,PullbackReport v,List<ReactionSample> ex,string origin){
  if(auto.OpenTrades.Count>0 || live.Count>0 || recT!=null){ return; }  // nunca pisar un folio en vuelo
  // Maps record fields back into command fields, reversing the mapping in RecOnEnter: RetryCount
  // becomes Index, Ceiling becomes MovedStop, Floor becomes Ratio, and so on. Lots come from the
  // live report's Attempts, not from the record.
  TradeCommand c=new TradeCommand{
   Kind=MpCmdKind.Enter,Index=j.RetryCount,Lots=v.Attempts,MovedStop=j.Ceiling,LimitPrice=double.IsNaN(j.Average)?double.NaN:j.Average,
   Detail=j.Note,Reason=j.Label,Remark=j.Tag,IsHedge=j.IsSimulated,Summary=j.Source,
   Ratio=j.Floor,Score=j.Volume,Notes=j.Exchange,Suffix=j.Region,
  };
  TradePosition st=auto.CreateTrade(c,"recover-slot",j.EntryPrice,v.Attempts,j.UpdatedAt,j.SubmittedAt);
  // v.Primary.Payload is cast directly to Order. The adopted stop price comes from that live
  // order, not from the stored record.
  Order sr=(Order)v.Primary.Payload; st.StopPrice=sr.StopPrice;
  st.MaxFavorable=Math.Max(0,j.StopPrice); st.MaxAdverse=j.TargetPrice; st.PartialDone=j.IsBreakEven; st.TrailStopPrice=j.Slippage;
  // A Kind that is null or unparseable makes Enum.Parse throw, and the phase falls back to
  // Inicial.
  MpTradePhase ph; try{ ph=(MpTradePhase)Enum.Parse(typeof(MpTradePhase),j.Kind);}catch{ph=MpTradePhase.Inicial;}
  st.Phase=ph;
  if(!double.IsNaN(st.PendingStop)&&v.Secondary==null) st.PendingStop=double.NaN;  // sin TP real no hay target vivo
  // recPhaseOk holds the last confirmed phase. It is restored when a stop move is refused or times
  // out.
  auto.OpenTrades.Add(st); recPhaseOk=st.Phase;
  // Colectar TODA la ruta stop/target; no se crean ni borran órdenes.
  recStops.Clear(); foreach(PullbackLeg q in v.Legs) if(q.Payload is Order) recStops.Add((Order)q.Payload);
  recTargets.Clear(); foreach(PullbackLeg q in v.Alerts) if(q.Payload is Order) recTargets.Add((Order)q.Payload);
  // If the legs held no Order, the primary stop becomes the only stop, so RecAnyLive(recStops)
  // still has an order to watch.
  if(recStops.Count==0)recStops.Add(sr);
  recT=st; recStop=sr; recTarget=v.Secondary!=null?(Order)v.Secondary.Payload:null; recExitOrd=null;
  recExiting=false; recChangePending=false; recPnl=0; recComm=0; recCommKnown=false;
  // Seeds the seen set with each sample's Kind. RecManagePoll compares ExecutionId against this
  // set, so these executions are not added to P&L again.
  recExecSeen.Clear(); recLastFill=""; foreach(ReactionSample e in ex) recExecSeen.Add(e.Kind);
  // The record points at the primary stop through ParentId and Strategy. Every other stop is
  // stored in Warnings as a FormatKey(Id, OrderId) key.
  j.Generation=v.Attempts; j.Limit=sr.StopPrice; j.Trigger=sr.StopPrice; j.ParentId=sr.Id; j.Strategy=sr.OrderId??""; j.Warnings.Clear();
  foreach(Order o in recStops)if(!ReferenceEquals(o,sr))j.Warnings.Add(TradeOrder.FormatKey(o.Id,o.OrderId));
  // Targets use the same scheme: the main target goes in ClientId and Route, and the remaining
  // targets go in Notes.
  if(recTarget!=null){j.ClientId=recTarget.Id;j.Route=recTarget.OrderId??"";j.Notes.Clear();foreach(Order o in recTargets)if(!ReferenceEquals(o,recTarget))j.Notes.Add(TradeOrder.FormatKey(o.Id,o.OrderId));}
  j.Detail=suiteInst;j.Reason=VelneFenLibApp.VelneFenLibApp.JQC;j.ExpiresAt=DateTime.UtcNow;j.Venue="running-adopted";
  recRec=j;
  string hh; RecordStore.Save(j,out hh);
  recState=ScRecState.OWNED_EXACT_MATCH; recText=v.Text;
  string rj=TradePosition.PhaseLabel(st.Phase);
  string why2=VelneFenLibApp.VelneFenLibApp.JHG+origin+" "+v.Text+" slot="+st.ClosingTag+" fase="+rj
   +(recStops.Count>1?" ruta="+recStops.Count+" ordenes":" stop unico")
   +" autotrading="+(auto.AutoOn?"on":"OFF");
  Log(VelneFenLibApp.VelneFenLibApp.AoR,why2);
  panelMotive=VelneFenLibApp.VelneFenLibApp.JJE+j.Tag+" SL "+FormatPrice(sr.StopPrice);
  // RetryCount is the direction sign used throughout: positive is long, otherwise short.
  lastChain=Now()+" "+VelneFenLibApp.VelneFenLibApp.UsL+(j.RetryCount>0?"LONG":"SHORT")+" qty="+v.Attempts+" "+j.Side+" entrada="+FormatPrice(j.EntryPrice)+" SL (GTC)="+FormatPrice(sr.StopPrice);
  RecTr("recover.adopted",why2);
 }

 /// <summary>Reenvía un stop de protección para el folio mientras el precio no haya alcanzado su stop.</summary>
 private void RecProtect(TradeOrder j,PullbackReport v,string origin){
  // While the repair stop is still live, repeated calls only update the text, so no second
  // protective order is sent.
  if(recProtOrd!=null && RecLive(recProtOrd.OrderState)){ recText=v.Text+": FLAT con protección en curso"; return; }
  // After a failed repair, calls only log and set the panel. No order is sent.
  if(recProtFailed){ RecLogK(VelneFenLibApp.VelneFenLibApp.FGC,origin+" "+v.Text+" FLAT con stop vivo mal ordenado; la reparación falló",VelneFenLibApp.VelneFenLibApp.OGE+j.Tag); panelMotive=VelneFenLibApp.VelneFenLibApp.OGS; return; }
  // Stop de referencia del folio; precio: el último negociado o, sin él, el cierre de la serie.
  double stop = !double.IsNaN(j.Limit) ? j.Limit : (!double.IsNaN(j.Trigger) ? j.Trigger : j.Ceiling);
  double last = lastTradePrice>0 ? lastTradePrice : Closes[1][0];
  double tk = RecTick();
  Instrument insR = Instrument.GetInstrument(j.Side,false);
  // Example for a long with stop 100 and tick 0.25: last 100.2 ≤ 100.25 is a violation, so no
  // order is placed. A short is violated when last ≥ stop − tick.
  bool viol = insR!=null && !double.IsNaN(stop) && (j.RetryCount>0 ? last <= stop+tk : last >= stop-tk);
  // An unknown instrument or a missing stop takes the same path as a violation: log and defer to
  // the live stop.
  if(insR==null || double.IsNaN(stop) || viol){ RecLogK(VelneFenLibApp.VelneFenLibApp.FGC,origin+" "+v.Text+" precio "+FormatPrice(last)+" ya mas alla del stop "+FormatPrice(stop)+"; se acata el stop vivo (pudieron tocarlo y rebotar)",VelneFenLibApp.VelneFenLibApp.OGE+j.Tag+"|"+FormatPrice(stop)); panelMotive=VelneFenLibApp.VelneFenLibApp.OGS; return; }
  // GTC stop-market exit sized to v.Attempts. It sells for a long and uses BuyToCover for a short.
  Order ordP=Account.CreateOrder(insR,j.RetryCount>0?OrderAction.Sell:OrderAction.BuyToCover,OrderType.StopMarket,OrderEntry.Automated,TimeInForce.Gtc,v.Attempts,0,stop,"",VelneFenAutoActions.RecRepairing,DateTime.MaxValue,null); recProtOrd=ordP;
        RecTr(VelneFenAutoActions.RecRepairing,FormatPrice(stop)+" qty="+v.Attempts);
        // The record now points only at the repair order. Warnings is cleared because the route is
        // now this single stop.
        Account.Submit(new[]{ordP}); j.ParentId=ordP.Id; j.Strategy=ordP.OrderId??""; j.Warnings.Clear(); j.Limit=stop; j.Trigger=stop; j.ExpiresAt=DateTime.UtcNow; string prj; RecordStore.Save(j,out prj);
  Log(VelneFenLibApp.VelneFenLibApp.FGC,origin+" "+v.Text+" FLAT con stop vivo mal ordenado -> emergencia de protección a "+FormatPrice(stop)+" qty="+v.Attempts+" "+j.Side+" "+VelneFenLibApp.VelneFenLibApp.HGQ);
 }

 private void RecManagePoll(){
  if(recT==null||recRec==null)return;
  if(recChangePending && recStop!=null){
   // ok needs at least one live stop, and every stop must be neither Cancelled nor Rejected and
   // within half a tick of the request. Example with tick 0.25: request 101.00, stop 101.10,
   // difference 0.10 < 0.125, so ok.
   List<Order> obs=RecLiveOf(recStops,false); bool ok=obs.Count>0; foreach(Order so in obs)if(so.OrderState==OrderState.Cancelled||so.OrderState==OrderState.Rejected||Math.Abs(so.StopPrice-recChangeAsk)>=RecTick()*0.5)ok=false;
   Order obsRef=RecStopRef();
   if(ok){
    // On commit, Limit takes the observed price and the current phase becomes the confirmed one.
    recChangePending=false;recPhaseOk=recT.Phase;recRec.Limit=obsRef.StopPrice;RecSave();
    Log(VelneFenLibApp.VelneFenLibApp.HRM,recT.DefaultNote+" run-stop AL STOP VIVO "+FormatPrice(obsRef.StopPrice)+" ("+(obs.Count>1?(obs.Count+" cubiertas"):("orden "+obsRef.OrderId))+") -> committed");
    RecTr("modify.committed",FormatPrice(obsRef.StopPrice)+" "+obs.Count);
   } else if((RecNow()-recChangeUtc).TotalSeconds>10){
    // On timeout, the trade rolls back to the observed live stop and the last confirmed phase.
    // Trigger is overwritten with the observed price.
    recChangePending=false;recT.StopPrice=obsRef.StopPrice;recT.Phase=recPhaseOk;recRec.Trigger=obsRef.StopPrice;RecSave();
    Log(VelneFenLibApp.VelneFenLibApp.FGC,"cambio de stop sin confirmar -> se gestiona el stop vivo "+FormatPrice(obsRef.StopPrice));
    RecTr("modify.timeout",FormatPrice(obsRef.StopPrice));
   }
  }
  List<NinjaTrader.Cbi.Execution> nx=new List<NinjaTrader.Cbi.Execution>(); string ins=recRec.Side;
  // Collects executions on the record's instrument whose ids are not in the seen set. RecTry wraps
  // the enumeration of Account.Executions.
  RecTry(Account.Executions,delegate{foreach(NinjaTrader.Cbi.Execution e in Account.Executions)if(!ReferenceEquals(e,null)&&!ReferenceEquals(e.Instrument,null)&&e.Instrument.FullName==ins)if(!recExecSeen.Contains(e.ExecutionId??""))nx.Add(e);});
  foreach(NinjaTrader.Cbi.Execution e in nx){
   recExecSeen.Add(e.ExecutionId??"");
   // Signed quantity: a long execution counts +Quantity and a short one −Quantity.
   int dd=(e.MarketPosition==MarketPosition.Long?1:-1)*e.Quantity;
   // Only executions against the trade direction count. For a long (RetryCount 1), a sell of 2
   // gives dd = −2, whose sign −1 equals −1.
   if(Math.Sign(dd)==-recRec.RetryCount){
    // Example, long: entry 100, fill 102, quantity 2, point value 50 gives (102−100)·1·2·50 = 200.
    // A short filled at 98 from 100 also gives 200.
    double pv=PvOfName(recRec.Side); recPnl+=(e.Price-recRec.EntryPrice)*recRec.RetryCount*e.Quantity*pv;
    // SC-3.0.0.30: acumular la comisión por ejecución; se marca conocida SOLO si hubo.
    double cm=0; try{cm=e.Commission;}catch{} recComm+=cm; if(cm>0) recCommKnown=true;
    // Labels the last fill as stop, target or the exit reason, depending on which tracked order it
    // belongs to.
    recLastFill=e.Order!=null&&recStops.Contains(e.Order)?"stop":(e.Order!=null&&recTargets.Contains(e.Order)?"target":(ReferenceEquals(e.Order,recExitOrd)?recExitWhy:"adopted flat: "+(e.Order!=null?e.Order.Name:"external order")));
   }
  }
  if(recExiting){
   RecMaybeExit();
   // After more than 10 seconds in exit with no market order sent and a stop or target still live,
   // sets a critical message.
   if(recExitOrd==null && (RecNow()-recCancelUtc).TotalSeconds>10 && (RecAnyLive(recStops)||RecAnyLive(recTargets))){ RecLog(VelneFenLibApp.VelneFenLibApp.IPB,"salida por slot-timeout con ordenes aun vivas");recCritical=VelneFenLibApp.VelneFenLibApp.JIJ;}
  }
  // The flat check comes first. Once the trade is resolved, the protection check is skipped.
  if(RecCheckFlat("recover.manage")) return;
  // If no stop is live and no exit is under way, protection is rebuilt.
  if(!recExiting && !RecAnyLive(recStops)) RecCheckProtection(VelneFenLibApp.VelneFenLibApp.BIC+((recStop!=null)?recStop.OrderState.ToString():"detached"));
 }


 /// <summary>
 /// Any exception thrown in a branch goes to RecSafeBlock with the command kind.
 /// </summary>
 private void RecExecute(TradeCommand c){
  try{switch(c.Kind){
   case MpCmdKind.MoveStop:
    if(recExiting) return;
    List<Order> obs=RecLiveOf(recStops,true);
    // With no live stop, the move is dropped. The trade's stop and phase go back to what is
    // observed and confirmed.
    if(obs.Count==0){recT.StopPrice=recStop!=null?recStop.StopPrice:recT.StopPrice;recT.Phase=recPhaseOk;Log(VelneFenLibApp.VelneFenLibApp.IPB,VelneFenLibApp.VelneFenLibApp.JID+FormatPrice(c.MovedStop)+VelneFenLibApp.VelneFenLibApp.HJN);break;}
    // Only one stop change may be pending. A second request is answered by reverting to the
    // observed stop.
    if(recChangePending){recT.StopPrice=RecStopRef().StopPrice;recT.Phase=recPhaseOk;break;}
    // Trigger records the requested price. Limit changes only when RecManagePoll confirms the
    // move.
    recChangePending=true;recChangeAsk=c.MovedStop;recChangeUtc=RecNow();recRec.Trigger=c.MovedStop;RecSave();
    RecTr("modify.request",FormatPrice(obs[0].StopPrice)+"->"+FormatPrice(c.MovedStop)+" qty="+obs.Count);
    // All live stops move together so the whole route stays at one price.
    foreach(Order so in obs)so.StopPriceChanged=c.MovedStop;
    Account.Change(obs.ToArray());
    Log(VelneFenLibApp.VelneFenLibApp.HRM,recT.DefaultNote+" run-stop solicita "+FormatPrice(c.MovedStop)+" desde "+c.Message+(obs.Count>1?(" -- protege "+obs.Count+" ordenes"):(" -- orden "+obs[0].OrderId)));
    RecManagePoll();break;
   case MpCmdKind.Exit: RecBeginExit(c.Message);break;
   case MpCmdKind.Partial: Log(VelneFenLibApp.VelneFenLibApp.FGC,VelneFenLibApp.VelneFenLibApp.GAL+c.Message+" sin ejecutor ESTÁTICO"); break;
  }}catch(Exception e){RecSafeBlock(VelneFenLibApp.VelneFenLibApp.GAB+c.Kind,e);}
 }
 private void RecBeginExit(string why){
  // Repeated calls return at once. recCancelUtc starts the slot-timeout measured in RecManagePoll.
  if(recExiting)return;recExiting=true;recExitWhy=why;recCancelUtc=RecNow();
  List<Order> pending=RecLiveOf(recStops,false);pending.AddRange(RecLiveOf(recTargets,false));
  Log(VelneFenLibApp.VelneFenLibApp.FGC,recT.DefaultNote+" gesti\u00f3n cerrada del inventario -> "+why+": cancelar ruta ("+pending.Count+" activa(s)) y salir a mercado");
  RecTr("close.cancel",pending.Count+" ordenes");
  if(pending.Count>0)Account.Cancel(pending);
  // The market exit goes out only once RecMaybeExit sees no stop or target still live.
  RecMaybeExit();RecCheckFlat("recover.close");
 }
 private void RecMaybeExit(){
  if(!recExiting||recExitOrd!=null||recRec==null)return;
  // Waiting for the cancels prevents a market exit from stacking on a stop that is still able to
  // fill.
  if(RecAnyLive(recStops)||RecAnyLive(recTargets))return;
  bool au;Position op=RecAcctPos(recRec.Side,out au);
  // An unknown account position (au false) or a flat account sends nothing.
  if(!au||op==null)return;
  int od=op.MarketPosition==MarketPosition.Long?1:-1;
  // If the live direction differs from the record, the state is marked ambiguous and no order is
  // sent.
  if(od!=recRec.RetryCount){Log(VelneFenLibApp.VelneFenLibApp.FGC,"cierre de gestión sin cancelación confirmada y posición actual distinta");recState=ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS;recText=VelneFenLibApp.VelneFenLibApp.GAJ;return;}
  // Sized from the actual account position, not from the record's lot count.
  Order x=Account.CreateOrder(op.Instrument,recRec.RetryCount>0?OrderAction.Sell:OrderAction.BuyToCover,OrderType.Market,OrderEntry.Automated,TimeInForce.Gtc,op.Quantity,0,0,"",VelneFenAutoActions.RecStaged,DateTime.MaxValue,null);
  recExitOrd=x;RecTr(VelneFenAutoActions.RecRepairing,"MARKET qty="+op.Quantity);
  Account.Submit(new[]{x});
  Log(VelneFenLibApp.VelneFenLibApp.FGC,recT.DefaultNote+" cancelación confirmada -> salida emergente a mercado qty="+op.Quantity);
 }
 private void RecCheckProtection(string why){
  if(recT==null||recRec==null||recExiting)return;
  bool au;Position op=RecAcctPos(recRec.Side,out au);
  if(!au||op==null)return;
  if(RecAnyLive(recStops)){ return; }  // ya protegida
  Log(VelneFenLibApp.VelneFenLibApp.HMC,"detencion no vigente ("+why+") y sin cancelaciones pendientes -> se reordena la proteccion");
  // Releases the slot but keeps the record (done false). It unlinks the stop with ParentId −1 and
  // saves, so RecEvaluate can rebuild protection from the record.
  TradeOrder jr=recRec; RecRelease(false); jr.ParentId=-1;jr.Strategy="";jr.Warnings.Clear();string lo;RecordStore.Save(jr,out lo);
  RecEvaluate("recover.reprotect",null);
 }
 private bool RecCheckFlat(string why){
  if(recT==null||recRec==null)return false;
  bool au;
  Position op=RecAcctPos(recRec.Side,out au);
  // Resolves only when the account position is known and there is none.
  if(!au||op!=null)return false;
  // Stops and targets still live once flat are cancelled.
  List<Order> pend=RecLiveOf(recStops,true); pend.AddRange(RecLiveOf(recTargets,true));
  if(pend.Count>0){
   RecTr("orphan.cancel",pend.Count+" ordenes");
   Account.Cancel(pend);
   Log(VelneFenLibApp.VelneFenLibApp.FGC,"cancelando "+pend.Count+" orden(es) de la RUTA del inventario cerrado");
  }
  // The reason comes from the last fill first, then the exit reason, then a default.
  string why2=recLastFill.Length>0?recLastFill:(recExiting?recExitWhy:"resolved outside automation");
  double pnl=recPnl;DateTime ut=NowEt();string ej=recT.DefaultNote;
  // The fourth argument is true when the reason starts with the AUI prefix. Failures here are
  // ignored so the record is still closed.
  try{auto.CloseTrade(ej,ut,pnl,why2.StartsWith(VelneFenLibApp.VelneFenLibApp.AUI,StringComparison.Ordinal));SaveRisk();}catch{}
  // The trade key joins account, entry tag (TimeInForce), entry time ticks and entry price.
  try{string ik=suiteAcct+"|"+recRec.TimeInForce+"|"+recRec.UpdatedAt.Ticks+"|"+recRec.EntryPrice.ToString(VelneFenLibApp.VelneFenLibApp.UjH,InvariantCulture);
   // Passes NaN for commission when none was seen, so the tracker receives gross P&L.
   LossTracker.RecordTrade(suiteAcct,ut,ik,pnl,recCommKnown?recComm:double.NaN);
  }catch{}
  TradeOrder jc=recRec; jc.Status=VelneFenLibApp.VelneFenLibApp.WLX; jc.Comment="win/loss resuelto: "+why2; jc.Generation=0; jc.ExpiresAt=DateTime.UtcNow;string _lo;RecordStore.Save(jc,out _lo);
  // Commission is subtracted only when it is known.
  Log(VelneFenLibApp.VelneFenLibApp.FGC,ej+" resuelto: "+jc.Note+" "+jc.Tag+" "+why2+" P&L "+(pnl-(recCommKnown?recComm:0)).ToString("0.##",InvariantCulture)+(recCommKnown?" neto de comisión":" (comisión desconocida: se firmó P&L bruto)"));lastChain=Now()+" resuelto: "+why2;
  RecRelease(true);
  recState=ScRecState.NONE;recText="";
  RecTr("recover.closed",why2+" "+why);
  return true;
 }
 private void RecRelease(bool done){
  // Removes the trade from OpenTrades by reference; if it is absent, the list is left as is.
  if(recT!=null){int ii=auto.OpenTrades.IndexOf(recT);if(ii>=0)auto.OpenTrades.RemoveAt(ii);}
  recT=null;recStop=null;recTarget=null;recStops.Clear();recTargets.Clear();recExitOrd=null;
  recExiting=false;recChangePending=false;recProtOrd=null;
  if(done)recRec=null;  // el registro se suelta SOLO con cierre confirmado
 }
 private void RecSubscribe(bool on){ }
 private void RecOrphanUnsub(){ }
 /// <summary>
 /// Stamps ExpiresAt before saving and logs the store's message if the save fails.
 /// </summary>
 private void RecSave(){ if(recRec==null)return;recRec.ExpiresAt=DateTime.UtcNow;string m;if(!RecordStore.Save(recRec,out m)) RecLog(VelneFenLibApp.VelneFenLibApp.FGC,VelneFenLibApp.VelneFenLibApp.HMI+m); }
 private void RecAudit(){
  string iu=null;int dir=0;
  // The adopted trade takes precedence. Otherwise the first live entry is audited, but only if
  // recSawOrders is set.
  if(recT!=null&&recRec!=null){iu=recRec.Side;dir=recRec.RetryCount;}
  else if(live.Count>0&&recSawOrders){foreach(KeyValuePair<string,Live> kv in live){dir=kv.Value.Dir;try{iu=BarsArray[kv.Value.Bip].Instrument.FullName;}catch{}break;}}
  // With nothing to audit, the counter resets. The critical message is cleared only if it starts
  // with the HHC prefix.
  if(iu==null){recNoStop=0;if(recCritical!=null&&recCritical.StartsWith(VelneFenLibApp.VelneFenLibApp.HHC,StringComparison.Ordinal))recCritical=null;return;}
  bool au;Position op=RecAcctPos(iu,out au);
  // If the position is unknown, the counter is left unchanged.
  if(!au) return;
  if(op==null){recNoStop=0;return;}
  int cover=0; string ci=iu;
  // cover adds up Working, Accepted or PartFilled stop-market quantity on this instrument that is
  // partly filled or whose action closes the direction. If the enumeration fails, the audit stops
  // there.
  if(!RecTry(Account.Orders,delegate{foreach(Order o in Account.Orders)if((o.OrderState==OrderState.Working||o.OrderState==OrderState.Accepted||o.OrderState==OrderState.PartFilled)&&o.Instrument!=null&&o.Instrument.FullName==ci&&o.OrderType==OrderType.StopMarket&&(o.Filled>0||(o.OrderAction==OrderAction.Sell&&dir>0)||(o.OrderAction==OrderAction.BuyToCover&&dir<0)))cover+=o.Quantity;}))
    return;
  // Example: position 3 with cover 3 resets the counter and clears any HHC-prefixed critical
  // message.
  if(cover>=op.Quantity){recNoStop=0;if(recCritical!=null&&recCritical.StartsWith(VelneFenLibApp.VelneFenLibApp.HHC,StringComparison.Ordinal)){recCritical=null;Log(VelneFenLibApp.VelneFenLibApp.FGC,VelneFenLibApp.VelneFenLibApp.IGW);}return;}
  recNoStop++;
  // The alarm is raised on the second consecutive uncovered check. For example, position 2 with
  // cover 1 on two audits.
  if(recNoStop>=2 && recCritical==null){
   recCritical=VelneFenLibApp.VelneFenLibApp.MKW+op.Quantity+" CONTRATO(S) SIN STOP vigente en "+iu+" (cover="+cover+") -- "+VelneFenLibApp.VelneFenLibApp.DVF;
   Log(VelneFenLibApp.VelneFenLibApp.HJM,recCritical+" "+(recT!=null?"-> slot gestionado se enderezara":"sin slot -> control nativo"));
   if(recT!=null)RecCheckProtection(VelneFenLibApp.VelneFenLibApp.IED);
  }
 }
 /// <summary>Sella el registro de la orden de entrada con los datos de la orden.</summary>
 private void RecOnEnter(TradeCommand c,Order ord,int bip){
  // Seals only in realtime, when recovery applies, and only for commands with an empty Source.
  if(!RecApplies()||State!=State.Realtime||!string.IsNullOrEmpty(c.Source)) return;
  try{
   Instrument ii=null;try{ii=BarsArray[bip].Instrument;}catch{}
   // RecAdopt later maps these same fields back into a command.
   TradeOrder j=new TradeOrder{Status=VelneFenLibApp.VelneFenLibApp.GHH,Symbol=suiteAcct,Account=RecFam(),Side=ii!=null?ii.FullName:"",OrderType=ii!=null?ii.Expiry.ToString(VelneFenLibApp.VelneFenLibApp.HKB,InvariantCulture):"",TimeInForce=c.Tag,RetryCount=c.Index,Priority=c.Lots,Generation=0,Note=c.Detail,Exchange=c.Notes,Region=c.Suffix.Length>0?c.Suffix:VelneFenLibApp.VelneFenLibApp.BW,Tag=c.Remark,Label=c.Reason,Source=c.Summary,OpenedAt=last!=null?last.CurrentTime:NowEt(),Ceiling=c.MovedStop,Floor=c.Ratio,Volume=c.Score,IsSimulated=c.IsHedge,Trigger=c.MovedStop,Average=c.LimitPrice,Reason=VelneFenLibApp.VelneFenLibApp.GWA,Detail=suiteInst,Tolerance=RecStratId(),Venue="running"};
   RecordStore.StorageDirectory=RecDirPath();
   // Keeps the Ticket of any record already stored for this account and family.
   bool aaa;string ssd;TradeOrder scan=RecordStore.Load(suiteAcct,RecFam(),out aaa,out ssd); if(scan!=null) j.Ticket=scan.Ticket;
   if(ord!=null){j.BrokerId=ord.Id;j.Broker=ord.OrderId??"";}
   recRec=j;RecSave();
   RecTr("order.intent.sealed",c.Tag+" "+j.Side+" qty="+c.Lots);
  }catch(Exception e){RecTr(VelneFenLibApp.VelneFenLibApp.ILA,e.Message);}
 }
 /// <summary>
 /// Lee por reflexión la propiedad de id de estrategia de la instancia.
 /// Siempre devuelve una cadena (vacio si no se puede leer).
 /// </summary>
 private string RecStratId(){ try{ System.Reflection.PropertyInfo pi=GetType().GetProperty(VelneFenLibApp.VelneFenLibApp.HJF); object o=pi!=null?pi.GetValue(this,null):null; return o!=null?Convert.ToString(o,InvariantCulture):""; }catch{ return ""; } }
}
}
