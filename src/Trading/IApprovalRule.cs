/*
 * Contract for a named rule that turns a sizing request into a result.
 */
namespace Trading
{
    public interface IApprovalRule
    {
        string Name { get; }

        bool ApprovedForAuto { get; }

        SizingResult Evaluate(SizingRequest request);
    }
}
