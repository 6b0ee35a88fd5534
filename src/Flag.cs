/*
 * Capture-the-flag flag entity. While carried, it is placed on the carrier's back bone on each
 * update; otherwise it spins in place. On the host, a 30-second timer started by DropFlag asks the
 * CaptureTheFlag mode to return the flag. Also on the host, a trigger sphere reports alive
 * characters touching an uncarried flag to the game mode. Every draw pass feeds the level time
 * into the flag shader.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    class Flag : Entity
    {
        private static readonly Matrix FlagTransform;

        /// <summary>
        /// Fixed offset and orientation of the flag relative to the back bone. Update multiplies it
        /// by the bone transform and then by the player's world matrix.
        /// </summary>
        static Flag()
        {
            FlagTransform = Matrix.CreateFromYawPitchRoll(MathHelper.ToRadians(-32.624f), MathHelper.ToRadians(-21.31f), MathHelper.ToRadians(-70.979f));
            FlagTransform.Translation = new Vector3(1, -0.56f, -0.56f);
        }

        private EntityReference<Player> carrier = new EntityReference<Player>();
        /// <summary>
        /// Setting a carrier marks the flag as away and stops the return timer. Setting null
        /// changes neither, so DropFlag or ReturnHome decides what happens next.
        /// </summary>
        public Player Carrier { get { return carrier.Target; } set { carrier.Target = value; if (value != null) { isAtHome = false; returnTimer.Stop(); } } }

        private Team team;
        public Team Team { get { return team; } set { team = value; } }

        private GameTimer returnTimer = new GameTimer(TimeSpan.FromSeconds(30));

        private bool isAtHome = true;
        public bool IsAtHome { get { return isAtHome; } set { isAtHome = value; } }

        public bool IsDropped { get { return !isAtHome && carrier.Target == null; } }

        Texture2D blueFlagTexture;
        Texture2D redFlagTexture;
        EffectParameter flagTextureParameter;
        EffectParameter timeParameter;

        float randomAdditionalRotation = Util.NextFloat(Util.Random, 100);

        Trigger trigger;

        Vector3 flagHome;
   
        public Flag(Team team)
        {
            this.team = team;

            updateMe = true;
            modelName = "GameModes/flag";
        }

        public override void Initialize()
        {
            base.Initialize();

            // Model part 1 is the part drawn with the flag techniques; its texture and time
            // parameters are cached for use in Draw.
            Effect effect = model.ModelParts[1].Effect;

            flagTextureParameter = effect.Parameters[ModelShaderParams.Texture];
            timeParameter = effect.Parameters[ModelShaderParams.Time];

            blueFlagTexture = Game.Instance.Content.Load<Texture2D>("GameModes/blue_flag");
            redFlagTexture = Game.Instance.Content.Load<Texture2D>("GameModes/red_flag");

            effect.CurrentTechnique = effect.Techniques["DrawFlag"];

            // Home is the position at initialization time, so the entity must be placed before
            // Initialize runs.
            flagHome = Position;

            model.ModelParts[1].ShadowMapTechniqueName = "CreateShadowMapFlag";
            model.ModelParts[1].NormalDepthTechniqueName = "NormalDepthFlag";

            if (ComponentBase<NetworkManager>.Instance.IsHost)
            {
                CreateTrigger();
            }
        }

        public void CreateTrigger()
        {
            // A repeated call reuses the existing trigger, so a second call registers nothing.
            if (trigger == null)
            {
                trigger = new Trigger();
                trigger.AttachedEntity = this;
                trigger.CollisionFilter = new CollisionFilter(PhysicsLayerFlags.CharacterAlive);
                // A sphere of radius 3 centred 3 units above the flag origin, so its bottom
                // touches the origin.
                trigger.Shapes.Add(new CollisionSphere(Vector3.UnitY * 3, 3));

                trigger.ContactEvent += OnContact;

                ComponentBase<PhysicsManager>.Instance.AddTrigger(trigger);
            }
        }

        private void OnContact(Trigger trigger, RigidBody rigidBody)
        {
            // Contacts are ignored while the flag is carried. They are forwarded only for players,
            // and only when the current game mode is CaptureTheFlag.
            if (carrier.Target != null)
                return;

            Entity entity = rigidBody.Entity;

            if (entity is Player && ComponentBase<GameMode>.Instance as CaptureTheFlag != null)
            {
                ((CaptureTheFlag)ComponentBase<GameMode>.Instance).OnFlagContact((Player)entity, this);
            }
        }

        public void DropFlag()
        {
            isAtHome = false;
            carrier.Target = null;

            // This only ever lowers the flag. If it is above grid level it is snapped down (Y 5
            // over level 2 becomes 2); if it is below level it is left as is.
            float level = ComponentBase<Grid>.Instance.GetLevel(Position);
            if (Position.Y > level)
            {
                Vector3 position = Position;
                position.Y = level;
                Position = position;
            }

            returnTimer.PlayOnce();
        }
        public void ReturnHome()
        {
            isAtHome = true;
            carrier.Target = null;
            Position = flagHome;
            Rotation = Quaternion.Identity;
            returnTimer.Stop();
        }

        public override void Update(TimeSpan elapsedTime)
        {
            Player carryingPlayer = Carrier;
            if (carryingPlayer != null)
            {
                // The order matters: flag offset in bone space first, then bone to model, then
                // model to world.
                Matrix transformMatrix = FlagTransform;

                transformMatrix *= carryingPlayer.GetComponent<PlayerAnimationComponent>().WorldTransforms[carryingPlayer.BackBone];
                transformMatrix *= carryingPlayer.WorldMatrix;

                WorldMatrix = transformMatrix;
                Visible = carryingPlayer.Visible;
            }
            else
            {
                float time = (float)Game.Instance.LocalLevelTime.TotalSeconds + randomAdditionalRotation;
                // The flag spins at a tenth of a right angle per second, one full turn every 40
                // seconds. The random offset keeps separate flags from turning in step.
                float rotation = MathHelper.PiOver2 * 0.1f * time;
                Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, rotation);

                Visible = true;

                // Only the host runs the return timer. When AddTime reports it has run out, the
                // game mode handles the automatic return.
                if (!isAtHome && ComponentBase<NetworkManager>.Instance.IsHost)
                {
                    if (returnTimer.AddTime(elapsedTime))
                    {
                        CaptureTheFlag game = ComponentBase<GameMode>.Instance as CaptureTheFlag;
                        if (game != null)
                            game.OnFlagAutomaticallyReturned(this);
                    }
                }
            }
            if (trigger != null)
            {
                // The trigger is off while the flag is carried.
                trigger.Enabled = carryingPlayer == null;
            }
        }

        public override void Draw(Camera camera)
        {
            // Time is set in every pass so the flag shader gets the same value for colour,
            // normal-depth and shadow drawing.
            timeParameter.SetValue((float)Game.Instance.LocalLevelTime.TotalSeconds);

            // Any team other than Red uses the blue texture.
            if (team == Team.Red)
            {
                flagTextureParameter.SetValue(redFlagTexture);
            }
            else
            {
                flagTextureParameter.SetValue(blueFlagTexture);
            }

            base.Draw(camera);
        }
    
        public override void DrawNormalDepth(Camera camera)
        {
            timeParameter.SetValue((float)Game.Instance.LocalLevelTime.TotalSeconds);

            base.DrawNormalDepth(camera);
        }

        public override void DrawShadowOccluder(Camera camera, Matrix lightViewProjection)
        {
            timeParameter.SetValue((float)Game.Instance.LocalLevelTime.TotalSeconds);

            base.DrawShadowOccluder(camera, lightViewProjection);
        }
    }
}
