namespace SolleviaContent
{
    static class Blocks
    {
        public static void Build(string contentDir, string dataDir)
        {
        }
    }
}
