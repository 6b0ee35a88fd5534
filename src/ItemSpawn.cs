/*
 * Manages one item pickup placed on a colored block. It styles the block by item category, spins
 * and bobs the item while it is available, and hands the item to a player on contact. Initialize
 * must run before Update, since it creates the item the other members use. A pickup starts the
 * respawn timer and removes the item. While that timer runs the item is unavailable and the block
 * flashes near the end, and when it finishes the item is added back and the trigger re-enabled.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public class ItemSpawn
    {
        private const float pickupRadius = 3f;

        /// <summary>
        /// Enabled only while the item waits to respawn; the 30-second default is raised to 60 for
        /// the Mega Health Pack.
        /// </summary>
        private GameTimer respawnTimer = new GameTimer(TimeSpan.FromSeconds(30));
        private GameTimer highlightTimer = new GameTimer(TimeSpan.FromSeconds(3));

        private Quaternion localRotation = Quaternion.Identity;
        private Vector3 localTranslation = Vector3.Zero;

        private Trigger trigger;
        private ColoredBlock block;
        private ItemPickup item;

        private Vector3 spawnPosition;

        /// <summary>
        /// Item names grouped by category; Initialize colours the block from the first list
        /// containing its type, and SmallItems hides the block.
        /// </summary>
        public static readonly List<string> WeaponItems;
        public static readonly List<string> HealthItems;
        public static readonly List<string> ArmorItems;
        public static readonly List<string> SmallItems;

        static ItemSpawn()
        {
            WeaponItems = new List<string>();
            WeaponItems.Add("Machine Gun");
            WeaponItems.Add("Shotgun");
            WeaponItems.Add("Banana Cocktail");
            WeaponItems.Add("Rocket Launcher");
            WeaponItems.Add("Shock Rifle");
            WeaponItems.Add("Coco Flash");

            HealthItems = new List<string>();
            HealthItems.Add("Small Health Pack");
            HealthItems.Add("Medium Health Pack");
            HealthItems.Add("Big Health Pack");
            HealthItems.Add("Mega Health Pack");

            ArmorItems = new List<string>();
            ArmorItems.Add("Armored Vest");
            ArmorItems.Add("Armor Repair");
            ArmorItems.Add("Helmet");

            SmallItems = new List<string>();
            SmallItems.Add("Small Health Pack");
            SmallItems.Add("Armor Repair");
        }

        /// <summary>
        /// The item is available exactly when no respawn countdown is running.
        /// </summary>
        public bool ItemAvailable
        {
            get { return !respawnTimer.Enabled; }
        }

        public ItemType ItemType
        {
            get { return item.ItemType; }
        }

        public Vector3 SpawnPosition
        {
            get { return spawnPosition; }
        }

        public ItemPickup ItemPickup
        {
            get { return item; }
        }

        public TimeSpan RespawnTime
        {
            get
            {
                return respawnTimer.TimerInterval;
            }
            set
            {
                respawnTimer.TimerInterval = value;
            }
        }

        public TimeSpan SpawnTimeLeft
        {
            get
            {
                return respawnTimer.TimeLeft;
            }
            // Setting the remaining time starts the countdown and takes the item out of the scene,
            // putting the spawn into the taken state with that much time left.
            set
            {
                respawnTimer.PlayOnce();
                respawnTimer.TimeLeft = value;

                if (item.IsInScene)
                    EntityManager.Instance.RemoveEntity(item);
            }
        }

        public ItemSpawn(ColoredBlock block)
        {
            this.block = block;
        }

        public void Update(TimeSpan elapsedTime)
        {
            if (respawnTimer.AddTime(elapsedTime))
            {
                if (trigger != null)
                    trigger.Enabled = true;

                SpawnItem();
            }
            else if (respawnTimer.Enabled)
            {
                // The flash starts once under 2.5 seconds remain, and only on visible blocks, so
                // small items never flash.
                if (respawnTimer.TimeLeft.TotalSeconds < 2.5 && block.Visible && !highlightTimer.Enabled)
                    highlightTimer.PlayOnce();
            }

            if (highlightTimer.AddTime(elapsedTime) || highlightTimer.Enabled)
            {
                // Turns the remaining fraction into a triangle wave that rises and falls five
                // times over the flash; e.g. 0.33 becomes 1.65, then 0.65, then 1.3, then folds to
                // 0.7.
                float h = highlightTimer.TimeLeftFraction;

                h *= 5;
                h = h - (int)h;
                h *= 2;
                if (h > 1)
                    h = 2 - h;

                // On the frame the flash timer ends, the highlight is reset to zero rather than
                // left at its last value.
                if (!highlightTimer.Enabled)
                    h = 0;

                block.Highlight = h;
            }

            if (ItemAvailable)
                UpdatePose(elapsedTime);
        }

        private void UpdatePose(TimeSpan elapsedTime)
        {
            float time = (float)Game.Instance.LocalLevelTime.TotalSeconds;

            // Spins a quarter turn per second about the vertical axis while bobbing one unit up
            // and down.
            float y = MathHelper.PiOver2 * time;

            float yOffset = (float)Math.Sin(4 * time);

            Quaternion rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, y);
            // The local rotation is applied first, so a weapon is laid on its side before it
            // spins.
            rotation *= localRotation;

            Vector3 position = spawnPosition;
            position.Y += yOffset;
            // Rotating the centring offset together with the item keeps the model's centre on the
            // bobbing spawn point as it turns.
            position += Vector3.Transform(localTranslation, rotation);

            item.Rotation = rotation;
            item.Position = position;
        }

        public void Initialize()
        {
            // The item floats at block-local point (5, 5, 5), converted to world coordinates.
            spawnPosition = block.LocalToGlobalPosition(new Vector3(5, 5, 5));
            if (NetworkManager.Instance.IsHost)
                CreateTrigger();

            item = new ItemPickup(block.BlockTypeName);
            item.Initialize();
            item.Position = spawnPosition;

            // Block type names outside the three category lists throw NotImplementedException.
            if (WeaponItems.Contains(block.BlockTypeName))
            {
                localRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathHelper.PiOver2);
                block.BlockColor = new Color(1, 0.6f, 0);
            }
            else if (HealthItems.Contains(block.BlockTypeName))
            {
                block.BlockColor = new Color(1, 0.85f, 0);
            }
            else if (ArmorItems.Contains(block.BlockTypeName))
            {
                block.BlockColor = new Color(0.2f, 0.85f, 0.2f);
            }
            else throw new NotImplementedException();

            if (SmallItems.Contains(block.BlockTypeName))
                block.Visible = false;

            if (block.BlockTypeName == "Mega Health Pack")
                respawnTimer.TimerInterval = TimeSpan.FromSeconds(60);

            BoundingBox boundingBox = item.Model.BoundingBox;
            // The machine gun is centred on its first model part instead of the whole model.
            if (item.ItemType == ItemType.MachineGun)
                boundingBox = item.Model.ModelParts[0].BoundingBox;
            else
                boundingBox = item.Model.BoundingBox;
            // Negating the bounding-box centre gives the shift that moves the model's centre onto
            // its origin.
            localTranslation = -0.5f * (boundingBox.Min + boundingBox.Max);

            SpawnItem();
        }

        public void CreateTrigger()
        {
            if (trigger == null)
            {
                trigger = new Trigger();
                trigger.CollisionFilter = new CollisionFilter(PhysicsLayerFlags.CharacterAlive);
                trigger.Position = spawnPosition;
                trigger.Shapes.Add(new CollisionSphere(Vector3.Zero, pickupRadius));
                trigger.ContactEvent += OnContact;
                // Stay reports repeat while a living character remains inside, so someone already
                // on the spot gets the item once it respawns.
                trigger.ReportType = Trigger.Report.TriggerOnStay;
                PhysicsManager.Instance.AddTrigger(trigger);
            }
        }

        void OnContact(Trigger trigger, RigidBody rigidBody)
        {
            if (ItemAvailable)
            {
                // The cast relies on the trigger's filter admitting only living characters.
                Player player = (Player)rigidBody.Entity;

                float distanceSquared = Vector3.DistanceSquared(player.Position, spawnPosition);
                // Also requires the player to be within 15 units of the spawn, since 15 squared is
                // 225.
                if (distanceSquared < 225f)
                {
                    if (player.Alive && item.PlayerCanPickupItem(player))
                    {
                        PlayerPickupItem(player);
                        // Disabling the trigger stops further contacts until Update re-enables it
                        // on respawn.
                        trigger.Enabled = false;
                        if (NetworkManager.Instance.IsNetworkGame)
                            NetworkManager.Instance.OnItemPickup(this, player);
                    }
                }
            }
        }

        public void PlayerPickupItem(Player player)
        {
            // A dead player gets nothing, but the item is still taken and the countdown still
            // starts.
            if (player.Alive)
                item.PlayerPickupItem(player);

            respawnTimer.PlayOnce();
            if (item.IsInScene)
                EntityManager.Instance.RemoveEntity(item);
        }

        private void SpawnItem()
        {
            EntityManager.Instance.AddEntity(item);
        }
    }
}
