using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using App.Guard;
using Runtime;
using VelneFenLib.Auto;
using Xunit;

namespace VelneFen.Tests.Runtime
{
    // A stored record cannot round-trip here: its header, separators and number formats are hidden
    // texts, which the build's stand-in replaces. The store's error paths and the reconciler run.
    public class RecordStoreTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vf-rec-" + Guid.NewGuid().ToString("N"));

        public RecordStoreTests() { RecordStore.StorageDirectory = dir; }

        public void Dispose()
        {
            RecordStore.ThrowOnRead = false;
            try { Directory.Delete(dir, true); } catch { }
        }

        [Fact]
        public void BrokenLiveFileIsReportedAndAFailedSaveGivesTheTicketBack()
        {
            string live = RecordStore.BuildFilePath("MNQ 03-26", "Sim101");
            Directory.CreateDirectory(dir);
            File.WriteAllText(live, "not a record");
            bool found;
            string error;
            Assert.Null(RecordStore.Load("MNQ 03-26", "Sim101", out found, out error));
            Assert.True(found);
            Assert.Contains(Path.GetFileName(live), error);

            // Every read fails: the written copy cannot be verified, so the live file stays as it was.
            RecordStore.ThrowOnRead = true;
            var order = new TradeOrder { Symbol = "MNQ 03-26", Account = "Sim101", Ticket = 5, RetryCount = 1 };
            Assert.False(RecordStore.Save(order, out error));
            Assert.Equal(5, order.Ticket);
            Assert.NotEqual(StringResources.B(), error);
            Assert.Equal("not a record", File.ReadAllText(live));
        }

        [Fact]
        public void ReconcilerDecisions()
        {
            var active = new HashSet<string> { "set1" };
            // No position: an owned record means something got lost; live items of an active set
            // with no record are someone else's.
            Assert.Equal(ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS, PositionReconciler.ReconcilePosition(null, true, "rec", null, null, null, active, 0.25, false).RecordState);
            var entry = new List<LevelInfo> { new LevelInfo { Depth = 1, Name = "set1", Code = "L" } };
            Assert.Equal(ScRecState.EXTERNAL_OR_UNKNOWN, PositionReconciler.ReconcilePosition(null, false, "rec", entry, null, null, active, 0.25, false).RecordState);
            Assert.Equal(ScRecState.NONE, PositionReconciler.ReconcilePosition(null, false, "rec", null, null, null, active, 0.25, false).RecordState);

            // A flat record with nothing left is already closed; while timing suppresses, nothing is decided.
            var flat = new TradeOrder();
            Assert.Equal(ScRecState.POSITION_ALREADY_CLOSED, PositionReconciler.ReconcilePosition(flat, true, "rec", null, null, null, active, 0.25, false).RecordState);
            Assert.Equal(ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS, PositionReconciler.ReconcilePosition(flat, true, "rec", null, null, null, active, 0.25, true).RecordState);

            // An open long of 1 whose stop is its own (same id), opposite in size and armed matches exactly.
            var open = new TradeOrder { Status = StringResources.axK(), Side = "L", RetryCount = 1, ParentId = 7 };
            var stop = new PullbackLeg { Id = 7, IsTriggered = true, Footnote = "set1", Description = "L", Count = -1, IsArmed = true, Low = 21000 };
            PullbackReport exact = PositionReconciler.ReconcilePosition(open, true, "rec", null, new List<PullbackLeg> { stop }, null, active, 0.25, false);
            Assert.Equal(ScRecState.OWNED_EXACT_MATCH, exact.RecordState);
            Assert.Same(stop, exact.Primary);
            stop.Count = -2;
            Assert.Equal(ScRecState.OWNED_PARTIAL_OR_AMBIGUOUS, PositionReconciler.ReconcilePosition(open, true, "rec", null, new List<PullbackLeg> { stop }, null, active, 0.25, false).RecordState);
        }
    }
}
