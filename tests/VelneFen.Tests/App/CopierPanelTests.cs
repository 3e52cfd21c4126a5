using Resources;
using System;
using System.IO;
using App.Guard;
using App.Trading.Zones;
using NinjaTrader.Cbi;
using VelneFenLib.Auto;
using Xunit;

namespace VelneFen.Tests.App
{
    public class CopierPanelTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vf-copier-" + Guid.NewGuid().ToString("N"));
        private readonly Account master, first, second;

        public CopierPanelTests()
        {
            NinjaTrader.Core.Globals.UserDataDir = dir;
            master = new Account(StringResources.aCj() + "M");
            first = new Account(StringResources.aCj() + "F1");
            second = new Account(StringResources.aCj() + "F2");
            lock (Account.All) Account.All.AddRange(new[] { master, first, second });
        }

        public void Dispose()
        {
            lock (Account.All) foreach (var a in new[] { master, first, second }) Account.All.Remove(a);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // The copier panel writes the master and the follower rows into the shared engine's
        // settings and starts it with the engine's own Adopt.
        [Fact]
        public void PanelSettingsStartTheSharedCopierOnlyWithALicence()
        {
            TradeMirror engine = MarketDataCache.Engine;
            string source = engine.Settings.Source;
            Func<bool> licensed = engine.IsEnabledProvider;
            var rows = new[] { new ScanSettings { Name = first.Name, Multiplier = 2 }, new ScanSettings { Name = second.Name, Multiplier = 0.5 } };
            engine.Settings.Source = master.Name;
            engine.Settings.Items.AddRange(rows);
            try
            {
                Assert.Equal(StringResources.BcS(), engine.Adopt(default(ScAdopt), false));

                engine.IsEnabledProvider = () => true;
                Assert.Null(engine.Adopt(default(ScAdopt), false));
                var nq = new Instrument { FullName = StringResources.CF() + " 03-27", MasterInstrument = new MasterInstrument { Name = StringResources.CF(), TickSize = 0.25, PointValue = 20 } };
                var order = new Order { Account = master, Instrument = nq, OrderAction = OrderAction.Buy, Quantity = 4, Name = "Entry", OrderId = "M1" };
                master.AddExecution(new Execution { Order = order, Instrument = nq, ExecutionId = Guid.NewGuid().ToString("N"), Price = 20000, Quantity = 4, MarketPosition = MarketPosition.Long });

                Assert.Equal(8, Assert.Single(first.Orders, TradeMirror.IsCopyOrder).Quantity);
                Assert.Equal(2, Assert.Single(second.Orders, TradeMirror.IsCopyOrder).Quantity);
            }
            finally
            {
                engine.Stop(null);
                engine.IsEnabledProvider = licensed;
                engine.Settings.Source = source;
                foreach (var row in rows) engine.Settings.Items.Remove(row);
            }
        }
    }
}
