/*
 * Couples an entity to a physics RigidBody that UpdateInThread advances separately from
 * Synchronize. Synchronize reconciles the two sides: for each state value, whichever side changed
 * since the last Synchronize wins. Contacts reported by the body are queued and only replayed
 * through ContactEvent inside Synchronize, so handlers run there and not during the body's update.
 * Initialize must run first, since every other member uses the body it creates.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace Sollevia
{
    class RigidBodyComponent : EntityComponent
    {
        #region Fields
        private RigidBody rigidBody;

        /// <summary>
        /// These hold the values last written to the entity, so Synchronize can tell whether game
        /// code changed the entity since then.
        /// </summary>
        private Vector3 prevPosition;
        private Quaternion prevRotation;
        private Vector3 prevVelocity;
        private Vector3 prevAngularVelocity;
        private Vector3 lastContactNormal;

        /// <summary>
        /// Enabled writes land here and take effect at the next Synchronize; until then the getter
        /// still returns the body's current state.
        /// </summary>
        private bool queuedEnabled = true;

        private List<CachedContact> contacts = new List<CachedContact>();

        public event ContactEventHandler ContactEvent;
        #endregion

        #region Properties
        public RigidBody RigidBody
        {
            get { return rigidBody; }
        }

        public bool Enabled
        {
            get { return rigidBody.Enabled; }
            set { queuedEnabled = value; }
        }

        public Vector3 LastContactNormal
        {
            get { return lastContactNormal; }
        }
        #endregion

        #region Initialization
        public override void Initialize()
        {
            rigidBody = new RigidBody();
            rigidBody.ContactEvent += new ContactEventHandler(OnContact);
            rigidBody.Entity = this.entity;
        }

        private void OnContact(ContactInfo contactInfo, RigidBody contactBody)
        {
            // Contacts are only stored here; handlers are invoked later from Synchronize.
            contacts.Add(new CachedContact { contactBody = contactBody, contactInfo = contactInfo });
        }

        public void OnEntityCreate()
        {
            // The body and the prev fields are set to the entity's state, so the next Synchronize
            // sees no entity change and takes the body's values.
            FitRigidBodyToEntity();
            lastContactNormal = Vector3.Zero;
            rigidBody.LastContactNormal = Vector3.Zero;
        }
        #endregion

        private void FitRigidBodyToEntity()
        {
            rigidBody.Position = entity.Position;
            prevPosition = entity.Position;
            rigidBody.Rotation = entity.Rotation;
            prevRotation = entity.Rotation;
            rigidBody.Velocity = entity.Velocity;
            prevVelocity = entity.Velocity;
            rigidBody.AngularVelocity = entity.AngularVelocity;
            prevAngularVelocity = entity.AngularVelocity;
        }

        /// <summary>
        /// Synchronize state data between the entity and the rigidbody.
        /// </summary>
        public void Synchronize()
        {
            // Set state on the rigidBody
            if (rigidBody.Enabled != queuedEnabled)
            {
                rigidBody.Enabled = queuedEnabled;
                if (!rigidBody.Enabled)
                {
                    // Disabling drops queued contacts, so none are reported after the body is
                    // turned off.
                    contacts.Clear();
                }
            }

            if (!rigidBody.Enabled)
            {
                return;
            }

            // If the entity was changed, as by a teleport, that value is pushed into the body;
            // otherwise the simulated value is copied back into the entity. The same rule follows
            // for rotation, velocity and angular velocity.
            if (entity.Position != prevPosition)
            {
                rigidBody.Position = entity.Position;
            }
            else
            {
                entity.Position = rigidBody.Position;
            }
            prevPosition = entity.Position;

            if (entity.Rotation != prevRotation)
            {
                rigidBody.Rotation = entity.Rotation;
            }
            else
            {
                entity.Rotation = rigidBody.Rotation;
            }
            prevRotation = entity.Rotation;

            if (entity.Velocity != prevVelocity)
            {
                rigidBody.Velocity = entity.Velocity;
            }
            else
            {
                entity.Velocity = rigidBody.Velocity;
            }
            prevVelocity = entity.Velocity;

            if (entity.AngularVelocity != prevAngularVelocity)
            {
                rigidBody.AngularVelocity = entity.AngularVelocity;
            }
            else
            {
                entity.AngularVelocity = rigidBody.AngularVelocity;
            }
            prevAngularVelocity = entity.AngularVelocity;

            lastContactNormal = rigidBody.LastContactNormal;

            // With no subscribers, queued contacts are simply discarded by the Clear below.
            if (ContactEvent != null)
            {
                foreach (CachedContact cache in contacts)
                {
                    ContactEvent(cache.contactInfo, cache.contactBody);
                }
            }
            contacts.Clear();
        }

        /// <summary>
        /// Update the rigid body in a different thread.
        /// </summary>
        public void UpdateInThread(TimeSpan elapsedTime)
        {
            if (rigidBody.Enabled)
            {
                rigidBody.Update(elapsedTime);
            }
        }
    }
}
