using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// A wrapper for a portal block.
    /// </summary>
    public class Portal
    {
        public enum PortalColor
        {
            Red,
            Blue,
            Green,
            Yellow,
            Orange,
            Cyan,
            Purple,
        }

        // High level trigger used to port things back & forth.
        Trigger trigger;

        // The actual model for a portal.
        ColoredBlock block;

        // Connected portal.
        Portal exitPortal;

        // If this portal is only to be used for exiting.
        bool exitOnly;

        // Color of the portal (used to help determine the exit portal).
        PortalColor portalColor;


        /// <summary>
        /// The portal this portal leads to.
        /// </summary>
        public Portal ExitPortal
        {
            get { return exitPortal; }
            set { exitPortal = value; }
        }


        // Transform from this portal's space into the exit portal's space.
        private Matrix portalTransform;
        public Matrix PortalTransform
        {
            get { return portalTransform; }
            set { portalTransform = value; }
        }


        // Distance between this portal and the target portal
        float portalDistance;
        public float PortalDistance
        {
            get { return portalDistance; }
            set { portalDistance = value; }
        }


        /// <summary>
        /// Color used to identify portals matching pairs.
        /// </summary>
        public PortalColor Color
        {
            get { return portalColor; }
        }


        /// <summary>
        /// True if this portal can only be used for exiting, not entering.
        /// </summary>
        public bool ExitOnly
        {
            get { return exitOnly; }
        }


        /// <summary>
        /// The location of this portal in the world.
        /// </summary>
        Vector3 position;
        public Vector3 Position
        {
            get { return position; }
        }


        /// <summary>
        /// The actual portal model.
        /// </summary>
        public ColoredBlock Block
        {
            get { return block; }
        }


        // Highlight timer used to determine highlight lighting on block.
        GameTimer highlightTimer = new GameTimer(TimeSpan.FromSeconds(0.5));


        // The entities currently contained in this portal.
        List<EntityReference<Entity>> portalEntities = new List<EntityReference<Entity>>();


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="block">The portal block.</param>
        public Portal(ColoredBlock block)
        {
            this.block = block;

            // The name suffix "Exit" marks a portal that can only be exited, never entered.
            if (block.BlockTypeName.EndsWith("Exit"))
                exitOnly = true;

            // The colour comes from the block type name's prefix; any name without a known colour
            // prefix throws, so every portal block type must begin with one of the enum's colour
            // names.
            if (block.BlockTypeName.StartsWith("Red"))
                portalColor = PortalColor.Red;
            else if (block.BlockTypeName.StartsWith("Blue"))
                portalColor = PortalColor.Blue;
            else if (block.BlockTypeName.StartsWith("Green"))
                portalColor = PortalColor.Green;
            else if (block.BlockTypeName.StartsWith("Yellow"))
                portalColor = PortalColor.Yellow;
            else if (block.BlockTypeName.StartsWith("Orange"))
                portalColor = PortalColor.Orange;
            else if (block.BlockTypeName.StartsWith("Cyan"))
                portalColor = PortalColor.Cyan;
            else if (block.BlockTypeName.StartsWith("Purple"))
                portalColor = PortalColor.Purple;
            else
                throw new NotImplementedException();

            // This local point (15, 10, 3) lies inside the trigger box used in Initialize, so the
            // stored position is the portal face rather than the block origin.
            position = block.LocalToGlobalPosition(new Vector3(15, 10, 3));
        }


        /// <summary>
        /// Update function.
        /// </summary>
        /// <param name="elapsedTime">Update timestep.</param>
        public void Update(TimeSpan elapsedTime)
        {
            // Update effects.
            if (highlightTimer.AddTime(elapsedTime) || highlightTimer.Enabled)
            {
                float highlight = 0;

                if (highlightTimer.Enabled)
                    highlight = highlightTimer.TimeLeftFraction;

                block.Highlight = highlight;
            }

            // Update contained entity list.
            for (int i = 0; i < portalEntities.Count; i++)
            {
                // A reference whose target is null, meaning the entity is gone, is dropped just
                // like an entity that has left the portal.
                Entity entity = portalEntities[i].Target;
                bool remove = false;

                if (entity != null)
                {
                    PortalComponent c = entity.GetComponent<PortalComponent>();
                    c.Update(elapsedTime);

                    if (!c.InPortal)
                        remove = true;
                }
                else
                {
                    remove = true;
                }

                if (remove)
                {
                    portalEntities.RemoveAt(i);
                    // The index is decremented after a removal so the element that shifts into
                    // slot i is not skipped.
                    i--;
                }
            }
        }


        /// <summary>
        /// Initialize the portal.
        /// </summary>
        public void Initialize()
        {
            // If it's not an exit-only portal, create the trigger volume.
            if (!exitOnly)
            {
                // Create a trigger sized to the true bounds of the portal (not
                // the larger bounds encompassing the corners).
                BoundingBox triggerBox = new BoundingBox(
                    new Vector3(10, 5, 2), new Vector3(20, 15, 5));

                // Only projectiles and living characters fire the trigger, so dead bodies and
                // other objects are never ported.
                this.trigger = new Trigger();
                this.trigger.CollisionFilter = new CollisionFilter(
                    PhysicsLayerFlags.Projectile | PhysicsLayerFlags.CharacterAlive);
                this.trigger.WorldMatrix = block.WorldMatrix;
                this.trigger.Shapes.Add(new CollisionBox(triggerBox));
                this.trigger.ContactEvent +=
                    new TriggerContactEventHandler(OnContact);
                // The trigger reports only on entry, not on every frame of overlap, so an entity
                // enters once per contact.
                this.trigger.ReportType = Trigger.Report.TriggerOnEnter;

                ComponentBase<PhysicsManager>.Instance.AddTrigger(trigger);
            }

            // Set default portal color.
            if (portalColor == PortalColor.Red)
                block.BlockColor = new Color(1f, 0f, 0f);
            else if (portalColor == PortalColor.Blue)
                block.BlockColor = new Color(0f, 0f, 1f);
            else if (portalColor == PortalColor.Green)
                block.BlockColor = new Color(0f, 1f, 0f);
            else if (portalColor == PortalColor.Yellow)
                block.BlockColor = new Color(1f, 1f, 0f);
            else if (portalColor == PortalColor.Orange)
                block.BlockColor = new Color(1, 0.5f, 0);
            else if (portalColor == PortalColor.Cyan)
                block.BlockColor = new Color(0f, 1f, 1f);
            else if (portalColor == PortalColor.Purple)
                block.BlockColor = new Color(0.8f, 0, 1);
            else
                throw new NotImplementedException();

            // The exit lookup scans BlockManager.Portals, so every portal must already be
            // registered there before Initialize runs, or matches are missed.
            FindExitPortal();
        }


        /// <summary>
        /// Find the matching exit portal if it hasn't been found.
        /// </summary>
        private void FindExitPortal()
        {
            // Reset the target portal until we've found it.
            exitPortal = null;

            // Can't be an exit portal.
            if (exitOnly)
                return;

            // Find an exitactly matching pair.
            List<Portal> exitPortals = new List<Portal>();
            List<Portal> entryPortals = new List<Portal>();

            foreach (Portal portal in
                ComponentBase<BlockManager>.Instance.Portals)
                if (portal.portalColor == portalColor && portal != this)
                {
                    if (portal.exitOnly)
                        exitPortals.Add(portal);
                    else
                        entryPortals.Add(portal);
                }

            // First choice is to grab an exit-only portal.
            if (exitPortals.Count > 0)
                exitPortal = exitPortals[0];
            else if (entryPortals.Count > 0)
                // If there are no exit portals, fall back to 
                // a bi-directional portal.
                exitPortal = entryPortals[0];

            if (exitPortal != null)
            {
                // Get distance between this portal and the target portal
                portalDistance = (exitPortal.position - this.position).Length();

                // Set up virtual projection portals.
                Matrix inverseThis = Matrix.Invert(block.WorldMatrix);

                // Rotating 180 degrees about the Y axis around this pivot flips an entity to face
                // outward from the exit portal.
                Vector3 pivotThem = new Vector3(15, 0, 5);
                Matrix themTransform =
                    Matrix.CreateTranslation(-pivotThem) *
                    Matrix.CreateRotationY(MathHelper.Pi) *
                    Matrix.CreateTranslation(pivotThem);

                // The matrices read left to right: leave this portal's world space, turn around,
                // then enter the exit block's world space.
                portalTransform = inverseThis * themTransform * exitPortal.block.WorldMatrix;
            }
        }


        /// <summary>
        /// Contact event handler for the portal triggering volume.
        /// </summary>
        /// <param name="trigger">Trigger that had contact.</param>
        /// <param name="rigidBody">Rigidbody that made contact.</param>
        private void OnContact(Trigger trigger, RigidBody rigidBody)
        {
            Entity entity = rigidBody.Entity;

            // Can't port through this portal, bail.
            if (exitPortal == null || entity == null || !entity.IsInScene)
                return;

            // Only the server-side copy of an entity is ported, so clients do not teleport on
            // their own.
            if (entity.NetworkType != EntityNetworkType.Local)
                return;

            // All entities have port components, so this should always pass.
            PortalComponent portalComponent =
                entity.GetComponent<PortalComponent>();

            if (portalComponent != null && !portalComponent.InPortal)
            {
                // If we just exited this entity, bail.
                if (portalComponent.JustExitedPortal == this)
                {
                    // Reset this field so we can re-enter.
                    portalComponent.JustExitedPortal = null;
                    return;
                }

                // The game mode can veto an entry, for example to apply its own rules to certain
                // entities.
                if (ComponentBase<GameMode>.Instance.EntityEnterPortal(this, entity))
                    EntityEnter(entity);
            }
        }


        /// <summary>
        /// Register an entity's entrance into this portal.
        /// </summary>
        /// <param name="entity">The entering entity.</param>
        public void EntityEnter(Entity entity)
        {
            PortalComponent portalComponent = entity.GetComponent<PortalComponent>();

            if (portalComponent != null)
            {
                highlightTimer.PlayOnce();
                ComponentBase<SoundManager>.Instance.Play3DCue("Portal Out", position);
                portalComponent.EnterPortal(this);
                // A weak EntityReference is held so that destroyed entities drop out of the list
                // in Update.
                portalEntities.Add(new EntityReference<Entity>(entity));
            }
        }


        /// <summary>
        /// Register an entity's exit from this portal.
        /// </summary>
        /// <param name="entity">The exiting entity.</param>
        public void OnEntityExitPortal(Entity entity)
        {
            highlightTimer.PlayOnce();
            ComponentBase<SoundManager>.Instance.Play3DCue("Portal In", position);
            ComponentBase<GameMode>.Instance.EntityExitPortal(this, entity);
        }


        /// <summary>
        /// Draw debug information about this portal.
        /// </summary>
        public void DrawDebug()
        {
            if (exitPortal != null)
            {
                ComponentBase<DebugDraw>.Instance.DrawLine(
                    position, exitPortal.position, block.BlockColor);
            }
        }
    }
}
