/*
 * Per-order gate that allows orders, checks scale-ins, gives reason and status text, and holds a
 * settable sink.
 */
namespace Trading
{
    public interface IRiskGate
    {
        ISignalSink Sink { get; set; }

        string GetReasonText(Order2 order);

        bool CanScaleIn(Order2 order, int quantity, double price, double stopPrice);

        bool IsAllowed(Order2 order);

        string GetStatusText(Order2 order);
    }
}
