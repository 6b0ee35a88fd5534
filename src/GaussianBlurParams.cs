namespace Sollevia {
    /// <summary>
    /// Shader parameters for GaussianBlur.fx
    /// </summary>
    public static class GaussianBlurParams {
        /// <summary>
        /// Parameter handles for the blur shader, assigned before use.
        /// </summary>
        public static int SampleOffsets;
        public static int SampleWeights;
    }
}
