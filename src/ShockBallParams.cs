/*
 * Static integer slots, defaulting to zero, for shock ball time, transform and texture parameters.
 */
namespace Sollevia
{
    public static class ShockBallParams
    {
        public static int Time;
        public static int World;
        public static int View;
        public static int Projection;
        public static int Texture;
    }
}
