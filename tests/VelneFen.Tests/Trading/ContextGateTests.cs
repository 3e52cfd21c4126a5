using Resources;
using System;
using Trading2;
using Trading3;
using VelneFenLib;
using VelneFenLib.Auto;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class ContextGateTests
    {
        private static SignalRecord Flow(string es, string cvd) { return new SignalRecord { IsRelative = es, CvdRelative = cvd }; }

        private static string Favourable => StringResources.StringAt6100();
        private static string Against => StringResources.StringAt6099();

        private static SignalEngine2 Gate(SignalRecord flow)
        {
            return new SignalEngine2 { CapaResolver = code => ScCtxCapa.ES_CVD, BarProvider = (time, direction) => flow, QueueDeferred = true, CurrentTime = new DateTime(2026, 3, 10, 10, 0, 0) };
        }

        private static TradeSetup Setup() { return new TradeSetup { SetupKind = MpSetupKind.P2, Rank = 1, Entry = 100, Risk = 95, Headline = "h1" }; }

        [Fact]
        public void TheEsAndCvdReadingsDecideWhetherASignalEntersWaitsOrIsDropped()
        {
            SignalEngine2 enter = Gate(Flow(Favourable, StringResources.bJz()));
            Assert.True(enter.EvaluateSignal(Setup()));
            Assert.Equal(1, enter.EnterCount);

            SignalEngine2 drop = Gate(Flow(Favourable, StringResources.bY()));
            Assert.False(drop.EvaluateSignal(Setup()));
            Assert.Equal(1, drop.DiscardCount);

            SignalEngine2 wait = Gate(Flow(Favourable, StringResources.bjA()));
            Assert.False(wait.EvaluateSignal(Setup()));
            Assert.Single(wait.PendingEntries);
        }

        [Fact]
        public void DecisionRulesPutAnAgainstReadingFirstAndNeedBothReadings()
        {
            string reason;
            Assert.Equal(ScCtxDec.DESCARTAR, DecisionRules.ResolveDecision(ScCtxCapa.ES_CVD, Flow(Against, StringResources.bjA()), out reason));
            Assert.Equal(ScCtxDec.SIN_DATOS, DecisionRules.ResolveDecision(ScCtxCapa.ES_CVD, Flow(Favourable, "?"), out reason));
            Assert.Equal(ScCtxDec.SIN_DATOS, DecisionRules.ResolveDecision(ScCtxCapa.CVD, null, out reason));
            Assert.Equal(ScCtxDec.ENTRAR, DecisionRules.ResolveDecision(ScCtxCapa.NINGUNO, null, out reason));
            Assert.Equal(ScCtxDec.ESPERAR, DecisionRules.ResolveDecision(ScCtxCapa.GENERICA, Flow(StringResources.bSi(), StringResources.bJz()), out reason));
            Assert.Equal(ScCtxDec.ENTRAR, DecisionRules.ResolveDecision(ScCtxCapa.ES, Flow(Favourable, null), out reason));

            // Missing flow data is counted and, under the enter-without-data policy, passes.
            SignalEngine2 none = Gate(null);
            Assert.True(none.EvaluateSignal(Setup()));
            Assert.Equal(1, none.NoDataCount);
        }
    }
}
