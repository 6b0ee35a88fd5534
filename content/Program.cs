using System;
using System.IO;

namespace SolleviaContent
{
    /// <summary>
    /// Builds every asset the game loads: SolleviaContent &lt;Content folder&gt; &lt;Data folder&gt;.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            string contentDir = args[0];
            string dataDir = args[1];
            Directory.CreateDirectory(contentDir);
            Effects.Build(contentDir);
            Fonts.Build(contentDir);
            Textures.Build(contentDir);
            Models.Build(contentDir);
            Maps.Build(contentDir, dataDir);
            Blocks.Build(contentDir, dataDir);
            SoundBanks.Build(contentDir);
        }
    }
}
