/*
 * Exposes one untyped overlay model object, which callers must cast to use.
 */
namespace Trading
{
    public interface IOverlayProvider
    {
        object OverlayModel { get; }
    }
}
