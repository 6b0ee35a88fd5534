namespace Sollevia
{
    /// <summary>
    /// Entity for the top and bottom of themed blocks
    /// </summary>
    public class BlockBorder : Entity
    {
        /// <summary>
        /// Uses the mesh for the current theme, or the shared Misc mesh when the theme has none.
        /// </summary>
        public BlockBorder(string meshName)
        {
            string theme = Game.Instance.Theme.ToString();
            modelName = "Blocks/" + theme + "/" + meshName;
            if (!Util.AssetExists(modelName))
            {
                modelName = "Blocks/Misc/" + meshName;
            }
        }
    }
}
