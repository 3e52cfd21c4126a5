/*
 * Acts as an approval rule for a two-leg book. Evaluate takes the symbol from the request's tag,
 * falling back to the primary leg, and returns that leg's quantity with a message. ApprovedForAuto
 * is always false.
 */
namespace AccountBridge
{
    public sealed class PositionAdapter : Trading.IApprovalRule
    {
        public string Name
        {
            get { return Resources.StringResources.Cnt(); }
        }

        public bool ApprovedForAuto
        {
            get { return false; }
        }

        public Trading.SizingResult Evaluate(Trading.SizingRequest request)
        {
            string symbol = string.IsNullOrEmpty(request.Tag) ? request.Book.PrimaryLeg.Symbol : request.Tag;
            // The primary leg is tested first, so a hedge leg with the same symbol is never
            // chosen. Any other symbol gets 0.
            int quantity = symbol == request.Book.PrimaryLeg.Symbol
                ? request.PrimaryQty
                : symbol == request.Book.HedgeLeg.Symbol ? request.HedgeQty : 0;
            var result = new Trading.SizingResult();
            result.Symbol = symbol;
            result.Quantity = quantity;
            result.Message = quantity > 0
                ? Resources.StringResources.GetCachedText135() + quantity + Resources.StringResources.Bs() + symbol
                : Resources.StringResources.BUU() + symbol;
            return result;
        }
    }
}
