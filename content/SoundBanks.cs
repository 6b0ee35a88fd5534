namespace SolleviaContent
{
    static class SoundBanks
    {
        public static void Build(string contentDir)
        {
        }
    }
}
