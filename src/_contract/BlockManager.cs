// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class BlockManager : ComponentBase<BlockManager>
    {
        public BlockType GetBlockType(string name) { throw new NotImplementedException(); }
        public List<Portal> Portals { get { throw new NotImplementedException(); } }
        public List<ItemSpawn> ItemSpawns { get { throw new NotImplementedException(); } }
        public void DrawBlocks(Camera camera) { throw new NotImplementedException(); }
        public void DrawMinimap(Camera camera, float maxLevel) { throw new NotImplementedException(); }
        public void DrawShadowOccluders(Camera camera, Matrix lightViewProj) { throw new NotImplementedException(); }
        public void DrawNormalDepth(Camera camera) { throw new NotImplementedException(); }
    }
}
