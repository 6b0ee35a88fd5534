/*
 * Runs the game's collision and query system: it keeps rigid bodies in per-layer lists, runs
 * queued ray, box, triangle and explosion queries, and tests triggers against bodies.
 * ThreadManager receives UpdateInThread as the worker update and Synchronize as its partner, and
 * the class state is split between them. Queries and trigger changes are only queued by callers.
 * Each CommandBuffer is advanced by UpdateInThread, and Synchronize applies trigger changes.
 * Several filtered lookups share one reused list from GetFilteredRigidBodies, so each loop over it
 * must end before the next lookup starts.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class PhysicsManager : ComponentBase<PhysicsManager>
    {
        public const float Gravity = 98f;

        CommandBuffer<RayIntersectQuery, RayIntersectResult> rayIntersectionQueries;
        CommandBuffer<BoxIntersectQuery, BoxIntersectResult> boxIntersectionQueries;
        CommandBuffer<TriangleIntersectQuery, TriangleIntersectResult> triangleIntersectionQueries;
        CommandBuffer<ExplosionQuery, ExplosionResult> explosionQueries;

        /// <summary>
        /// Three fixed bodies hold the static world shapes. They are registered in their layer
        /// lists in the constructor, and level loading only changes their shapes.
        /// </summary>
        RigidBody worldDetailRigidBody = new RigidBody();
        RigidBody worldSimpleRigidBody = new RigidBody();
        RigidBody invisibleWallsRigidBody = new RigidBody();

        /// <summary>
        /// Pool of triangle lists handed out to box-query results by GetTrianglesBuffer.
        /// trianglesBufferIndex counts how many lists were handed out since the last Synchronize.
        /// </summary>
        List<List<Triangle>> trianglesBuffer = new List<List<Triangle>>();
        int trianglesBufferIndex;
        /// <summary>
        /// Returns the live shape list of the world-detail body, not a copy, so changes made
        /// through it affect later queries.
        /// </summary>
        public List<ICollisionShape> WorldDetailCollisionShapes
        {
            get { return worldDetailRigidBody.Shapes; }
        }

        /// <summary>
        /// There is one list per physics layer, indexed by (int)PhysicsLayer. The layers must
        /// match the bits tested in GetFilteredRigidBodies.
        /// </summary>
        List<RigidBody>[] rigidBodies = new List<RigidBody>[(int)PhysicsLayer.Count];

        /// <summary>
        /// Exposes the internal per-layer array itself, so callers see and can change the same
        /// lists the queries read.
        /// </summary>
        public List<RigidBody>[] RigidBodies
        {
            get { return rigidBodies; }
        }

        List<Trigger> triggers = new List<Trigger>();
        /// <summary>
        /// Trigger adds and removes wait here until Synchronize, so the triggers list is not
        /// changed by AddTrigger or RemoveTrigger while ProcessTriggers is iterating it.
        /// </summary>
        Queue<Pair<Trigger, UpdateOperation>> queuedTriggers = new Queue<Pair<Trigger, UpdateOperation>>();

        public PhysicsManager()
        {
            loadingName = "Physics";

            // Every layer needs its list before any body can be added, including the three world
            // bodies just below.
            for (int i = 0; i < (int)PhysicsLayer.Count; i++)
            {
                rigidBodies[i] = new List<RigidBody>();
            }
            worldDetailRigidBody.PhysicsLayer = PhysicsLayer.WorldDetail;
            worldSimpleRigidBody.PhysicsLayer = PhysicsLayer.WorldSimple;
            invisibleWallsRigidBody.PhysicsLayer = PhysicsLayer.InvisibleWalls;
            rigidBodies[(int)worldDetailRigidBody.PhysicsLayer].Add(worldDetailRigidBody);
            rigidBodies[(int)worldSimpleRigidBody.PhysicsLayer].Add(worldSimpleRigidBody);
            rigidBodies[(int)invisibleWallsRigidBody.PhysicsLayer].Add(invisibleWallsRigidBody);
        }

        public override void Initialize()
        {
            base.Initialize();
            // Each CommandBuffer is given the method that turns one queued query into its result.
            // The Queue* methods feed these buffers.
            rayIntersectionQueries = new CommandBuffer<RayIntersectQuery, RayIntersectResult>(ProcessRayIntersections);
            boxIntersectionQueries = new CommandBuffer<BoxIntersectQuery, BoxIntersectResult>(ProcessBoxIntersections);
            triangleIntersectionQueries = new CommandBuffer<TriangleIntersectQuery, TriangleIntersectResult>(ProcessTriangleIntersections);
            explosionQueries = new CommandBuffer<ExplosionQuery, ExplosionResult>(ProcessExplosionQuery);

            // From here on, any entity with a RigidBodyComponent or CharacterControllerComponent
            // is registered in, or removed from, the layer list matching its body's current layer.
            EntityManager.Instance.EntityAdded += EntityAdded;
            EntityManager.Instance.EntityRemoved += EntityRemoved;

            // Reserve buffer space for triangles
            for (int i=0;i<10;i++)
            {
                List<Triangle> buffer = new List<Triangle>(200);
                trianglesBuffer.Add(buffer);
            }

            // Starts the worker with UpdateInThread as its update step and Synchronize as its sync
            // step.
            ThreadManager.Instance.CreateNewThread("Physics", (int)WorkerThreadIndex.Physics, UpdateInThread, Synchronize, 10);
        }

        public override IEnumerable<float> OnLoadLevel(ProgressReport progressReport)
        {
            // Reports progress 0, then 1 once the ground is added.
            yield return 0f;

            // A plane with normal +Y at distance 0 is the y = 0 ground, given to both the detail
            // and the simple world bodies.
            AddWorldDetailCollisionShape(new CollisionPlane(new Plane(Vector3.UnitY, 0f)));
            AddWorldSimpleCollisionShape(new CollisionPlane(new Plane(Vector3.UnitY, 0f)));

            yield return 1f;
        }

        public override void OnUnloadLevel()
        {
            // The world bodies keep their registration and only lose their shapes, so OnLoadLevel
            // can add fresh ones.
            worldDetailRigidBody.Shapes.Clear();
            worldSimpleRigidBody.Shapes.Clear();
            invisibleWallsRigidBody.Shapes.Clear();

            triggers.Clear();
            queuedTriggers.Clear();

            // Only the lists from Dynamic up to Count are emptied. Lists for layers below Dynamic
            // are left as they are.
            for (int i = (int)PhysicsLayer.Dynamic; i < (int)PhysicsLayer.Count; i++)
            {
                rigidBodies[i].Clear();
            }

            rayIntersectionQueries.Clear();
            boxIntersectionQueries.Clear();
            triangleIntersectionQueries.Clear();
            explosionQueries.Clear();
        }

        void EntityRemoved(Entity entity)
        {
            RigidBodyComponent rigidBodyComponent = entity.GetComponent<RigidBodyComponent>();
            if (rigidBodyComponent != null)
            {
                // The body is removed from the list of its current layer, so a layer change must
                // go through OnRigidBodyChangeLayer or this removal would search the wrong list.
                rigidBodies[(int)rigidBodyComponent.RigidBody.PhysicsLayer].Remove(rigidBodyComponent.RigidBody);
            }
            CharacterControllerComponent characterControllerComponent = entity.GetComponent<CharacterControllerComponent>();
            if (characterControllerComponent != null)
            {
                rigidBodies[(int)characterControllerComponent.RigidBody.PhysicsLayer].Remove(characterControllerComponent.RigidBody);
            }
        }

        void EntityAdded(Entity entity)
        {
            RigidBodyComponent rigidBodyComponent = entity.GetComponent<RigidBodyComponent>();
            if (rigidBodyComponent != null)
            {
                rigidBodies[(int)rigidBodyComponent.RigidBody.PhysicsLayer].Add(rigidBodyComponent.RigidBody);
            }
            CharacterControllerComponent characterControllerComponent = entity.GetComponent<CharacterControllerComponent>();
            if (characterControllerComponent != null)
            {
                rigidBodies[(int)characterControllerComponent.RigidBody.PhysicsLayer].Add(characterControllerComponent.RigidBody);
            }
        }

        /// <summary>
        /// A body is moved only if it was found in prevLayer, so a body that was never registered
        /// is not added by a layer change.
        /// </summary>
        public void OnRigidBodyChangeLayer(RigidBody rigidBody, PhysicsLayer prevLayer, PhysicsLayer newLayer)
        {
            if (rigidBodies[(int)prevLayer].Remove(rigidBody))
            {
                rigidBodies[(int)newLayer].Add(rigidBody);
            }
        }

        /// <summary>
        /// Runs the sync step in a fixed order: player components, rigid-body components, the four
        /// query buffers, then triggers.
        /// </summary>
        public void Synchronize()
        {
            // Player bits
            foreach (Player entity in EntityManager.Instance.PlayerEntities)
            {
                CharacterControllerComponent characterController = entity.GetComponent<CharacterControllerComponent>();
                if (characterController != null)
                {
                    characterController.Synchronize();
                }
                PlayerAimComponent playerAim = entity.GetComponent<PlayerAimComponent>();
                if (playerAim != null)
                {
                    playerAim.Synchronize();
                }
            }

            // Physics bits
            foreach (Entity entity in EntityManager.Instance.RigidBodyEntities)
            {
                entity.GetComponent<RigidBodyComponent>().Synchronize();
            }

            rayIntersectionQueries.Synchronize();
            boxIntersectionQueries.Synchronize();
            triangleIntersectionQueries.Synchronize();
            explosionQueries.Synchronize();

            SynchronizeTriggers();

            // Resetting the index lets the next cycle's box queries clear and refill the same
            // lists. A box result's triangle list therefore stays valid only until its slot is
            // handed out again.
            trianglesBufferIndex = 0;
        }

        /// <summary>
        /// Mirrors Synchronize: player components, then rigid bodies, then the pending queries are
        /// processed, and triggers are tested last.
        /// </summary>
        void UpdateInThread(TimeSpan elapsedTime)
        {
            // Player bits
            foreach (Player entity in EntityManager.Instance.PlayerEntities)
            {
                CharacterControllerComponent characterController = entity.GetComponent<CharacterControllerComponent>();
                if (characterController != null)
                {
                    characterController.UpdateInThread(elapsedTime);
                }
                PlayerAimComponent playerAim = entity.GetComponent<PlayerAimComponent>();
                if (playerAim != null)
                {
                    playerAim.UpdateInThread(elapsedTime);
                }
            }

            // Physics bits
            foreach (Entity entity in EntityManager.Instance.RigidBodyEntities)
            {
                entity.GetComponent<RigidBodyComponent>().UpdateInThread(elapsedTime);
            }

            rayIntersectionQueries.UpdateInThread();
            boxIntersectionQueries.UpdateInThread();
            triangleIntersectionQueries.UpdateInThread();
            explosionQueries.UpdateInThread();

            ProcessTriggers();
        }

        /// <summary>
        /// For each enabled trigger, every body passing its filter is tested shape by shape. The
        /// first intersecting shape stops the search, so a body is reported to a trigger at most
        /// once per update. The contact details are thrown away.
        /// </summary>
        void ProcessTriggers()
        {
            ContactInfo contactInfo;
            foreach (Trigger trigger in triggers)
            {
                if (trigger.Enabled == false)
                {
                    continue;
                }
                // This is the shared list from GetFilteredRigidBodies. It must not be replaced by
                // another filtered lookup while this loop is running.
                IEnumerable<RigidBody> filteredRigidBodies = GetFilteredRigidBodies(trigger.CollisionFilter);
                foreach (RigidBody rigidBody in filteredRigidBodies)
                {
                    bool intersectionDetected = false;
                    foreach (ICollisionShape shape in trigger.Shapes)
                    {
                        if (shape.GetIntersection(trigger.WorldMatrix, rigidBody, out contactInfo))
                        {
                            intersectionDetected = true;
                            break;
                        }
                    }
                    if (intersectionDetected)
                    {
                        trigger.IntersectionDetected(rigidBody);
                    }
                }
            }
        }

        void SynchronizeTriggers()
        {
            AddRemoveQueuedTriggers();
            foreach (Trigger trigger in triggers)
            {
                trigger.Synchronize();
            }
        }

        /// <summary>
        /// Queued changes are applied in order, and each trigger is reset first. If a trigger is
        /// added and then removed before the same Synchronize, it ends up removed.
        /// </summary>
        void AddRemoveQueuedTriggers()
        {
            while(queuedTriggers.Count > 0)
            {
                Pair<Trigger, UpdateOperation> queuedTrigger = queuedTriggers.Dequeue();
                queuedTrigger.First.Reset();
                if (queuedTrigger.Second == UpdateOperation.Add)
                {
                    triggers.Add(queuedTrigger.First);
                }
                else if (queuedTrigger.Second == UpdateOperation.Remove)
                {
                    triggers.Remove(queuedTrigger.First);
                }
            }
        }

        /// <summary>
        /// Queues a ray query. userData and the callback travel inside the query so they can be
        /// matched to its RayIntersectResult.
        /// </summary>
        public void QueueRayIntersectionQuery(
            Ray ray,
            float maxDist,
            CollisionFilter collisionFilter,
            int userData,
            OutputCallback<RayIntersectResult> callback)
        {
            RayIntersectQuery query = new RayIntersectQuery
            {
                ray = ray,
                maxDist = maxDist,
                userData = userData,
                callback = callback,
                collisionFilter = collisionFilter,
            };
            rayIntersectionQueries.Enqueue(query);
        }

        /// <summary>
        /// Box queries take no collision filter. ProcessBoxIntersections only looks at world-detail
        /// meshes and the ground.
        /// </summary>
        public void QueueBoxIntersectionQuery(
            BoundingBox box,
            int userData,
            OutputCallback<BoxIntersectResult> callback)
        {
            BoxIntersectQuery query = new BoxIntersectQuery
            {
                box = box,
                userData = userData,
                callback = callback,
            };
            boxIntersectionQueries.Enqueue(query);
        }

        /// <summary>
        /// The result reports the deepest contact between the triangle and any sphere or capsule
        /// shape of the filtered bodies.
        /// </summary>
        public void QueueTriangleIntersectionQuery(
            Triangle triangle,
            CollisionFilter collisionFilter,
            OutputCallback<TriangleIntersectResult> callback)
        {
            TriangleIntersectQuery query = new TriangleIntersectQuery
            {
                triangle = triangle,
                collisionFilter = collisionFilter,
                callback = callback,
            };
            triangleIntersectionQueries.Enqueue(query);
        }

        /// <summary>
        /// The result lists the filtered bodies whose centre of mass is inside the radius and not
        /// hidden behind world-detail geometry.
        /// </summary>
        public void QueueExplosionQuery(
            Vector3 position,
            float radius,
            CollisionFilter collisionFilter,
            OutputCallback<ExplosionResult> callback)
        {
            ExplosionQuery query = new ExplosionQuery
            {
                position = position,
                radius = radius,
                collisionFilter = collisionFilter,
                callback = callback,
            };
            explosionQueries.Enqueue(query);
        }

        /// <summary>
        /// Wraps RayCast for the command buffer. A miss sets hitDist to null, hitNormal to zero and
        /// hitBody to null, so callers test hitDist for a hit.
        /// </summary>
        RayIntersectResult ProcessRayIntersections(RayIntersectQuery input)
        {
            RayIntersectResult result = new RayIntersectResult { input = input };
            float hitDist;
            Vector3 hitNormal;
            RigidBody hitBody;

            if (RayCast(input.ray, input.maxDist, input.collisionFilter, out hitDist, out hitNormal, out hitBody))
            {
                result.hitDist = hitDist;
                result.hitNormal = hitNormal;
                result.hitBody = hitBody;
            }
            else
            {
                result.hitDist = null;
                result.hitNormal = Vector3.Zero;
                result.hitBody = null;
            }

            return result;
        }

        /// <summary>
        /// Gathers triangles near a box from the world-detail collision meshes. Each mesh's
        /// quadtree gives candidates, and each candidate is then checked against its own bounding
        /// box. The triangles go into a pooled list taken from GetTrianglesBuffer.
        /// </summary>
        BoxIntersectResult ProcessBoxIntersections(BoxIntersectQuery input)
        {
            BoxIntersectResult result = new BoxIntersectResult { input = input };
            result.triangles = GetTrianglesBuffer();

            // Test agains all collision meshes in the world
            foreach (ICollisionShape shape in worldDetailRigidBody.Shapes)
            {
                CollisionMesh mesh = shape as CollisionMesh;
                if (mesh != null)
                {
                    Quadtree quadtree = mesh.Quadtree;
                    // GetIntersectingTriangles fills the quadtree's IntersectingTriangles with
                    // indices into its Triangles list. These are only coarse candidates, so the
                    // bounding-box check below removes triangles outside the box.
                    quadtree.GetIntersectingTriangles(input.box);
                    foreach (int triangleIndex in quadtree.IntersectingTriangles)
                    {
                        Triangle triangle = quadtree.Triangles[triangleIndex];

                        if (triangle.GetTriangleBoundingBox().Intersects(input.box))
                        {
                            result.triangles.Add(triangle);
                        }
                    }
                }
            }

            // Add ground triangles, because we do not bother to add them to the quadtree.
            if (input.box.Min.Y <= 0f && input.box.Max.Y >= 0f)
            {
                BoundingBox groundBox = input.box;
                // The box is grown with Util.Inflate before the ground quad is built, so the
                // quad's X/Z extent comes from the grown box.
                Util.Inflate(ref groundBox, 10f);

                Vector3 p1 = new Vector3(groundBox.Min.X, 0f, groundBox.Min.Z);
                Vector3 p2 = new Vector3(groundBox.Min.X, 0f, groundBox.Max.Z);
                Vector3 p3 = new Vector3(groundBox.Max.X, 0f, groundBox.Max.Z);
                Vector3 p4 = new Vector3(groundBox.Max.X, 0f, groundBox.Min.Z);

                // The two triangles p1-p2-p3 and p1-p3-p4 split the rectangle at y = 0 along its
                // diagonal from p1 to p3.
                Triangle triangle1 = new Triangle(p1, p2, p3);
                Triangle triangle2 = new Triangle(p1, p3, p4);

                result.triangles.Add(triangle1);
                result.triangles.Add(triangle2);
            }
            return result;
        }

        /// <summary>
        /// Tests the query triangle only against capsule and sphere shapes. Each shape is rebuilt
        /// in world space with its body's WorldMatrix before testing. If nothing intersects,
        /// hitBody stays null and contactInfo stays at its starting value.
        /// </summary>
        TriangleIntersectResult ProcessTriangleIntersections(TriangleIntersectQuery input)
        {
            TriangleIntersectResult result = new TriangleIntersectResult { input = input };
            float depth;
            Vector3 normal;
            Vector3 contactPos;

            List<RigidBody> filteredRigidBodies = GetFilteredRigidBodies(input.collisionFilter);
            foreach (RigidBody rigidBody in filteredRigidBodies)
            {
                foreach (ICollisionShape shape in rigidBody.Shapes)
                {
                    if (shape is CollisionCapsule)
                    {
                        CollisionCapsule capsule = new CollisionCapsule((CollisionCapsule)shape, rigidBody.WorldMatrix);
                        if (Intersection.TriangleCapsuleIntesection(input.triangle, capsule, out depth, out normal, out contactPos))
                        {
                            // A contact replaces the current one only if it is strictly deeper, so
                            // the deepest contact across all bodies wins and a tie keeps the
                            // earlier one.
                            if (depth > result.contactInfo.Depth)
                            {
                                result.contactInfo.Depth = depth;
                                result.contactInfo.Normal = normal;
                                result.contactInfo.ContactPos = contactPos;
                                result.hitBody = rigidBody;
                            }
                        }
                    }
                    else if (shape is CollisionSphere)
                    {
                        CollisionSphere sphere = new CollisionSphere((CollisionSphere)shape, rigidBody.WorldMatrix);
                        if (Intersection.TriangleSphereIntesection(input.triangle, sphere, out depth, out normal, out contactPos))
                        {
                            if (depth > result.contactInfo.Depth)
                            {
                                result.contactInfo.Depth = depth;
                                result.contactInfo.Normal = normal;
                                result.contactInfo.ContactPos = contactPos;
                                result.hitBody = rigidBody;
                            }
                        }
                    }
                }
            }
            return result;
        }

        ExplosionResult ProcessExplosionQuery(ExplosionQuery input)
        {
            // This shared list holds the candidates while the query runs. The result gets its own
            // copy of it, so a later explosion query does not change it.
            cachedExplosionRigidBodies.Clear();
            // Comparing squared lengths avoids a square root per body. For radius 5, radiusSquared
            // is 25: a body 4 away (16) is kept, and one exactly 5 away (25) is not.
            float radiusSquared = input.radius * input.radius;

            List<RigidBody> filteredRigidBodies = GetFilteredRigidBodies(input.collisionFilter);

            // Do an initial broad-phase that will cull bodies outside explosion radius
            foreach (RigidBody rigidBody in filteredRigidBodies)
            {
                Vector3 delta = rigidBody.WorldCentreOfMass - input.position;
                float distSquared = delta.LengthSquared();
                if (distSquared < radiusSquared)
                {
                    cachedExplosionRigidBodies.Add(rigidBody);
                }
            }

            // Do a line-cast to check if any of the rigid-bodies are obscured by the world, and discard these ones
            Vector3 direction;
            // Step the index back after a removal so no entry is skipped
            for (int i=0;i<cachedExplosionRigidBodies.Count;i++)
            {
                RigidBody rigidBody = cachedExplosionRigidBodies[i];
                direction = rigidBody.WorldCentreOfMass - input.position;
                float distance = direction.Length();
                // A body within 0.001 of the blast centre has no usable direction, so it skips the
                // line-cast and stays in the list.
                if (distance > 0.001)
                {
                    direction /= distance;
                    Ray ray = new Ray(input.position, direction);

                    float hitDist;
                    Vector3 hitNormal;
                    RigidBody hitBody;
                    // The cast length equals the distance to the body and only WorldDetail is
                    // tested. So only world geometry between the blast and the body's centre hides
                    // it, and other bodies do not.
                    if (RayCast(ray, distance, new CollisionFilter(PhysicsLayerFlags.WorldDetail), out hitDist, out hitNormal, out hitBody))
                    {
                        cachedExplosionRigidBodies.RemoveAt(i);
                        i--;
                    }
                }
            }

            // Create a result struct
            ExplosionResult result = new ExplosionResult();
            result.input = input;
            result.hitBodies = new List<RigidBody>(cachedExplosionRigidBodies);
            return result;
        }

        /// <summary>
        /// Calls made while the game is Unloading are ignored. Otherwise IsInScene is set at once,
        /// but the trigger joins the list only at the next Synchronize.
        /// </summary>
        public void AddTrigger(Trigger trigger)
        {
            if (Game.Instance.GameState != GameState.Unloading)
            {
                trigger.IsInScene = true;
                queuedTriggers.Enqueue(new Pair<Trigger, UpdateOperation>(trigger, UpdateOperation.Add));
            }
        }

        /// <summary>
        /// Same rules as AddTrigger: nothing happens while Unloading, and the removal takes effect
        /// at the next Synchronize.
        /// </summary>
        public void RemoveTrigger(Trigger trigger)
        {
            if (Game.Instance.GameState != GameState.Unloading)
            {
                trigger.IsInScene = false;
                queuedTriggers.Enqueue(new Pair<Trigger, UpdateOperation>(trigger, UpdateOperation.Remove));
            }
        }

        /// <summary>
        /// Draws sphere, capsule and box shapes as lines after moving each one by transform. Other
        /// shape types in the list are skipped.
        /// </summary>
        public void DrawBodyDebug(Camera camera, List<ICollisionShape> shapes, Matrix transform, Color color)
        {
            DebugDraw.Instance.Begin3D(PrimitiveType.LineList, camera);
            for (int i = 0; i < shapes.Count; i++)
            {
                if (shapes[i] is CollisionSphere)
                {
                    CollisionSphere sphere = new CollisionSphere((CollisionSphere)shapes[i], transform);
                    DebugDraw.Instance.DrawSphere(sphere.Position, sphere.Radius, color);
                }
                else if (shapes[i] is CollisionCapsule)
                {
                    CollisionCapsule capsule = new CollisionCapsule((CollisionCapsule)shapes[i], transform);
                    DebugDraw.Instance.DrawCapsule(capsule.P1, capsule.P2, capsule.Radius, color);
                }
                else if (shapes[i] is CollisionBox)
                {
                    CollisionBox box = new CollisionBox((CollisionBox)shapes[i], transform);
                    DebugDraw.Instance.DrawBox(box.Position, box.SideLengths, box.Rotation, color);
                }
            }
            DebugDraw.Instance.End();
        }

        void DrawWorldMesh(Camera camera, List<ICollisionShape> shapes)
        {
            // The triangle pass uses the wireframe rasterizer state, and the default state is
            // restored before the normal lines are drawn.
            Game.Instance.GraphicsDevice.RasterizerState = Util.WireframeRasterizerState;
            // Draw solid triangles
            DebugDraw.Instance.Begin3D(PrimitiveType.TriangleList, camera);
            foreach (ICollisionShape shape in shapes)
            {
                CollisionMesh mesh = shape as CollisionMesh;
                if (mesh != null)
                {
                    foreach (Triangle triangle in mesh.Quadtree.Triangles)
                    {
                        DebugDraw.Instance.DrawTriangle(triangle.P1, triangle.P2, triangle.P3, Color.White);
                    }
                }
            }
            DebugDraw.Instance.End();

            Game.Instance.GraphicsDevice.RasterizerState = Util.DefaultRasterizerState;
            // Draw triangle normals
            DebugDraw.Instance.Begin3D(PrimitiveType.LineList, camera);
            foreach (ICollisionShape shape in shapes)
            {
                CollisionMesh mesh = shape as CollisionMesh;
                if (mesh != null)
                {
                    foreach (Triangle triangle in mesh.Quadtree.Triangles)
                    {
                        DebugDraw.Instance.DrawLine(triangle.Centre, triangle.Centre + triangle.Normal * 3.0f, Color.Green);
                    }
                }
            }
            DebugDraw.Instance.End();
        }

        void DrawTriggers(Camera camera)
        {
            Color color;
            foreach (Trigger trigger in triggers)
            {
                // Enabled triggers draw pink and disabled ones draw purple.
                color = Color.Pink;
                if (trigger.Enabled == false)
                {
                    color = Color.Purple;
                }
                DrawBodyDebug(camera, trigger.Shapes, trigger.WorldMatrix, color);
            }
        }

        /// <summary>
        /// With Conditional("DEBUG"), calls to this method are removed from builds that do not
        /// define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public void DrawDebug(Camera camera)
        {
        }

        public void AddWorldDetailCollisionShape(ICollisionShape shape)
        {
            worldDetailRigidBody.Shapes.Add(shape);
        }

        public void AddWorldSimpleCollisionShape(ICollisionShape shape)
        {
            worldSimpleRigidBody.Shapes.Add(shape);
        }

        public void AddInvisibleWallsCollisionShape(ICollisionShape shape)
        {
            invisibleWallsRigidBody.Shapes.Add(shape);
        }

        /// <summary>
        /// Hands out the next pooled list and clears it. When the pool runs out, a new list is
        /// created and kept. For example, a twelfth box query in one cycle grows the pool from ten
        /// to twelve lists, and they stay available in later cycles.
        /// </summary>
        List<Triangle> GetTrianglesBuffer()
        {
            List<Triangle> triangles;
            if (trianglesBuffer.Count > trianglesBufferIndex)
            {
                triangles = trianglesBuffer[trianglesBufferIndex];
                triangles.Clear();
            }
            else
            {
                triangles = new List<Triangle>();
                trianglesBuffer.Add(triangles);
            }
            trianglesBufferIndex++;
            return triangles;
        }

        /// <summary>
        /// Both lists are reused on every call to save allocations. cachedFilteredRigidBodies is
        /// the return value of GetFilteredRigidBodies and is overwritten by its next call.
        /// </summary>
        List<RigidBody> cachedFilteredRigidBodies = new List<RigidBody>();
        List<RigidBody> cachedExplosionRigidBodies = new List<RigidBody>();

        /// <summary>
        /// Ray casts to find the first distance along a ray that we intersect with any world geometry.
        /// The ray should be specified in world space, the returned normal will be in world space too.
        /// </summary>
        public bool RayCast(Ray ray, float maxDist, CollisionFilter collisionFilter, out float hitDist, out Vector3 normal, out RigidBody hitBody)
        {
            // Starts at infinity so the first hit always counts. Afterwards, a hit replaces the
            // closest only when it is strictly nearer.
            float closestHitDist = float.PositiveInfinity;
            Vector3 closestHitNormal = Vector3.Zero;
            RigidBody closestHitBody = null;

            IEnumerable<RigidBody> filteredRigidBodies = GetFilteredRigidBodies(collisionFilter);
            foreach (RigidBody rigidBody in filteredRigidBodies)
            {
                // Transform the ray into object space
                Ray localRay;
                // The ray is moved into each body's local space with InverseWorldMatrix, so shapes
                // are tested in their own coordinates. maxDist is passed through unchanged.
                localRay.Direction = Vector3.TransformNormal(ray.Direction, rigidBody.InverseWorldMatrix);
                localRay.Position = Vector3.Transform(ray.Position, rigidBody.InverseWorldMatrix);

                foreach (ICollisionShape shape in rigidBody.Shapes)
                {
                    if (shape.RayCast(localRay, maxDist, out hitDist, out normal))
                    {
                        if (hitDist < closestHitDist)
                        {
                            closestHitDist = hitDist;
                            // Only the normal is taken back to world space, using the body's
                            // WorldMatrix. hitDist is kept as the shape returned it.
                            closestHitNormal = Vector3.TransformNormal(normal, rigidBody.WorldMatrix);
                            closestHitBody = rigidBody;
                        }
                    }
                }
            }

            if (closestHitDist < float.PositiveInfinity)
            {
                hitDist = closestHitDist;
                normal = closestHitNormal;
                hitBody = closestHitBody;
                return true;
            }

            // On a miss, the out values are zero and null and the method returns false.
            hitDist = 0f;
            normal = Vector3.Zero;
            hitBody = null;
            return false;
        }

        /// <summary>
        /// Finds the deepest contact between rigidBody and any other filtered body, skipping
        /// rigidBody itself. Each of the other body's shapes tests against rigidBody through
        /// GetIntersection with the other body's WorldMatrix. It returns true only if the deepest
        /// depth found is above 0, and contactBody is null when nothing was deeper than the
        /// starting ContactInfo.
        /// </summary>
        public bool RigidBodyIntersection(RigidBody rigidBody, CollisionFilter collisionFilter, out ContactInfo contactInfo, out RigidBody contactBody)
        {
            ContactInfo bestContactInfo = new ContactInfo();
            contactBody = null;

            IEnumerable<RigidBody> filteredRigidBodies = GetFilteredRigidBodies(collisionFilter);
            foreach (RigidBody otherRigidBody in filteredRigidBodies)
            {
                if (rigidBody != otherRigidBody)
                {
                    foreach (ICollisionShape shapeB in otherRigidBody.Shapes)
                    {
                        if (shapeB.GetIntersection(otherRigidBody.WorldMatrix, rigidBody, out contactInfo))
                        {
                            if (contactInfo.Depth > bestContactInfo.Depth)
                            {
                                bestContactInfo = contactInfo;
                                contactBody = otherRigidBody;
                            }
                        }
                    }
                }
            }
            contactInfo = bestContactInfo;
            return contactInfo.Depth > 0f;
        }

        /// <summary>
        /// Bit i of LayerFlags selects layer i. For example, a flags value of 5 (bits 0 and 2)
        /// collects layers 0 and 2. Disabled bodies are skipped, and so are bodies whose
        /// SystemGroup matches a non-zero ExcludedSystemGroup. An ExcludedSystemGroup of 0 excludes
        /// nothing.
        /// </summary>
        List<RigidBody> GetFilteredRigidBodies(CollisionFilter collisionFilter)
        {
            cachedFilteredRigidBodies.Clear();
            for (int i = 0; i < (int)PhysicsLayer.Count; i++)
            {
                if ((1 << i & (int)collisionFilter.LayerFlags) != 0)
                {
                    foreach (RigidBody rigidBody in rigidBodies[i])
                    {
                        if (collisionFilter.ExcludedSystemGroup != 0)
                        {
                            if (collisionFilter.ExcludedSystemGroup == rigidBody.SystemGroup)
                            {
                                continue;
                            }
                        }
                        if (rigidBody.Enabled)
                        {
                            cachedFilteredRigidBodies.Add(rigidBody);
                        }
                    }
                }
            }
            // The same list instance is returned every time, so the caller must finish with it
            // before any other filtered lookup, including one made through RayCast.
            return cachedFilteredRigidBodies;
        }
    }
}
