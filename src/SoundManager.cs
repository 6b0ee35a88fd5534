using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Sollevia
{
    /// <summary>
    /// Plays the XACT cues of Content/Audio. 3D cues are heard from the camera nearest to them;
    /// a 3D cue may follow an entity, and a looped one stops once its entity leaves the scene.
    /// </summary>
    public class SoundManager : ComponentBase<SoundManager>
    {
        class Cue3D
        {
            public Cue Cue;
            public AudioEmitter Emitter = new AudioEmitter();
            public EntityReference<Entity> Owner = new EntityReference<Entity>();
            public bool Loop;
        }

        AudioEngine audioEngine;
        WaveBank waveBank;
        SoundBank soundBank;
        AudioListener listener = new AudioListener();
        List<Cue3D> cues3D = new List<Cue3D>();

        public SoundManager()
        {
            loadingName = "Sound";
        }

        public override void Initialize()
        {
            base.Initialize();

            audioEngine = new AudioEngine("Content/Audio/Audio.xgs");
            waveBank = new WaveBank(audioEngine, "Content/Audio/Waves.xwb");
            soundBank = new SoundBank(audioEngine, "Content/Audio/Sounds.xsb");
        }

        public void PlayCue(string name)
        {
            soundBank.PlayCue(name);
        }

        public Cue Play3DCue(string name, Vector3 position)
        {
            Cue3D cue3D = new Cue3D();
            cue3D.Emitter.Position = position;
            return Play(name, cue3D);
        }

        public Cue Play3DCue(string name, Entity entity)
        {
            return Play3DCue(name, entity, false);
        }

        /// <summary>
        /// The cue follows the entity. A looped cue is stopped when the entity leaves the scene;
        /// any other plays out where the entity was last seen.
        /// </summary>
        public Cue Play3DCue(string name, Entity entity, bool loop)
        {
            Cue3D cue3D = new Cue3D();
            cue3D.Emitter.Position = entity.Position;
            cue3D.Owner.Target = entity;
            cue3D.Loop = loop;
            return Play(name, cue3D);
        }

        /// <summary>
        /// Hands a playing 3D cue over to another entity.
        /// </summary>
        public void UpdateCueOwner(Cue cue, Entity entity)
        {
            foreach (Cue3D cue3D in cues3D)
            {
                if (cue3D.Cue == cue)
                {
                    cue3D.Owner.Target = entity;
                    cue3D.Emitter.Position = entity.Position;
                }
            }
        }

        /// <summary>
        /// Returns the cue unplayed; the caller plays and stops it.
        /// </summary>
        public Cue GetBackgroundSound(string name)
        {
            return soundBank.GetCue(name);
        }

        /// <summary>
        /// Updates the engine, moves 3D cues to their entities and drops (disposes) the ones that
        /// have stopped.
        /// </summary>
        public override void Update(TimeSpan elapsedTime)
        {
            audioEngine.Update();

            for (int i = 0; i < cues3D.Count; i++)
            {
                Cue3D cue3D = cues3D[i];
                Entity owner = cue3D.Owner.Target;
                if (owner != null)
                    cue3D.Emitter.Position = owner.Position;
                else if (cue3D.Loop)
                    cue3D.Cue.Stop(AudioStopOptions.AsAuthored);

                if (cue3D.Cue.IsStopped)
                {
                    cue3D.Cue.Dispose();
                    cues3D.RemoveAt(i);
                    i--;
                }
                else
                {
                    cue3D.Cue.Apply3D(GetListener(cue3D.Emitter.Position), cue3D.Emitter);
                }
            }
        }

        Cue Play(string name, Cue3D cue3D)
        {
            cue3D.Cue = soundBank.GetCue(name);
            // XACT needs Apply3D before Play for a cue that is positioned later.
            cue3D.Cue.Apply3D(GetListener(cue3D.Emitter.Position), cue3D.Emitter);
            cue3D.Cue.Play();
            cues3D.Add(cue3D);
            return cue3D.Cue;
        }

        /// <summary>
        /// The listener takes the pose of the camera nearest to the position. With no camera (menus)
        /// it sits at the origin, looking down -Z.
        /// </summary>
        AudioListener GetListener(Vector3 position)
        {
            Camera nearest = null;
            foreach (Camera camera in CameraManager.Instance.Cameras)
            {
                if (nearest == null || Vector3.DistanceSquared(camera.Position, position) <
                    Vector3.DistanceSquared(nearest.Position, position))
                    nearest = camera;
            }

            Matrix world = Matrix.Identity;
            if (nearest != null)
                world = Matrix.Invert(nearest.ViewMatrix);

            listener.Position = world.Translation;
            listener.Forward = world.Forward;
            listener.Up = world.Up;
            return listener;
        }
    }
}
