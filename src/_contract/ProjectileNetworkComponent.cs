// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class ProjectileNetworkComponent : EntityComponent
    {
        public void OnEntityCreate() { throw new NotImplementedException(); }
        public void Update(TimeSpan elapsedTime) { throw new NotImplementedException(); }
        public void OnExplode(Vector3 hitNormal) { throw new NotImplementedException(); }
        public void SendUpdate(Microsoft.Xna.Framework.Net.PacketWriter writer) { throw new NotImplementedException(); }
        public void ReceiveUpdate(Microsoft.Xna.Framework.Net.PacketReader reader) { throw new NotImplementedException(); }
        public void ReceiveEnterPortal(Microsoft.Xna.Framework.Net.PacketReader reader) { throw new NotImplementedException(); }
    }
}
