/*
 * None is zero, so an unset Team reads as None; Blue is 1 and Red is 2.
 */
namespace Sollevia
{
    public enum Team
    {
        None = 0,
        Blue = 1,
        Red = 2,
    }
   
}
