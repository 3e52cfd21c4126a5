// The strategy's panel file imports this namespace; no type in it is used yet.
namespace VelneFenLib.Panels
{
}
