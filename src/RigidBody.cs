using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// Represents a rigid body in space, detailing it's physical properties such as
    /// mass, centre of mass, and angular moment, as well as general metadata such as
    /// velocity, angular velocity and the contained collision shapes.
    /// </summary>
    public class RigidBody
    {
        /// <summary>
        /// The collision shapes which exist in local space.
        /// </summary>
        private List<ICollisionShape> shapes = new List<ICollisionShape>();

        /// <summary>
        /// The world matrix for the rigid body.
        /// </summary>
        private Matrix worldMatrix = Matrix.Identity;

        /// <summary>
        /// The mass of the rigid body, in kilograms.
        /// </summary>
        private float mass = 1.0f;

        /// <summary>
        /// The inverse of the mass.
        /// </summary>
        private float inverseMass = 1.0f;

        /// <summary>
        /// The tensor matrix used to calculate the angular motion of the
        /// rigid body in local space.
        /// </summary>
        private Matrix localInertiaTensor = Matrix.Identity;

        /// <summary>
        /// The inverse of the local inertia frame.
        /// </summary>
        private Matrix inverseLocalInertia = Matrix.Identity;

        /// <summary>
        /// The centre of mass of the rigid body, in local coordinates.
        /// </summary>
        private Vector3 centreOfMass = Vector3.Zero;

        /// <summary>
        /// The velocity is metres per second.
        /// </summary>
        private Vector3 velocity;

        /// <summary>
        /// The angular velocity in radians per second.
        /// </summary>
        private Vector3 angularVelocity;

        /// <summary>
        /// The restitution (or "bounciness") factor used when calculating collisions
        /// against this rigid body.
        /// </summary>
        private float restitution = 0.8f;

        /// <summary>
        /// The static friction factor used when calculating collisions against this rigid
        /// body.
        /// </summary>
        private float staticFriction = 0.3f;

        /// <summary>
        /// The dynamic friction factor used when calculating collisions against this rigid
        /// body.
        /// </summary>
        private float dynamicFriction = 0.3f;

        /// <summary>
        /// Indicates if this body should collide with the level geometry.
        /// </summary>
        private bool collideWithGeometry = true;

        /// <summary>
        /// A filter that describes how this rigid body should respond with
        /// requests from the query events.
        /// </summary>
        private CollisionFilter contactNotificationFilter = new CollisionFilter();

        /// <summary>
        /// Indicates if this body should respond to gravity.
        /// </summary>
        private bool applyGravity = true;

        /// <summary>
        /// The external force that is being applied to the body.
        /// </summary>
        private Vector3 force;

        /// <summary>
        /// The owning entity.
        /// </summary>
        private Entity entity;

        /// <summary>
        /// The system group the rigid body belongs in.  This is used to indicate
        /// when two rigid bodies are in fact friends and shouldn't collide.
        /// </summary>
        private int systemGroup;

        /// <summary>
        /// The physical layer this rigid body is for calculating if it can and performed
        /// actual collisions / testing for collisions.
        /// </summary>
        private PhysicsLayer physicsLayer = PhysicsLayer.Dynamic;


        /// <summary>
        /// Indicates if the rigid body takes part in collisions and simulation.
        /// </summary>
        private bool enabled = true;







        /// <summary>
        /// When the position is changed, the following are mildly more
        /// involved to calculate, so we'll store them for later instead
        /// of calculating on demand.
        /// </summary>
        private Matrix worldInertiaTensor = Matrix.Identity;

        /// <summary>
        /// When recalculating the world transformation for the rigid body,
        /// we also need to calculate the world inverse inertia matrix and
        /// world centre of mass, which only change with the positional changes.
        /// </summary>
        private Matrix inverseWorldInertiaTensor = Matrix.Identity;

        /// <summary>
        /// The centre of mass in this frame.
        /// </summary>
        private Vector3 worldCentreOfMass;



        private Matrix inverseWorldMatrix = Matrix.Identity;


        private Vector3 lastContactNormal;


        ContactEventHandler contactEvent;

        /// <summary>
        /// Invoked when there is a contact event query.
        /// </summary>
        public event ContactEventHandler ContactEvent
        {
            add { contactEvent += value; }
            remove { contactEvent -= value; }
        }

        /// <summary>
        /// Gets an enumerable list of collision shapes.
        /// </summary>
        public List<ICollisionShape> Shapes
        {
            get { return shapes; }
        }

        /// <summary>
        /// Gets or sets the coefficient of restitution of the rigid body.  A value of 1.0 indicates
        /// an elastic collision (where the objects bounce off one another), whereas a value
        /// of 0.0 indicates an inelastic collision (where the object just smacks into one another).
        /// </summary>
        public float Restitution
        {
            get { return restitution; }
            set { restitution = value; }
        }

        /// <summary>
        /// Gets or sets the coefficient of (static) friction of the rigid body.  The higher the
        /// value, the more "grip" the rigid body has on another.
        /// </summary>
        public float StaticFriction
        {
            get { return staticFriction; }
            set { staticFriction = value; }
        }

        /// <summary>
        /// Gets or sets the coefficient of (dynamic) friction of the rigid body, i.e. the
        /// friction when the objects are sliding.
        /// </summary>
        public float DynamicFriction
        {
            get { return dynamicFriction; }
            set { dynamicFriction = value; }
        }

        /// <summary>
        /// The last contact normal of the body
        /// </summary>
        public Vector3 LastContactNormal
        {
            get { return lastContactNormal; }
            set { lastContactNormal = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating if this rigid body should collide with the
        /// level geometry, or should be a "ghostly" body that allows all objects to
        /// pass through.
        /// </summary>
        public bool CollideWithGeometry
        {
            get { return collideWithGeometry; }
            set { collideWithGeometry = value; }
        }

        /// <summary>
        /// Gets or sets a filter that describes how this rigid body should respond with
        /// requests from the query events.
        /// </summary>
        public CollisionFilter ContactNotificationFilter
        {
            get { return contactNotificationFilter; }
            set { contactNotificationFilter = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating if this rigid body should be applied with gravity
        /// during physics calculations.
        /// </summary>
        public bool ApplyGravity
        {
            get { return applyGravity; }
            set { applyGravity = value; }
        }

        /// <summary>
        /// Gets or sets the position of the rigid body.  If you set the position, it's
        /// important that you don't set the OffsetTransformation as well, since these both
        /// set parts of the same underlying world matrix.
        /// </summary>
        public Vector3 Position
        {
            get { return worldMatrix.Translation; }
            set { worldMatrix.Translation = value; CalculateWorldValues(); }
        }

        /// <summary>
        /// Gets or sets the rotation of the rigid body.  If you set the rotation, it's important
        /// to note that the orientation will be calculated in terms of a matrix, so any non-orthogonal
        /// values (such as skew) will be discarded.
        /// </summary>
        public Quaternion Rotation
        {
            get { return Quaternion.CreateFromRotationMatrix(worldMatrix); }
            set
            {
                // The world matrix doesn't contain a rotation field, so we need to create
                // one and store that back into the matrix.
                Matrix rotationMatrix;
                Vector3 position = this.Position;
                Matrix.CreateFromQuaternion(ref value, out rotationMatrix);
                worldMatrix = rotationMatrix;
                worldMatrix.Translation = position;

                CalculateWorldValues();
            }
        }

        /// <summary>
        /// Gets or sets the world matrix for the rigid body.  Setting the matrix overrides
        /// both position and rotation of the rigid body.
        /// </summary>
        public Matrix WorldMatrix
        {
            get { return worldMatrix; }
            set { worldMatrix = value; CalculateWorldValues(); }
        }

        /// <summary>
        /// Gets the inverse world matrix for the rigid body.
        /// </summary>
        public Matrix InverseWorldMatrix
        {
            get { return inverseWorldMatrix; }
        }

        /// <summary>
        /// Gets or sets the velocity of the rigid body, in metres per second.
        /// </summary>
        public Vector3 Velocity
        {
            get { return velocity; }
            set { velocity = value; }
        }

        /// <summary>
        /// Gets or sets the angular velocity of the rigid body, in radians per second.
        /// </summary>
        public Vector3 AngularVelocity
        {
            get { return angularVelocity; }
            set { angularVelocity = value; }
        }

        /// <summary>
        /// Gets or sets the entity that owns this rigid body.
        /// </summary>
        public Entity Entity
        {
            get { return entity; }
            set { entity = value; }
        }

        /// <summary>
        /// Gets or sets the system group that this rigid body belongs in, or zero if the body
        /// doesn't belong to a collision group.
        /// </summary>
        public int SystemGroup
        {
            get { return systemGroup; }
            set { systemGroup = value; }
        }

        /// <summary>
        /// Gets or sets the physics layer this rigid body is a member of.
        /// </summary>
        public PhysicsLayer PhysicsLayer
        {
            get { return physicsLayer; }
            set
            {
                if (physicsLayer != value)
                {
                    PhysicsManager.Instance.OnRigidBodyChangeLayer(this, physicsLayer, value);
                    physicsLayer = value;
                }
            }
        }

        /// <summary>
        /// Gets the position of the centre of mass for the rigid body, in the frame
        /// of the world.
        /// </summary>
        public Vector3 WorldCentreOfMass
        {
            get { return worldCentreOfMass; }
        }

        /// <summary>
        /// Gets or sets a value indicating if this rigid body is enabled or not.  When
        /// disabled the rigid body doesn't take part in any collisions or physics
        /// simulation.  Use this state to indicate when a body has been (temporarily)
        /// removed from the world.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        /// <summary>
        /// Returns the velocity of a point on the rigid body, in world space
        /// terms, relative to the rigid body's own space.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 point)
        {   
            // The velocity at a point is the linear velocity plus the angular velocity crossed
            // with the offset from the world centre of mass.
            return velocity + Vector3.Cross(angularVelocity, point - worldCentreOfMass);
        }

        /// <summary>
        /// Applies a directed impulse to the body at the given point.
        /// </summary>
        public void ApplyBodyWorldImpulse(Vector3 point, Vector3 impulse)
        {
            // Velocity
            velocity += inverseMass * impulse;

            // angular
            angularVelocity += Vector3.Transform(Vector3.Cross(point - worldCentreOfMass, impulse), inverseWorldInertiaTensor);
        }

        /// <summary>
        /// Gets the impulse denominator about a particular axis.
        /// </summary>
        private float GetImpulseDenominator(Vector3 point, Vector3 impulseAxis)
        {
            // This is the effective inverse mass along the axis, 1/m + n·((I⁻¹(r×n))×r). A unit
            // impulse along n changes the point velocity along n by this amount.
            Vector3 relativePosition = point - worldCentreOfMass;
            Vector3 relPosCrossImpulseAxis = Vector3.Cross(relativePosition, impulseAxis);
            Vector3 worldInertiaTimesCross = Vector3.Transform(relPosCrossImpulseAxis, inverseWorldInertiaTensor);
            Vector3 relPosCrossInvInertiaTimesCross = Vector3.Cross(worldInertiaTimesCross, relativePosition);
            return inverseMass + Vector3.Dot(impulseAxis, relPosCrossInvInertiaTimesCross);
        }

        /// <summary>
        /// Returns the amount of moment of inertia, around a particular axis.
        /// </summary>
        private float GetScalarInertia(Vector3 axis)
        {
            return Vector3.Dot(Vector3.Transform(axis, worldInertiaTensor), axis);
        }

        /// <summary>
        /// Calculates the kinetic energy of the rigid body.
        /// </summary>
        public float GetKineticEnergy()
        {
            // Linear consideration
            float linearKineticEnergy = 0.5f * mass * velocity.LengthSquared();

            // Angular consideration
            float angularKineticEnergy = 0.0f;
            // A near-zero angular speed is skipped, since dividing by it to get the axis would be
            // unstable.
            float magnitude = angularVelocity.Length();

            if (magnitude > 0.000001)
            {
                Vector3 axis = angularVelocity / magnitude;
                angularKineticEnergy = 0.5f * GetScalarInertia(axis) * magnitude * magnitude;
            }

            return linearKineticEnergy + angularKineticEnergy;
        }

        /// <summary>
        /// Calculates the potential energy of the rigid body.
        /// </summary>
        public float GetPotentialEnergy()
        {
            return mass * PhysicsManager.Gravity * worldCentreOfMass.Y;
        }

        /// <summary>
        /// Adds a collision shape to the rigid body, and recalculates any mass / inertia
        /// properties dependent upon such shapes.
        /// </summary>
        public void AddShape(ICollisionShape shape)
        {
            shapes.Add(shape);
            CalculateMassProperties();
        }

        /// <summary>
        /// Calculates the mass properties of the rigid body.  Call this method after
        /// adding or removing a collision shape.
        /// </summary>
        private void CalculateMassProperties()
        {
            // Reset properties
            mass = 0.0f;
            centreOfMass = Vector3.Zero;
            localInertiaTensor = new Matrix();

            // Calculate mass, (unweighted) centre of mass and inertia.
            float shapeMass;
            Vector3 shapeCentreOfMass;
            Matrix shapeInertiaTensor;
            foreach (ICollisionShape shape in shapes)
            {
                // Each shape is evaluated at a density of 1, so the body's mass is just the sum of
                // the shape masses.
                shape.GetMassProperties(1.0f, out shapeMass, out shapeCentreOfMass, out shapeInertiaTensor);
                mass += shapeMass;
                centreOfMass += shapeCentreOfMass * shapeMass;
                localInertiaTensor += shapeInertiaTensor;
            }

            // Finish calculations.
            centreOfMass /= mass;

            // Calculate the body inertia, but we need to fix as shape centre of mass
            // is in local space.
            Vector3 shapeLocalCoM;
            Matrix shapeTranslatedArmature;
            foreach (ICollisionShape shape in shapes)
            {
                shape.GetMassProperties(1.0f, out shapeMass, out shapeCentreOfMass, out shapeInertiaTensor);
                shapeLocalCoM = shapeCentreOfMass - centreOfMass;
                // Parallel-axis theorem: the shape's inertia is moved from its own centre of mass
                // to the body's, m(|d|²I − d⊗d).
                shapeTranslatedArmature = Matrix.Identity * shapeLocalCoM.LengthSquared() - Util.OuterProduct(shapeLocalCoM, shapeLocalCoM);
                shapeTranslatedArmature *= shapeMass;
                localInertiaTensor += shapeTranslatedArmature;
            }

            // Last minute fix-ups
            localInertiaTensor.M44 = 1.0f;
            inverseMass = 1.0f / mass;
            Matrix.Invert(ref localInertiaTensor, out inverseLocalInertia);
        }

        /// <summary>
        /// Updates the rigid body's physics.
        /// </summary>
        public void Update(TimeSpan elapsedTime)
        {
            float time = (float)elapsedTime.TotalSeconds;

            // Calculate the current forces being exerted
            // upon the rigid body.
            UpdateExternalForces();
            // Forces are recomputed before velocity is integrated, so a change to ApplyGravity
            // takes effect on the same step.
            UpdateVelocity(time);

            // Next up is the update to position/orientation as well
            // as updating bounding volumes.
            UpdatePosition(time);

            // If our object should collide with the world, update any collisions with the world as well as other
            // physics objects.
            if (collideWithGeometry)
            {
                HandleCollisions(time);
            }


            // Finally update any query events.
            ContactInfo info;
            RigidBody maybeBody;
            
            // The notification query runs only if the filter selects some layer and someone is
            // subscribed.
            if (contactNotificationFilter.LayerFlags != 0 && contactEvent != null && PhysicsManager.Instance.RigidBodyIntersection(this, contactNotificationFilter, out info, out maybeBody))
            {
                contactEvent(info, maybeBody);
            }
        }

        /// <summary>
        /// Updates the external forces that are exerting their influence on the rigid body.
        /// </summary>
        public void UpdateExternalForces()
        {
            if (applyGravity)
            {
                force = mass * PhysicsManager.Gravity * Vector3.Down;
            }
            else
            {
                force = Vector3.Zero;
            }
        }

        /// <summary>
        /// Updates the rigid body's velocity based off the current velocity and angular velocity,
        /// as well as any applied forces.
        /// </summary>
        public void UpdateVelocity(float elapsedTime)
        {
            // Update velocity with acceleration
            velocity += elapsedTime * inverseMass * force;
        }

        /// <summary>
        /// Updates the rigid body's position based off the current position, applied velocity,
        /// and applied angular velocity (applied to quaternions).  This also recalculates the
        /// transformation and bounding volumes for the rigid body.
        /// </summary>
        public void UpdatePosition(float elapsedTime)
        {
            // Take the angular velocity, convert to quaternion, and rotate.
            float magnitude = angularVelocity.Length();
            if (magnitude > 0.000001)
            {
                // The rotation is applied about the centre of mass rather than the origin:
                // translate it to the origin, rotate, then translate back.
                worldMatrix.Translation -= worldCentreOfMass;

                // Take the angular velocity, convert to quaternion, and rotate.
                Vector3 axis = angularVelocity / magnitude;
                // This uses the world centre of mass from the previous CalculateWorldValues; the
                // new one is recomputed below.
                worldMatrix *= Matrix.CreateFromAxisAngle(axis, magnitude * elapsedTime);

                worldMatrix.Translation += worldCentreOfMass;
            }

            // Move the body's position
            worldMatrix.Translation += elapsedTime * velocity;

            CalculateWorldValues();

            // Updates..
            GetKineticEnergy();
            GetPotentialEnergy();
        }

        /// <summary>
        /// Calculates the world values for the rigid body.
        /// 
        /// This includes the world inertia tensor and world-space frame for the
        /// centre of mass.
        /// </summary>
        private void CalculateWorldValues()
        {
            // Scrap out the translation
            Matrix localRotation = worldMatrix;
            // Only the rotation part is used to move the inertia tensors into world space. World
            // values depend on localInertiaTensor, so they are only correct once shapes are in
            // place.
            localRotation.Translation = Vector3.Zero;

            Matrix transposedLocalRotation = Matrix.Transpose(localRotation);

            // Calculate local world inertia tensor.
            worldInertiaTensor = transposedLocalRotation * localInertiaTensor * localRotation;

            // Calculate local world inverse inertia tensor.
            inverseWorldInertiaTensor = transposedLocalRotation * inverseLocalInertia * localRotation;

            // Set the centre of mass.
            worldCentreOfMass = Vector3.Transform(centreOfMass, worldMatrix);


            // Inverse world matrix
            Matrix.Invert(ref worldMatrix, out inverseWorldMatrix);

        }

        /// <summary>
        /// Detects collisions between the rigid body and the level geometry, and resolves them.
        /// </summary>
        public void HandleCollisions(float elapsedTime)
        {
            ContactInfo info;

            // This caps how many contacts are resolved per step, so that objects pressed against
            // each other cannot cause an endless loop.
            int maxCollisions = 5;

            RigidBody maybeBody;
            while (PhysicsManager.Instance.RigidBodyIntersection(this, new CollisionFilter(PhysicsLayerFlags.WorldDetail), out info, out maybeBody))
            {
                // Compute the velocity of the body along the normal..
                float separatingVelocity = 0.0f;
                Vector3 velocityAtContactPoint = GetPointVelocity(info.ContactPos);
                float contactVelocity = Vector3.Dot(velocityAtContactPoint, info.Normal);

                // An impulse is applied only when the point is moving into the surface; separating
                // contacts are only pushed out.
                if (contactVelocity < separatingVelocity)
                {
                    // The reflected normal speed is scaled by restitution. For example, −10 with
                    // 0.8 gives +8, a change of 18.
                    float newSepVelocity = -Restitution * contactVelocity;
                    float deltaVelocity = newSepVelocity - contactVelocity;

                    float impulseDenom = GetImpulseDenominator(info.ContactPos, info.Normal);

                    float normalImpulse = deltaVelocity / impulseDenom;
                    Vector3 impulse = normalImpulse * info.Normal;
                    ApplyBodyWorldImpulse(info.ContactPos, impulse);

                    // Now to calculate any friction values from this impulse

                    velocityAtContactPoint = GetPointVelocity(info.ContactPos);
                    Vector3 tangent = velocityAtContactPoint - Vector3.Dot(velocityAtContactPoint, info.Normal) * info.Normal;

                    float magnitude = tangent.Length();
                    if (magnitude > 0.000001f)
                    {
                        tangent = -tangent / magnitude;

                        impulseDenom = GetImpulseDenominator(info.ContactPos, tangent);

                        if (impulseDenom > 0.000001f)
                        {
                            float desiredTangentMag = magnitude / impulseDenom;

                            float frictionImpulseMag = StaticFriction * normalImpulse;
                            float tangentImpulseMag;

                            // If static friction can fully stop the sliding it does, using exactly
                            // the impulse that cancels the tangential speed. Otherwise dynamic
                            // friction applies.
                            if (frictionImpulseMag > desiredTangentMag)
                            {
                                tangentImpulseMag = desiredTangentMag;
                            }
                            else
                            {
                                tangentImpulseMag = DynamicFriction * normalImpulse;
                            }

                            tangent = tangent * tangentImpulseMag;
                            ApplyBodyWorldImpulse(info.ContactPos, tangent);
                        }
                    }
                }

                // Store the contact normal
                lastContactNormal = info.Normal;

                // Rectify the contact
                Position = Position + info.Normal * info.Depth;
                
                if (contactEvent != null)
                {
                    contactEvent(info, maybeBody);
                }

                if (--maxCollisions <= 0)
                    break;

                // Stop once the remaining penetration is negligible, so there is no need to run
                // the query again.
                if (info.Depth < (0.001f))
                   break;


            }
        }
    }
}
