using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// Used as a callback when a physics triggers now.
    /// </summary>
    /// <param name="trigger">The trigger that has contacts.</param>
    /// <param name="rigidBody">The rigid body that contacted the trigger.</param>
    public delegate void TriggerContactEventHandler(Trigger trigger, RigidBody rigidBody);

    /// <summary>
    /// Represents a trigger in the physics world.
    /// </summary>
    public class Trigger
    {
        /// <summary>
        /// Determines how the trigger reports it's collisions.
        /// </summary>
        [Flags]
        public enum Report
        {
            /// <summary>
            /// The contact handler is called when the two collidable objects enter into collision.
            /// </summary>
            TriggerOnEnter = 1,

            /// <summary>
            /// The contact handler is called when the two collidable objects are no longer in collision.
            /// </summary>
            TriggerOnLeave = 2,

            /// <summary>
            /// The contact handler is called frames that the objects are in contact.
            /// </summary>
            TriggerOnStay = 4
        }

        /// <summary>
        /// Creates a new trigger.
        /// </summary>
        public Trigger()
        {
        }

        /// <summary>
        /// Occurs when a contact occurs.
        /// </summary>
        public event TriggerContactEventHandler ContactEvent;

        /// <summary>
        /// Gets the collision shapes that compose the trigger.
        /// </summary>
        public List<ICollisionShape> Shapes
        {
            get { return shapes; }
        }

        /// <summary>
        /// Gets or sets the collision filter for this trigger.
        /// </summary>
        public CollisionFilter CollisionFilter
        {
            get { return collisionFilter; }
            set { collisionFilter = value; }
        }

        /// <summary>
        /// Gets or sets whether or not the trigger is running its collision checks.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { queuedEnabled = value; }
        }

        /// <summary>
        /// Gets or sets a user-specified tag.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Gets or sets how the four calls report their collisions.
        /// </summary>
        /// <remarks>This flag can alter the result of processing collision events and
        ///  send minimum information required for specific applications.</remarks>
        public Report ReportType
        {
            get { return reportType; }
            set { reportType = value; }
        }

        /// <summary>
        /// Gets whether or not the trigger has been added to a scene.
        /// </summary>
        public bool IsInScene
        {
            get { return isInScene; }
            internal set { isInScene = value; }
        }

        /// <summary>
        /// Gets or sets the position of the trigger.
        /// </summary>
        public Vector3 Position
        {
            get { return worldMatrix.Translation; }
            set { worldMatrix.Translation = value; }
        }

        /// <summary>
        /// Gets or sets the rotation of the trigger. Note that getting this property requires
        /// the creation of a Quaternion, so avoid calling it frequently.
        /// </summary>
        public Quaternion Rotation
        {
            get { return Quaternion.CreateFromRotationMatrix(worldMatrix); }
            set
            {
                Vector3 position = Position;

                Matrix.CreateFromQuaternion(ref value, out worldMatrix);

                worldMatrix.Translation = position;
            }
        }

        /// <summary>
        /// Gets or sets the world matrix of the trigger, which determines the position
        /// and orientation of the trigger.
        /// </summary>
        public Matrix WorldMatrix
        {
            get { return worldMatrix; }
            set { worldMatrix = value; }
        }

        /// <summary>
        /// Gets or sets an entity to be attached to the trigger, or null if there is no entity attached. The trigger's World
        /// matrix reflects the attached entity's WorldMatrix, and the trigger will contain a pointer to it that is accessible
        /// when the OnContact event is received.
        /// </summary>
        public Entity AttachedEntity
        {
            get { return attachedEntity.Target; }
            set { attachedEntity.Target = value; }
        }

        /// <summary>
        /// Invokes the contact callback.
        /// </summary>
        /// <remarks>This is automatically called by PhysicsManager.</remarks>
        public void OnContact(RigidBody rigidBody)
        {
            // A body whose entity has left the scene is not reported. A body with no entity at all
            // is always reported.
            if (ContactEvent != null)
            {
                // Ignore rigid body contacts with entities marked for deletion
                if (rigidBody.Entity == null || rigidBody.Entity.IsInScene)
                    ContactEvent(this, rigidBody);
            }
        }

        /// <summary>
        /// Resets the contact lists.
        /// </summary>
        public void Reset()
        {
            currentContacts.Clear();
            previousContacts.Clear();
        }

        /// <summary>
        /// Indicates that an intersection between the trigger and another rigid body was detected.
        /// </summary>
        /// <remarks>This is automatically called by PhysicsManager.</remarks>
        public void IntersectionDetected(RigidBody rigidBody)
        {
            // A body found twice in one step is stored twice, and it is then reported once for
            // each entry.
            currentContacts.Add(rigidBody);
        }

        /// <summary>
        /// Called after intersection detection has finished and collision callbacks are about to be called.
        /// </summary>
        public void Synchronize()
        {
            // Handle a queued disable
            if (enabled != queuedEnabled)
            {
                // Changes to Enabled only take effect here, so the Enabled getter keeps returning
                // the old value until the next Synchronize. Disabling also clears both contact
                // lists, so when the trigger is enabled again every body inside counts as a fresh
                // enter.
                enabled = queuedEnabled;

                if (!enabled)
                {
                    currentContacts.Clear();
                    previousContacts.Clear();
                }
            }

            // Update world matrix if attached to an entity
            if (attachedEntity.Target != null)
                worldMatrix = attachedEntity.Target.WorldMatrix;

            // Don't do anything if not enabled
            if (!enabled)
                return;

            foreach (var body in currentContacts)
            {
                // When Stay is set it wins over Enter for bodies still inside, so those bodies are
                // not reported twice in one step.
                if ((reportType & Report.TriggerOnStay) != 0)
                    OnContact(body);

                else if ((reportType & Report.TriggerOnEnter) != 0 &&
                    !previousContacts.Contains(body))
                    OnContact(body);
            }

            // Leave events go through the same ContactEvent as enter events, so the handler cannot
            // tell the two kinds apart.
            if ((reportType & Report.TriggerOnLeave) != 0)
            {
                foreach (var previousBody in previousContacts)
                {
                    if (!currentContacts.Contains(previousBody))
                        OnContact(previousBody);
                }
            }

            // Move newly-discovered contacts into the previous frame list
            Util.Swap<List<RigidBody>>(ref currentContacts, ref previousContacts);
            currentContacts.Clear();
        }

        private EntityReference<Entity> attachedEntity = new EntityReference<Entity>();
        private Matrix worldMatrix = Matrix.Identity;                   // World matrix for this object
        private List<ICollisionShape> shapes = new List<ICollisionShape>();// A list of shapes that compose this trigger.
        private List<RigidBody> currentContacts = new List<RigidBody>();// List of current contacts
        private List<RigidBody> previousContacts = new List<RigidBody>(); // List of contacts from the previous frame
        private bool queuedEnabled = true;                              // Queued enabled flag
        private bool enabled = true;                                    // True if this trigger should perform collision tests.
        private Report reportType = Report.TriggerOnEnter;              // How to report its collisions
        private CollisionFilter collisionFilter;
        private bool isInScene;
    }
}
