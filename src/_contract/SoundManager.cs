// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class SoundManager : ComponentBase<SoundManager>
    {
        public void PlayCue(string name) { throw new NotImplementedException(); }
        public Microsoft.Xna.Framework.Audio.Cue Play3DCue(string name, Vector3 position) { throw new NotImplementedException(); }
        public Microsoft.Xna.Framework.Audio.Cue Play3DCue(string name, Entity entity) { throw new NotImplementedException(); }
        public Microsoft.Xna.Framework.Audio.Cue Play3DCue(string name, Entity entity, bool loop) { throw new NotImplementedException(); }
        public void UpdateCueOwner(Microsoft.Xna.Framework.Audio.Cue cue, Entity entity) { throw new NotImplementedException(); }
        public Microsoft.Xna.Framework.Audio.Cue GetBackgroundSound(string name) { throw new NotImplementedException(); }
    }
}
