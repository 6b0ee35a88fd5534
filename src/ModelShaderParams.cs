/*
 * Holds one integer slot for each named model shader parameter, covering transforms, lighting,
 * bones, alpha, time and textures.
 */
namespace Sollevia
{
    /// <summary>
    /// All fields are static ints that default to zero, so code that reads a slot before it is
    /// assigned gets zero.
    /// </summary>
    public static class ModelShaderParams
    {
        public static int World;
        public static int View;
        public static int Projection;
        public static int LightViewProj;
        public static int Bones;
        public static int LightDirection;
        public static int LightColor;
        public static int AmbientColor;
        public static int Alpha;
        public static int NumPointLights;
        public static int PointLightPositions;
        public static int PointLightColors;
        public static int PointLightRanges;
        public static int TargetColor;
        public static int Highlight;
        public static int Time;
        public static int MaxHeight;
        public static int Texture;
        public static int ShadowMap;
    }
}
