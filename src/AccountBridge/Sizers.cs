/*
 * Each class here turns a SizingRequest into a SizingResult that names a leg symbol, a quantity
 * and a message. ScaleManager.Plan picks one of these through a TradeProfile or a custom request
 * sizer, resolves the returned symbol to a leg with OrderBook.ResolveLeg, and blocks when the
 * quantity is zero or less or the symbol matches neither leg. Only AutoPairSizer reports
 * ApprovedForAuto as true, so it is the only one Plan lets through in Auto mode. The others differ
 * in how they choose between the primary leg and the hedge leg and in whether they apply the
 * request's Cap.
 */
using System;
using Resources;
using Trading;

namespace AccountBridge
{
    /// <summary>
    /// Sizer that never sizes anything: its result keeps the SizingResult default symbol and a zero
    /// quantity.
    /// </summary>
    public sealed class DisabledSizer : IApprovalRule
    {
        public string Name
        {
            get { return StringResources.GetCachedText129(); }
        }

        public bool ApprovedForAuto
        {
            get { return false; }
        }

        public SizingResult Evaluate(SizingRequest request)
        {
            // A zero quantity sends Plan into its no-quantity branch, so any profile using this
            // sizer is blocked there.
            return new SizingResult { Quantity = 0, Message = StringResources.GetCachedText130() };
        }
    }

    public sealed class PassThroughSizer : IApprovalRule
    {
        public string Name
        {
            get { return StringResources.GetCachedText131(); }
        }

        public bool ApprovedForAuto
        {
            get { return false; }
        }

        /// <summary>
        /// The result is built from raw request fields without consulting the legs or the computed
        /// quantities.
        /// </summary>
        public SizingResult Evaluate(SizingRequest request)
        {
            SizingResult result = new SizingResult();
            // Tag is filled by Plan from ScaleRequest.Note, and Cap from ScaleRequest.MaxQty. Plan
            // blocks unless Tag equals one of the leg symbols and Cap is positive.
            result.Symbol = request.Tag;
            result.Quantity = request.Cap;
            result.Message = StringResources.GetCachedText132();
            return result;
        }
    }

    // One primary contract when affordable, otherwise the capped hedge quantity.
    public sealed class PairedSizer : IApprovalRule
    {
        public string Name
        {
            get { return StringResources.GetCachedText133(); }
        }

        public bool ApprovedForAuto
        {
            get { return false; }
        }

        public SizingResult Evaluate(SizingRequest request)
        {
            // Any room for one primary contract wins, and the result is exactly one contract even
            // when PrimaryQty is larger.
            if (request.PrimaryQty >= 1)
            {
                SizingResult primary = new SizingResult();
                primary.Symbol = request.Book.PrimaryLeg.Symbol;
                primary.Quantity = 1;
                primary.Message = StringResources.SizerPrefix() + request.Book.PrimaryLeg.Symbol
                    + StringResources.SingleContractSuffix();
                return primary;
            }

            // The fallback uses the hedge leg. A Cap of zero or less means no cap: with HedgeQty
            // 7, a Cap of 5 gives 5 and a Cap of 0 gives 7.
            int quantity = request.HedgeQty;
            if (request.Cap > 0)
            {
                quantity = Math.Min(quantity, request.Cap);
            }

            SizingResult hedge = new SizingResult();
            hedge.Symbol = request.Book.HedgeLeg.Symbol;
            hedge.Quantity = quantity;
            // The message names the primary leg as well as the hedge quantity and symbol, so the
            // hedge choice reads as a substitute for the primary.
            hedge.Message = StringResources.SizerPrefix() + request.Book.PrimaryLeg.Symbol
                + StringResources.PairedSeparator() + quantity
                + StringResources.QuantitySeparator() + request.Book.HedgeLeg.Symbol;
            return hedge;
        }
    }

    public sealed class HedgeOnlySizer : IApprovalRule
    {
        public string Name
        {
            get { return StringResources.GetCachedText134(); }
        }

        public bool ApprovedForAuto
        {
            get { return false; }
        }

        public SizingResult Evaluate(SizingRequest request)
        {
            // The whole affordable hedge quantity is used with no cap. A zero quantity still
            // returns the hedge symbol, and only the message changes.
            int quantity = request.HedgeQty;
            SizingResult result = new SizingResult();
            result.Symbol = request.Book.HedgeLeg.Symbol;
            result.Quantity = quantity;
            result.Message = quantity > 0
                ? StringResources.GetCachedText135() + quantity
                    + StringResources.QuantitySeparator() + request.Book.HedgeLeg.Symbol
                : StringResources.NoQuantityPrefix() + request.Book.HedgeLeg.Symbol;
            return result;
        }
    }

    // The only sizer approved for automatic mode: one primary contract, or a
    // full hedge-ratio bundle, or nothing.
    public sealed class AutoPairSizer : IApprovalRule
    {
        public string Name
        {
            get { return StringResources.AutoPairSizerName(); }
        }

        public bool ApprovedForAuto
        {
            get { return true; }
        }

        public SizingResult Evaluate(SizingRequest request)
        {
            // Unlike PairedSizer, the primary leg also has to be enabled on the book. Otherwise
            // the hedge rule is tried even when a primary contract would fit.
            if (request.PrimaryQty >= 1 && request.Book.PrimaryEnabled)
            {
                SizingResult primary = new SizingResult();
                primary.Symbol = request.Book.PrimaryLeg.Symbol;
                primary.Quantity = 1;
                primary.Message = StringResources.SizerPrefix() + request.Book.PrimaryLeg.Symbol
                    + StringResources.SingleContractSuffix();
                return primary;
            }

            int ratio = request.Book.HedgeRatio;
            // The hedge leg is sized at exactly HedgeRatio, never at HedgeQty. With ratio 3, a
            // HedgeQty of 7 gives 3, and a HedgeQty of 2 falls through to the zero result.
            if (request.Book.HedgeEnabled && request.HedgeQty >= ratio)
            {
                SizingResult hedge = new SizingResult();
                hedge.Symbol = request.Book.HedgeLeg.Symbol;
                hedge.Quantity = ratio;
                hedge.Message = StringResources.SizerPrefix() + request.Book.PrimaryLeg.Symbol
                    + StringResources.GetCachedText136() + ratio
                    + StringResources.QuantitySeparator() + request.Book.HedgeLeg.Symbol;
                return hedge;
            }

            // The zero result keeps the hedge symbol. Plan reports this sizer's message with its
            // over-limit code rather than its generic no-quantity text.
            SizingResult none = new SizingResult();
            none.Symbol = request.Book.HedgeLeg.Symbol;
            none.Quantity = 0;
            none.Message = StringResources.NoQuantityPrefix() + request.Book.PrimaryLeg.Symbol
                + StringResources.GetCachedText137() + ratio
                + StringResources.QuantitySeparator() + request.Book.HedgeLeg.Symbol;
            return none;
        }
    }
}
