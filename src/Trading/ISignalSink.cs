/*
 * Receives order changes and executions, and can be switched on or off.
 */
namespace Trading
{
    public interface ISignalSink
    {
        void Handle(OrderChange change);

        void Process(Execution2 execution);

        void SetEnabled(bool enabled);
    }
}
