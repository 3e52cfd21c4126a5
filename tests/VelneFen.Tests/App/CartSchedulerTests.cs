using Resources;
using System;
using App.Protection;
using VelneFenLib;
using Xunit;
using SignalEngine = App.Protection.SignalEngine;
using TradeSetup = App.Protection.TradeSetup;

namespace VelneFen.Tests.App
{
    public class CartSchedulerTests
    {
        [Fact]
        public void OpeningSignalConfirmsItsCardThenFinishesItWhileNotesBlockAndClosedHoursIdle()
        {
            DateTime open = new DateTime(2026, 3, 10, 9, 30, 0);
            var engine = new SignalEngine { MinGap = 0.25, EnableFirstLeg = true, EnableSecondLeg = false, EnableThirdLeg = false };
            var cartera = new CartScheduler();
            engine.Process(open.AddMinutes(1), 101, 102, 100, 101);
            // The indicator hands each bar's signals to the scheduler in a plan snapshot.
            var plan = new TradeSetup { StartTime = open.AddMinutes(2) };
            plan.Signals.AddRange(engine.Process(open.AddMinutes(2), 101.5, 102.8, 101, 102.5));
            cartera.UpdateCarts(plan);
            CartDescriptor card = cartera.FindCart(StringResources.Nz());
            Assert.Equal(MpCartState.Confirmada, card.CurrentState);
            Assert.Equal(1, card.Direction);

            cartera.UpdateCarts(new TradeSetup { StartTime = open.AddMinutes(10) });
            Assert.Equal(MpCartState.Finalizada, card.CurrentState);
            cartera.UpdateCarts(new TradeSetup { StartTime = open.AddMinutes(11), Notes = "bloqueo" });
            Assert.Equal(MpCartState.Bloqueada, card.CurrentState);
            cartera.UpdateCarts(new TradeSetup { StartTime = open.AddHours(8) });
            Assert.Equal(MpCartState.Inactiva, card.CurrentState);
        }
    }
}
