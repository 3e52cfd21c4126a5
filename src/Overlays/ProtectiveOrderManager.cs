using System; using System.Collections.Generic; using System.Globalization; using VelneFenLib.MCEPro;
namespace Overlays{public sealed class ProtectiveOrderManager{public readonly global::Trading.OrderBook Book;private int ocoSequence;private bool reconciling,ledgerChanged;public readonly List<ScaleNote> Alerts=new List<ScaleNote>();public string sessionTag=Guid.NewGuid().ToString(Resources.StringResources.Ur()).Substring(0,4);
// dead and live ids, each with its insertion order
private readonly HashSet<string> deadIds=new HashSet<string>();private readonly List<string> deadOrder=new List<string>();private readonly HashSet<string> liveIds=new HashSet<string>();private readonly List<string> liveOrder=new List<string>();
/// <summary>
/// maxAttempts caps which existing order may grow: one whose GroupId is already at or above it
/// never takes more quantity, and a fresh order is placed instead.
/// </summary>
public int maxAttempts=2;
/// <summary>
/// RaiseSequenceTo only moves the counter forward, so a restored lower value can never make
/// NewUniqueId repeat a sequence number it has already issued.
/// </summary>
public ProtectiveOrderManager(global::Trading.OrderBook book){Book=book;}public int OcoSeq{get{return ocoSequence;}}public void RaiseSequenceTo(int value){if(ocoSequence<value)ocoSequence=value;}
/// <summary>
/// An id is recorded once; a repeat or empty id leaves both the set and its insertion order
/// untouched, so deadOrder holds no duplicates.
/// </summary>
public void MarkDead(string id){if(string.IsNullOrEmpty(id)||deadIds.Contains(id))return;deadIds.Add(id);deadOrder.Add(id);}
/// <summary>
/// Marking an id live does not remove it from the dead set, so an id can sit in both; TakeRecentIds
/// and the dead checks decide which one counts.
/// </summary>
public void MarkLive(string id){if(string.IsNullOrEmpty(id)||liveIds.Contains(id))return;liveIds.Add(id);liveOrder.Add(id);}
/// <summary>
/// Membership is only asked of the live set here; an id that is also dead still answers true.
/// </summary>
public bool IsLive(string id){return!string.IsNullOrEmpty(id)&&liveIds.Contains(id);}public int DeadCount{get{return deadIds.Count;}}
// true when the id is dead, or when an order carrying it is no longer live or is hidden (then the id is marked dead)
public bool MarkDeadIfClosed(string id){if(string.IsNullOrEmpty(id))return false;if(deadIds.Contains(id))return true;foreach(global::Trading.Order2 order in Book.Orders)if(order.Strategy==id)if(!order.Live||order.IsHidden){this.MarkDead(id);return true;}return false;}
// most recent ids by insertion order: dead ones, or ones still live
public List<string> TakeRecentIds(int count,bool dead){List<string> result=new List<string>();List<string> source=dead?deadOrder:liveOrder;for(int i=source.Count-1;i>=0&&result.Count<count;i--){string id=source[i];if(dead==deadIds.Contains(id)&&!result.Contains(id))result.Add(id);}result.Reverse();return result;}
// base-36 text of the tick count
private static string ToBase36(long value){if(value<=0)return Resources.StringResources.BR();var text=new System.Text.StringBuilder();for(;value>0;value/=36)text.Insert(0,Resources.StringResources.BUw()[(int)(value%36)]);return text.ToString();}
/// <summary>
/// Each attempt bumps the sequence and adds time and random text, and the candidate is rejected if
/// it is already live, dead, or carried by any order in the book; after 100 clashes this throws
/// instead of looping forever.
/// </summary>
public string NewUniqueId(global::Trading.Position2 position,string symbol){for(int attempt=0;attempt<100;attempt++){ocoSequence++;string id=Resources.StringResources.BUX()+position.Strategy+Resources.StringResources.p()+symbol+Resources.StringResources.p()+ocoSequence.ToString(Invariant)+Resources.StringResources.p()+ToBase36(System.DateTime.UtcNow.Ticks)+Resources.StringResources.Ba()+Guid.NewGuid().ToString(Resources.StringResources.Ur()).Substring(0,6)+(sessionTag.Length>0?Resources.StringResources.Ba()+sessionTag:Resources.StringResources.B());
// the session tag differs per instance, so a restarted run never reissues an id
bool taken;if(!liveIds.Contains(id)&&!deadIds.Contains(id)){taken=false;foreach(global::Trading.Order2 order in Book.Orders)if(order.Strategy==id){taken=true;break;}
// The id is marked live before it is returned, so a second call in the same pass cannot hand it
// out again.
if(!taken){this.MarkLive(id);return id;}}}throw new InvalidOperationException(Resources.StringResources.BUx());}
/// <summary>
/// Only live orders count, and filled or cancelled ones add nothing; with no matching order the sum
/// is 0.
/// </summary>
public static int SumRemaining(IList<global::Trading.Order2> orders,string symbol,VelneFenLib.MCEPro.MpOrderRole role){int total=0;foreach(global::Trading.Order2 order in orders)if(order.Instrument==symbol&&order.Role==role&&order.Live)total+=order.Remaining;return total;}
// reconcile LOOP. repairs that change the ledger re-run the pass, at most five passes
public int EnsureProtection(global::Trading.Position2 position){if(reconciling){ledgerChanged=true;return 0;}reconciling=true;int changed=0;try{int pass=0;do{ledgerChanged=false;changed+=this.ReconcileOnce(position);if(!ledgerChanged)break;}while(++pass<5);}finally{reconciling=false;}return changed;}
// ONE reconcile pass. returns the orders it placed, changed or cancelled; ledgerChanged is set when the ledger changed so EnsureProtection re-runs
private int ReconcileOnce(global::Trading.Position2 position){Alerts.Clear();int changed=0;if(position==null)return 0;
// Symbols with live protective orders but no entry in the position are appended, so leftover
// orders on a flat symbol still get cancelled.
List<global::Trading.Order2> live=Book.GetLive(position.Strategy);List<string> symbols=position.Symbols();foreach(global::Trading.Order2 order in live)if(order.Protective){string symbol=order.Instrument;if(!symbols.Contains(symbol))symbols.Add(symbol);}
// symbols that still hold protective orders are reconciled even with no position now
int quantity;foreach(string symbol in symbols){
// Quantity is 0 on a flat symbol, which drives ReconcileRole into its cancel path.
quantity=position.QuantityFor(symbol);
// protective set = stop sized to position + target sized to position (when a target price is set)
changed+=this.ReconcileRole(position,symbol,VelneFenLib.MCEPro.MpOrderRole.Stop,quantity,position.LastPrice);changed+=this.ReconcileRole(position,symbol,VelneFenLib.MCEPro.MpOrderRole.Target,double.IsNaN(position.StopPrice)?0:quantity,position.StopPrice);}return changed;}
// place new order and record its id; an immediate rejection marks the id dead and raises an alert
private global::Trading.Order2 PlaceOrder(global::Trading.Position2 position,string symbol,VelneFenLib.MCEPro.MpOrderRole role,int quantity,double price,string strategyId,bool accepted){global::Trading.Order2 order=new global::Trading.Order2{ClientOrderId=Book.MakeOrderTag(position.Strategy,role),Route=position.Strategy,Instrument=symbol,Role=role,Side=position.Sign>0?VelneFenLib.MCEPro.MpSide.Sell:VelneFenLib.MCEPro.MpSide.Buy,OrderType=role==VelneFenLib.MCEPro.MpOrderRole.Stop?VelneFenLib.MCEPro.MpOrderType.Stop:VelneFenLib.MCEPro.MpOrderType.Limit,Quantity=quantity,Strategy=strategyId,IsAccepted=accepted};if(role==VelneFenLib.MCEPro.MpOrderRole.Stop)order.StopPrice=price;else order.LimitPrice=price;this.MarkLive(strategyId);Book.Submit(order);if(order.State==VelneFenLib.MCEPro.MpOrderState.Rejected){
this.MarkDead(strategyId);Alerts.Add(new ScaleNote{Message=role==VelneFenLib.MCEPro.MpOrderRole.Stop?Resources.StringResources.BUy():Resources.StringResources.BUY(),Detail=symbol+Resources.StringResources.Bs()+order.Comment});}return order;}
// id of a working stop for the symbol that no target shares
private string FindUnpairedStop(global::Trading.Position2 position,string symbol,bool accepted){foreach(global::Trading.Order2 stop in Book.GetLive(position.Strategy))if(stop.Instrument==symbol&&stop.Role==VelneFenLib.MCEPro.MpOrderRole.Stop&&stop.IsAccepted==accepted&&stop.Strategy.Length>0&&!stop.IsHidden&&stop.State==VelneFenLib.MCEPro.MpOrderState.Working&&!MarkDeadIfClosed(stop.Strategy)){bool paired=false;foreach(global::Trading.Order2 other in Book.Orders)if(other.Strategy==stop.Strategy&&other.Role==VelneFenLib.MCEPro.MpOrderRole.Target){paired=true;break;}if(!paired)return stop.Strategy;}return null;}
// retire the ids of targets whose stop is no longer live, then mint a new id for the stop
private string ClaimStopId(global::Trading.Position2 position,string symbol){foreach(global::Trading.Order2 target in Book.GetLive(position.Strategy))if(target.Instrument==symbol&&target.Role==VelneFenLib.MCEPro.MpOrderRole.Target&&!target.IsHidden&&target.Strategy.Length>0&&!this.HasLiveRole(target.Strategy,VelneFenLib.MCEPro.MpOrderRole.Stop))
this.MarkDead(target.Strategy);return this.NewUniqueId(position,symbol);}
// confirmed stop quantity working for the symbol (closed ids excluded)
private int ConfirmedStopQuantity(global::Trading.Position2 position,string symbol){int total=0;foreach(global::Trading.Order2 stop in Book.GetLive(position.Strategy))if(stop.Instrument==symbol&&stop.Role==VelneFenLib.MCEPro.MpOrderRole.Stop&&!stop.IsHidden&&stop.State==VelneFenLib.MCEPro.MpOrderState.Working&&!MarkDeadIfClosed(stop.Strategy))total+=stop.ConfirmedRemaining;return total;}
// a live, visible order with this id and role exists
private bool HasLiveRole(string id,VelneFenLib.MCEPro.MpOrderRole role){foreach(global::Trading.Order2 order in Book.Orders)if(order.Strategy==id&&order.Role==role&&order.Live&&!order.IsHidden)return true;return false;}
// cancel the given orders, unless the confirmed stop does not yet cover the position: then only alert
private int CancelStale(global::Trading.Position2 position,string symbol,List<global::Trading.Order2> orders,int held){if(orders.Count==0)return 0;if(held>0&&ConfirmedStopQuantity(position,symbol)<held){Alerts.Add(new ScaleNote{Message=Resources.StringResources.BUZ(),Detail=symbol+Resources.StringResources.BUz()});return 0;}{int cancelled=0;foreach(global::Trading.Order2 order in orders)if(order.Live&&!order.IsHidden&&Book.Cancel(order))cancelled++;return cancelled;}}
// cancel the given targets; a target whose stop is live is kept while the confirmed stop does not cover the position
private int CancelStaleTargets(global::Trading.Position2 position,string symbol,List<global::Trading.Order2> orders,int held){int cancelled=0;foreach(global::Trading.Order2 order in orders){if(!(order.Live&&!order.IsHidden))continue;if(order.Strategy.Length>0&&this.HasLiveRole(order.Strategy,VelneFenLib.MCEPro.MpOrderRole.Stop)&&held>0&&ConfirmedStopQuantity(position,symbol)<held){Alerts.Add(new ScaleNote{Message=Resources.StringResources.BUZ(),Detail=symbol+Resources.StringResources.BuA()});continue;}if(Book.Cancel(order))cancelled++;}return cancelled;}
// bring the orders of one role for one symbol to the wanted quantity and price
private int ReconcileRole(global::Trading.Position2 position,string symbol,VelneFenLib.MCEPro.MpOrderRole role,int quantity,double price){int changed=0;List<global::Trading.Order2> current=new List<global::Trading.Order2>(),closing=new List<global::Trading.Order2>();foreach(global::Trading.Order2 order in Book.GetLive(position.Strategy))if(!(order.Instrument!=symbol)&&order.Role==role&&!order.IsHidden){if(this.MarkDeadIfClosed(order.Strategy))closing.Add(order);else current.Add(order);}
// orders whose id is closed count neither as coverage nor as current
int held=position.QuantityFor(symbol);if(quantity<=0){
// A target that shares its id with a live stop is not cancelled here; its id is retired and
// ledgerChanged forces another pass, so stop and target are never pulled in the same step.
if(role==VelneFenLib.MCEPro.MpOrderRole.Target&&held>0){foreach(global::Trading.Order2 target in current)if(target.Strategy.Length>0&&this.HasLiveRole(target.Strategy,VelneFenLib.MCEPro.MpOrderRole.Stop)){this.MarkDead(target.Strategy);ledgerChanged=true;Alerts.Add(new ScaleNote{Message=Resources.StringResources.Bua(),Detail=symbol+Resources.StringResources.BuB()});}
else if(Book.Cancel(target))changed++;return changed+this.CancelStaleTargets(position,symbol,closing,held);}foreach(global::Trading.Order2 order in current)if(Book.Cancel(order))changed++;foreach(global::Trading.Order2 order in closing)if(order.Live&&Book.Cancel(order))changed++;return changed;}if(double.IsNaN(price)){if(role==VelneFenLib.MCEPro.MpOrderRole.Stop)
Alerts.Add(new ScaleNote{Message=Resources.StringResources.BUy(),Detail=symbol+Resources.StringResources.Bub()});return changed;}
// Closed-id targets are cleared first, so they cannot count against the new target below.
if(role==VelneFenLib.MCEPro.MpOrderRole.Target)changed+=this.CancelStaleTargets(position,symbol,closing,held);
// With no current order, a stop is always placed before the stale ones are cancelled, so the
// position is never left without a stop in between.
if(current.Count==0){if(role==VelneFenLib.MCEPro.MpOrderRole.Stop){
// The new stop starts unaccepted, and the return counts it as one change plus every stale cancel.
this.PlaceOrder(position,symbol,role,quantity,price,this.ClaimStopId(position,symbol),false);return 1+this.CancelStale(position,symbol,closing,held);}
// any target still tracked for the symbol: wait, never post a second one
foreach(global::Trading.Order2 order in Book.GetLive(position.Strategy))if(order.Instrument==symbol&&order.Role==VelneFenLib.MCEPro.MpOrderRole.Target){Alerts.Add(new ScaleNote{Message=Resources.StringResources.BuC(),Detail=order.ClientOrderId});return changed;}
// the target joins a working stop that has no target yet
string stopId=this.FindUnpairedStop(position,symbol,false);if(stopId==null){bool untagged=false;foreach(global::Trading.Order2 stop in Book.GetLive(position.Strategy))if(stop.Instrument==symbol&&stop.Role==VelneFenLib.MCEPro.MpOrderRole.Stop&&!stop.IsHidden&&stop.Strategy.Length==0&&stop.State==VelneFenLib.MCEPro.MpOrderState.Working)untagged=true;if(!untagged){
// A target is only posted when it can share an id with a stop; with no unpaired or untagged
// working stop, only an alert is raised.
Alerts.Add(new ScaleNote{Message=Resources.StringResources.Buc(),Detail=symbol});return changed;}stopId=this.NewUniqueId(position,symbol);}this.PlaceOrder(position,symbol,role,quantity,price,stopId,false);return changed+1;}
// A confirmed order is flagged for cancel and the pass stops there, so no resize or move is
// attempted on it in this pass.
foreach(global::Trading.Order2 order in current)if(order.IsConfirmed){order.IsCancelRequested=true;Alerts.Add(new ScaleNote{Message=Resources.StringResources.BuD(),Detail=order.ClientOrderId});return changed;}
// Excess is trimmed from the newest orders backwards: with orders of 3 and 5 and a wanted 4, the 5
// is cut to 1 and the 3 is kept.
int total=0;foreach(global::Trading.Order2 order in current)total+=order.Remaining;Dictionary<global::Trading.Order2,int> desired=new Dictionary<global::Trading.Order2,int>();foreach(global::Trading.Order2 order in current)desired[order]=order.Remaining;if(total>quantity){for(int excess=total-quantity,i=current.Count-1;i>=0&&excess>0;i--){global::Trading.Order2 order=current[i];if(order.Remaining<=excess){excess-=order.Remaining;desired.Remove(order);if(Book.Cancel(order))changed++;}else{desired[order]=order.Remaining-excess;excess=0;}}}else if(total<quantity){int missing=quantity-total;
// the first order below the attempt limit takes the missing quantity
global::Trading.Order2 grower=null;foreach(global::Trading.Order2 order in current)if(order.GroupId<maxAttempts){grower=order;break;}if(grower!=null)desired[grower]=desired[grower]+missing;else{
// otherwise place one more order for the missing quantity
string newId=role==VelneFenLib.MCEPro.MpOrderRole.Stop?this.NewUniqueId(position,symbol):this.FindUnpairedStop(position,symbol,true);if(newId==null)Alerts.Add(new ScaleNote{Message=Resources.StringResources.Buc(),Detail=string.Concat(symbol,Resources.StringResources.Bud(),missing)});else{this.PlaceOrder(position,symbol,role,missing,price,newId,true);changed++;Alerts.Add(new ScaleNote{Message=Resources.StringResources.BuE(),Detail=string.Concat(symbol,Resources.StringResources.Bue(),missing)});}}}
// Only the price field that belongs to the role is sent, the other stays NaN; a price change under
// 1e-9 does not count as a move.
double limitPrice=role==VelneFenLib.MCEPro.MpOrderRole.Target?price:double.NaN,stopPrice=role==VelneFenLib.MCEPro.MpOrderRole.Stop?price:double.NaN;foreach(KeyValuePair<global::Trading.Order2,int> entry in desired){global::Trading.Order2 order=entry.Key;bool moved=role==VelneFenLib.MCEPro.MpOrderRole.Stop?!(Math.Abs(order.StopPrice-price)<=1e-9):!(Math.Abs(order.LimitPrice-price)<=1e-9);if(entry.Value!=order.Remaining||moved){if(Book.Amend(order,order.FilledQuantity+entry.Value,limitPrice,stopPrice))changed++;
else if(!order.IsConfirmed)Alerts.Add(new ScaleNote{Message=Resources.StringResources.BuF(),Detail=order.ClientOrderId});}}
// Stale stops are cancelled only after the current stops have been resized, and CancelStale holds
// them back while confirmed coverage is short.
if(role==VelneFenLib.MCEPro.MpOrderRole.Stop)changed+=this.CancelStale(position,symbol,closing,held);return changed;}
// every held symbol has live confirmed stop quantity at least equal to the position
public bool HasConfirmedCoverage(global::Trading.Position2 position){if(position==null)return true;List<global::Trading.Order2> live=Book.GetLive(position.Strategy);int held,covered;foreach(string symbol in position.Symbols()){held=position.QuantityFor(symbol);covered=0;if(held>0){foreach(global::Trading.Order2 order in live)if(order.Instrument==symbol&&order.Role==VelneFenLib.MCEPro.MpOrderRole.Stop&&order.Live)covered+=order.ConfirmedRemaining;if(covered<held)return false;}}return true;}
// every held symbol has some live stop quantity
public bool HasStopCoverage(global::Trading.Position2 position){if(position==null)return true;List<global::Trading.Order2> live=Book.GetLive(position.Strategy);foreach(string symbol in position.Symbols())if(position.QuantityFor(symbol)>0&&SumRemaining(live,symbol,VelneFenLib.MCEPro.MpOrderRole.Stop)<=0)return false;return true;}
// stops (and targets when a target price is set) match each position exactly, and no protective order sits on a flat symbol
public bool IsFullyProtected(global::Trading.Position2 position){if(position==null)return true;List<global::Trading.Order2> live=Book.GetLive(position.Strategy);int held;foreach(string symbol in position.Symbols()){held=position.QuantityFor(symbol);if(SumRemaining(live,symbol,VelneFenLib.MCEPro.MpOrderRole.Stop)!=held)return false;if(!double.IsNaN(position.StopPrice)&&SumRemaining(live,symbol,VelneFenLib.MCEPro.MpOrderRole.Target)!=held)return false;}foreach(global::Trading.Order2 order in live)if(order.Protective&&position.QuantityFor(order.Instrument)==0)return false;return true;}
// cancels every protective order of the strategy and returns how many cancels went out
public int CountProtective(string strategy){int cancelled=0;foreach(global::Trading.Order2 order in Book.GetLive(strategy))if(order.Protective&&Book.Cancel(order))cancelled++;return cancelled;}
private readonly static CultureInfo Invariant=CultureInfo.InvariantCulture;}}
