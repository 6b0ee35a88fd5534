/*
 * Generic callback delegate that receives a single output value of the given type.
 */
namespace Sollevia
{
    public delegate void OutputCallback<OutputType>(OutputType output);
}
