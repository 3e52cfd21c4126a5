using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Trading.Zones;
using NinjaTrader.Cbi;
using VelneFenLib.Auto;
using Xunit;

namespace VelneFen.Tests.Zones
{
    [Collection("KeyRegistry")]
    public class TradeMirrorTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mirror-" + Guid.NewGuid().ToString("N"));
        private readonly List<Account> accounts = new List<Account>();
        private readonly Instrument nq = new Instrument
        {
            FullName = StringResources.CF() + " 03-27",
            MasterInstrument = new MasterInstrument { Name = StringResources.CF(), TickSize = 0.25, PointValue = 20 },
        };

        private Account NewAccount(string suffix)
        {
            var account = new Account(StringResources.aCj() + suffix);
            accounts.Add(account);
            lock (Account.All) Account.All.Add(account);
            return account;
        }

        public void Dispose()
        {
            lock (Account.All) foreach (var a in accounts) Account.All.Remove(a);
            KeyRegistry.Clear();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // Built the way the copier service builds its one engine: data folder, licence and
        // preflight hooks, then the saved state.
        private TradeMirror NewMirror(Account master, params ScanSettings[] followers)
        {
            var mirror = new TradeMirror { DataFolder = dir, IsEnabledProvider = () => true, ConfirmProvider = () => false, PreflightCheck = () => null };
            mirror.LoadState();
            mirror.Settings.Source = master.Name;
            mirror.Settings.Items.AddRange(followers);
            return mirror;
        }

        private static ScanSettings Follower(Account account, double multiplier, int cap)
        {
            return new ScanSettings { Name = account.Name, Enabled = true, Multiplier = multiplier, Depth = cap };
        }

        private void MasterFill(Account master, OrderAction action, int quantity, double price, string id)
        {
            var order = new Order { Account = master, Instrument = nq, OrderAction = action, Quantity = quantity, Name = "Entry", OrderId = "M" + id };
            master.AddExecution(new Execution { Order = order, Instrument = nq, ExecutionId = id, Price = price, Quantity = quantity,
                MarketPosition = action == OrderAction.Buy ? MarketPosition.Long : MarketPosition.Short });
        }

        private static List<Order> Copies(Account follower)
        {
            return follower.Orders.Where(TradeMirror.IsCopyOrder).ToList();
        }

        [Fact]
        public void MasterFillIsCopiedToTheFollowerScaledByItsMultiplier()
        {
            Account master = NewAccount("M"), follower = NewAccount("F1");
            TradeMirror mirror = NewMirror(master, Follower(follower, 1.5, 10));
            Assert.Null(mirror.Adopt(ScAdopt.Adopt, false));
            Assert.True(mirror.Active);

            MasterFill(master, OrderAction.Buy, 2, 20000, "e1");

            Order copy = Assert.Single(Copies(follower));
            Assert.Equal(OrderAction.Buy, copy.OrderAction);
            Assert.Equal(OrderType.Market, copy.OrderType);
            Assert.Equal(3, copy.Quantity);
            Assert.Same(nq, copy.Instrument);
            Assert.True(mirror.HasSeenEvent(StringResources.BDl() + master.Name + "|e1"));
            string audit = Path.Combine(dir, StringResources.Bcq() + DateTime.Now.ToString(StringResources.aVn(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.aVC());
            Assert.True(Utf8FileHelper.HasBom(audit));
            Assert.Contains(File.ReadAllLines(audit), line => line.Contains(follower.Name) && line.Contains(copy.Name));

            MasterFill(master, OrderAction.Buy, 2, 20000, "e1");   // the same execution again
            Assert.Single(Copies(follower));
        }

        [Fact]
        public void MasterStopIsCopiedAtTheSameDistanceFromTheFollowersFill()
        {
            Account master = NewAccount("M"), follower = NewAccount("F1");
            TradeMirror mirror = NewMirror(master, Follower(follower, 1.5, 10));
            Assert.Null(mirror.Adopt(ScAdopt.Adopt, false));
            MasterFill(master, OrderAction.Buy, 2, 20000, "e1");
            Order entry = Assert.Single(Copies(follower));
            follower.AddExecution(new Execution { Order = entry, Instrument = nq, ExecutionId = "f1", Price = 20000.5, Quantity = 3, MarketPosition = MarketPosition.Long });

            var stop = new Order { Account = master, Instrument = nq, OrderAction = OrderAction.Sell, OrderType = OrderType.StopMarket, Quantity = 2, StopPrice = 19990, Name = "Stop1", OrderId = "S1" };
            master.Orders.Add(stop);
            master.SetState(stop, OrderState.Working);

            Order copy = Assert.Single(Copies(follower), o => o.OrderType == OrderType.StopMarket);
            Assert.Equal(OrderAction.Sell, copy.OrderAction);
            Assert.Equal(3, copy.Quantity);
            Assert.Equal(19990.5, copy.StopPrice);
        }

        [Fact]
        public void SettingsAndSeenExecutionsSurviveARestart()
        {
            Account master = NewAccount("M"), follower = NewAccount("F1");
            TradeMirror first = NewMirror(master, Follower(follower, 1.5, 10));
            Assert.Null(first.SaveSettings());
            Assert.Null(first.Adopt(ScAdopt.Adopt, false));
            MasterFill(master, OrderAction.Buy, 2, 20000, "e1");
            first.Stop("restart");
            Assert.False(first.Active);

            var second = new TradeMirror { DataFolder = dir, IsEnabledProvider = () => true, ConfirmProvider = () => false, PreflightCheck = () => null };
            second.LoadState();
            Assert.Equal(master.Name, second.Settings.Source);
            ScanSettings item = Assert.Single(second.Settings.Items);
            Assert.Equal(1.5, item.Multiplier);
            Assert.True(second.HasSeenEvent(StringResources.BDl() + master.Name + "|e1"));

            Assert.Null(second.Adopt(ScAdopt.Adopt, false));
            MasterFill(master, OrderAction.Buy, 2, 20000, "e1");
            Assert.Single(Copies(follower));   // only the copy made before the restart
        }

        [Fact]
        public void ScaledSizeIsTruncatedAndCappedPerFollower()
        {
            Account master = NewAccount("M"), half = NewAccount("F1"), capped = NewAccount("F2");
            TradeMirror mirror = NewMirror(master, Follower(half, 0.5, 10), Follower(capped, 2, 4));
            Assert.Null(mirror.Adopt(ScAdopt.Adopt, false));

            MasterFill(master, OrderAction.Sell, 3, 20000, "e1");

            Order a = Assert.Single(Copies(half));
            Assert.Equal(OrderAction.Sell, a.OrderAction);
            Assert.Equal(1, a.Quantity);
            Assert.Equal(4, Assert.Single(Copies(capped)).Quantity);
        }

        [Fact]
        public void DailyLossLimitFlattensTheFollower()
        {
            Account master = NewAccount("M"), follower = NewAccount("F1");
            ScanSettings config = Follower(follower, 1, 10);
            config.Threshold = 100;
            TradeMirror mirror = NewMirror(master, config);
            double last = 20000;
            mirror.PriceProvider = i => new[] { double.NaN, double.NaN, last };
            Assert.Null(mirror.Adopt(ScAdopt.Adopt, false));
            MasterFill(master, OrderAction.Buy, 2, 20000, "e1");
            Order copy = Assert.Single(Copies(follower));
            follower.AddExecution(new Execution { Order = copy, Instrument = nq, ExecutionId = "f1", Price = 20000, Quantity = 2, MarketPosition = MarketPosition.Long });

            last = 19998;   // -80: inside the limit
            mirror.RefreshAsync();
            Assert.Single(Copies(follower));

            last = 19997;   // -120: past it
            mirror.RefreshAsync();
            Order flat = Copies(follower).Last();
            Assert.NotSame(copy, flat);
            Assert.Equal(OrderAction.Sell, flat.OrderAction);
            Assert.Equal(2, flat.Quantity);
            Assert.True(File.Exists(Path.Combine(dir, StringResources.Bcn())));
        }

        [Fact]
        public void ActivationIsRefusedWithoutLicenceBesideAnotherCopierOrOnAStrategyAccount()
        {
            Account master = NewAccount("M"), follower = NewAccount("F1");
            TradeMirror mirror = NewMirror(master, Follower(follower, 1, 10));

            mirror.IsEnabledProvider = () => false;
            Assert.Equal(StringResources.BcS(), mirror.Adopt(ScAdopt.Adopt, false));

            mirror.IsEnabledProvider = () => true;
            mirror.PreflightCheck = () => "other copier";
            Assert.Equal("other copier", mirror.Adopt(ScAdopt.Adopt, false));

            mirror.PreflightCheck = () => null;
            KeyRegistry.Increment(follower.Name);
            Assert.StartsWith(StringResources.BcV(), mirror.Adopt(ScAdopt.Adopt, false));
            Assert.False(mirror.Active);

            MasterFill(master, OrderAction.Buy, 1, 20000, "e1");
            Assert.Empty(Copies(follower));
        }

        [Fact]
        public void HeldFollowerPastItsLossLimitWithAStopTooCloseKeepsItsSize()
        {
            Account master = NewAccount("M"), follower = NewAccount("F1");
            ScanSettings config = Follower(follower, 1, 10);
            config.Threshold = 100;
            TradeMirror mirror = NewMirror(master, config);
            mirror.Settings.Active = false;
            double last = 20000;
            mirror.PriceProvider = i => new[] { last, last + 0.25, last };
            Assert.Null(mirror.Adopt(ScAdopt.Adopt, false));
            MasterFill(master, OrderAction.Buy, 2, 20000, "e1");
            Order copy = Assert.Single(Copies(follower));
            follower.AddExecution(new Execution { Order = copy, Instrument = nq, ExecutionId = "f1", Price = 20000, Quantity = 2, MarketPosition = MarketPosition.Long });
            var stop = new Order { Account = master, Instrument = nq, OrderAction = OrderAction.Sell, OrderType = OrderType.StopMarket, Quantity = 2, StopPrice = 19996.75, Name = "Stop1", OrderId = "S1" };
            master.Orders.Add(stop);
            master.SetState(stop, OrderState.Working);
            int sent = Copies(follower).Count;

            last = 19997;   // -120: past the limit, and the stop now sits within two ticks of the bid
            mirror.RefreshAsync();

            Assert.Equal(sent, Copies(follower).Count);
            Assert.True(mirror.Active);
        }
    }
}
