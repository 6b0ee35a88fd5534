using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Sollevia;
using Xunit;

namespace Sollevia.Tests
{
    public class EngineTests
    {
        const float Tolerance = 1e-3f;

        // The game's components are singletons (the last one made is Instance); a test that makes
        // its own puts the previous ones back when it is done.
        sealed class OwnComponents : IDisposable
        {
            readonly List<KeyValuePair<FieldInfo, object>> saved = new List<KeyValuePair<FieldInfo, object>>();

            public OwnComponents(params Type[] types)
            {
                foreach (Type type in types)
                {
                    FieldInfo instance = typeof(ComponentBase<>).MakeGenericType(type).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
                    saved.Add(new KeyValuePair<FieldInfo, object>(instance, instance.GetValue(null)));
                }
            }

            public void Dispose()
            {
                foreach (KeyValuePair<FieldInfo, object> pair in saved)
                    pair.Key.SetValue(null, pair.Value);
            }
        }

        // A quad as two triangles facing the side from which a, b, c, d run counter-clockwise.
        static void AddQuad(List<Triangle> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            triangles.Add(new Triangle(a, b, c));
            triangles.Add(new Triangle(a, c, d));
        }

        // A 100 x 100 floor at y = 0 facing up, in 10 x 10 cells (enough to split the quadtree),
        // and a ceiling at y = 10 facing down over x, z in 40..60.
        static CollisionMesh FloorAndCeiling()
        {
            var triangles = new List<Triangle>();
            for (int x = 0; x < 100; x += 10)
                for (int z = 0; z < 100; z += 10)
                    AddQuad(triangles, new Vector3(x, 0, z), new Vector3(x, 0, z + 10), new Vector3(x + 10, 0, z + 10), new Vector3(x + 10, 0, z));
            AddQuad(triangles, new Vector3(40, 10, 40), new Vector3(60, 10, 40), new Vector3(60, 10, 60), new Vector3(40, 10, 60));
            return CollisionMesh.CreateFromTriangles(triangles);
        }

        static void AssertVector(Vector3 expected, Vector3 actual)
        {
            Assert.True(Vector3.Distance(expected, actual) < Tolerance, $"expected {expected}, got {actual}");
        }

        static RigidBody Body(ICollisionShape shape, Vector3 position)
        {
            var body = new RigidBody();
            body.AddShape(shape);
            body.Position = position;
            return body;
        }

        [Fact]
        public void RayCastsHitTheNearestFrontFace()
        {
            CollisionMesh mesh = FloorAndCeiling();
            float hitDist;
            Vector3 normal;

            // From between floor and ceiling: down hits the floor, up hits the ceiling.
            Assert.True(mesh.RayCast(new Ray(new Vector3(55, 5, 55), Vector3.Down), 100, out hitDist, out normal));
            Assert.Equal(5, hitDist, 3);
            AssertVector(Vector3.Up, normal);
            Assert.True(mesh.RayCast(new Ray(new Vector3(55, 5, 55), Vector3.Up), 100, out hitDist, out normal));
            Assert.Equal(5, hitDist, 3);
            AssertVector(Vector3.Down, normal);

            // From above, the ray passes the back of the ceiling and stops on the floor; a short
            // one stops nowhere.
            Assert.True(mesh.RayCast(new Ray(new Vector3(55, 20, 55), Vector3.Down), 100, out hitDist, out normal));
            Assert.Equal(20, hitDist, 3);
            Assert.False(mesh.RayCast(new Ray(new Vector3(55, 20, 55), Vector3.Down), 19, out hitDist, out normal));

            // Box: the min-corner box (0,0,0)-(2,2,2), entered through its -X face.
            ICollisionShape box = new CollisionBox(new BoundingBox(Vector3.Zero, new Vector3(2)));
            Assert.True(box.RayCast(new Ray(new Vector3(-5, 1, 1), Vector3.UnitX), 10, out hitDist, out normal));
            Assert.Equal(5, hitDist, 3);
            AssertVector(-Vector3.UnitX, normal);
            Assert.False(box.RayCast(new Ray(new Vector3(-5, 3, 1), Vector3.UnitX), 10, out hitDist, out normal));

            // The same box turned a quarter about Y around its corner spans x 0..2, z -2..0.
            ICollisionShape turned = new CollisionBox(Vector3.Zero, new Vector3(2), Quaternion.CreateFromAxisAngle(Vector3.Up, MathHelper.PiOver2));
            Assert.True(turned.RayCast(new Ray(new Vector3(1, 1, 5), -Vector3.UnitZ), 10, out hitDist, out normal));
            Assert.Equal(5, hitDist, 3);
            AssertVector(Vector3.UnitZ, normal);

            // Capsule: the side and an end cap.
            ICollisionShape capsule = new CollisionCapsule(Vector3.Zero, new Vector3(0, 4, 0), 1);
            Assert.True(capsule.RayCast(new Ray(new Vector3(-10, 2, 0), Vector3.UnitX), 20, out hitDist, out normal));
            Assert.Equal(9, hitDist, 3);
            AssertVector(-Vector3.UnitX, normal);
            Assert.True(capsule.RayCast(new Ray(new Vector3(0, 10, 0), Vector3.Down), 20, out hitDist, out normal));
            Assert.Equal(5, hitDist, 3);
            AssertVector(Vector3.Up, normal);
        }

        [Fact]
        public void QuadtreeQueriesReportEachCandidateOnce()
        {
            Quadtree quadtree = FloorAndCeiling().Quadtree;

            // A box inside floor cell (50, 50) finds its two triangles; a box on the cell's edges
            // also touches the eight cells around it, whose triangles sit in several leaves.
            quadtree.GetIntersectingTriangles(new BoundingBox(new Vector3(51, -1, 51), new Vector3(59, 1, 59)));
            Assert.Equal(2, quadtree.IntersectingTriangles.Count);
            quadtree.GetIntersectingTriangles(new BoundingBox(new Vector3(50, -1, 50), new Vector3(60, 1, 60)));
            Assert.Equal(18, quadtree.IntersectingTriangles.Count);
            Assert.Equal(quadtree.IntersectingTriangles.Count, new HashSet<int>(quadtree.IntersectingTriangles).Count);

            // A flat ray well below the world still gathers what lies above its path (the aim
            // code's use), here the ceiling, and nothing beyond maxDist.
            quadtree.GetIntersectingTriangles(new Ray(new Vector3(45, -50, -10), Vector3.UnitZ), 200);
            Assert.Contains(200, quadtree.IntersectingTriangles);
            Assert.Contains(201, quadtree.IntersectingTriangles);
            quadtree.GetIntersectingTriangles(new Ray(new Vector3(45, -50, -10), Vector3.UnitZ), 20);
            Assert.DoesNotContain(200, quadtree.IntersectingTriangles);
        }

        [Fact]
        public void CapsulesAndSpheresArePushedOutOfTheFrontSide()
        {
            CollisionMesh mesh = FloorAndCeiling();
            ContactInfo contact;
            var capsule = new CollisionCapsule(new Vector3(0, 1, 0), new Vector3(0, 6, 0), 1);

            // Sunk 0.25 into the floor: pushed up by 0.25, touching at the bottom of the capsule.
            Assert.True(mesh.GetIntersection(Matrix.Identity, Body(capsule, new Vector3(20, -0.25f, 20)), out contact));
            Assert.Equal(0.25f, contact.Depth, 3);
            AssertVector(Vector3.Up, contact.Normal);
            AssertVector(new Vector3(20, -0.25f, 20), contact.ContactPos);

            // Fallen so far that the lower end is behind the floor: still pushed back up.
            Assert.True(mesh.GetIntersection(Matrix.Identity, Body(capsule, new Vector3(20, -1.5f, 20)), out contact));
            Assert.Equal(1.5f, contact.Depth, 3);
            AssertVector(Vector3.Up, contact.Normal);

            // Under the ceiling, the head is pushed down; entirely below the floor, nothing.
            Assert.True(mesh.GetIntersection(Matrix.Identity, Body(capsule, new Vector3(50, 3.5f, 50)), out contact));
            Assert.Equal(0.5f, contact.Depth, 3);
            AssertVector(Vector3.Down, contact.Normal);
            Assert.False(mesh.GetIntersection(Matrix.Identity, Body(capsule, new Vector3(20, -8, 20)), out contact));

            // Beside the ceiling's edge, level with it: pushed sideways away from the edge.
            Assert.True(mesh.GetIntersection(Matrix.Identity, Body(capsule, new Vector3(60.5f, 5, 50)), out contact));
            Assert.Equal(0.5f, contact.Depth, 3);
            AssertVector(Vector3.UnitX, contact.Normal);

            // A sphere (a projectile) touching the floor from above.
            Assert.True(mesh.GetIntersection(Matrix.Identity, Body(new CollisionSphere(Vector3.Zero, 1), new Vector3(30, 0.5f, 30)), out contact));
            Assert.Equal(0.5f, contact.Depth, 3);
            AssertVector(Vector3.Up, contact.Normal);

            // A box trigger (portals, jump pads) against a capsule passing 0.25 beside it.
            ICollisionShape trigger = new CollisionBox(new BoundingBox(new Vector3(0, 0, 0), new Vector3(4, 4, 4)));
            Assert.True(trigger.GetIntersection(Matrix.Identity, Body(capsule, new Vector3(4.75f, 0, 2)), out contact));
            Assert.Equal(0.25f, contact.Depth, 3);
            AssertVector(Vector3.UnitX, contact.Normal);
            Assert.False(trigger.GetIntersection(Matrix.Identity, Body(capsule, new Vector3(5.5f, 0, 2)), out contact));
        }

        [Fact]
        public void PhysicsQueriesAnswerOnTheNextSynchronize()
        {
            using var own = new OwnComponents(typeof(EntityManager), typeof(ThreadManager), typeof(PhysicsManager));
            new EntityManager();
            var threads = new ThreadManager();
            var physics = new PhysicsManager();
            physics.Initialize();
            try
            {
                // A wall at x = 10 facing -X, 20 high.
                var wall = new List<Triangle>();
                AddQuad(wall, new Vector3(10, 0, -10), new Vector3(10, 0, 10), new Vector3(10, 20, 10), new Vector3(10, 20, -10));
                physics.AddWorldDetailCollisionShape(CollisionMesh.CreateFromTriangles(wall));

                // Two characters, one in the open and one behind the wall.
                RigidBody open = Body(new CollisionCapsule(Vector3.Zero, new Vector3(0, 4, 0), 1), new Vector3(5, 0, 0));
                RigidBody hidden = Body(new CollisionCapsule(Vector3.Zero, new Vector3(0, 4, 0), 1), new Vector3(15, 0, 0));
                physics.RigidBodies[(int)PhysicsLayer.CharacterAlive].Add(open);
                physics.RigidBodies[(int)PhysicsLayer.CharacterAlive].Add(hidden);

                int testThread = Environment.CurrentManagedThreadId;
                var rays = new List<RayIntersectResult>();
                var explosions = new List<List<RigidBody>>();
                physics.QueueRayIntersectionQuery(new Ray(new Vector3(0, 2, 0), Vector3.UnitX), 100,
                    new CollisionFilter(PhysicsLayerFlags.WorldDetail), 7,
                    r => { Assert.Equal(testThread, Environment.CurrentManagedThreadId); rays.Add(r); });
                physics.QueueExplosionQuery(new Vector3(0, 2, 0), 30, new CollisionFilter(PhysicsLayerFlags.CharacterAlive),
                    r => explosions.Add(new List<RigidBody>(r.hitBodies)));
                // A second blast in the same frame, reaching only the hidden character.
                var secondExplosions = new List<List<RigidBody>>();
                physics.QueueExplosionQuery(new Vector3(15, 2, 0), 3, new CollisionFilter(PhysicsLayerFlags.CharacterAlive),
                    r => secondExplosions.Add(new List<RigidBody>(r.hitBodies)));
                // A katana swing: a flat triangle cutting through the open character's capsule.
                var cuts = new List<TriangleIntersectResult>();
                physics.QueueTriangleIntersectionQuery(new Triangle(new Vector3(3, 2, -2), new Vector3(3, 2, 2), new Vector3(8, 2, 0)),
                    new CollisionFilter(PhysicsLayerFlags.CharacterAlive), r => cuts.Add(r));

                // The first frame hands the queries to the worker; the second delivers.
                threads.Update(TimeSpan.FromMilliseconds(16));
                Assert.Empty(rays);
                threads.Update(TimeSpan.FromMilliseconds(16));

                RayIntersectResult ray = Assert.Single(rays);
                Assert.Equal(7, ray.input.userData);
                Assert.Equal(10, ray.hitDist.Value, 3);
                AssertVector(-Vector3.UnitX, ray.hitNormal);
                Assert.Equal(open, Assert.Single(Assert.Single(explosions)));
                Assert.Equal(hidden, Assert.Single(Assert.Single(secondExplosions)));
                Assert.Equal(open, Assert.Single(cuts).hitBody);

                // Nothing is delivered twice.
                threads.Update(TimeSpan.FromMilliseconds(16));
                Assert.Single(rays);
            }
            finally
            {
                threads.TerminateThreads();
            }
        }

        [Fact]
        public void LightsAreHandedOutAndTakenBack()
        {
            using var own = new OwnComponents(typeof(LightManager));
            var lights = new LightManager();
            foreach (float progress in lights.OnLoadLevel(null)) { }

            // A released light comes back reset; released twice, it is still handed out once.
            Light light = lights.CreateLight(Vector3.One, Color.Red, 10);
            lights.ReleaseLight(light);
            lights.ReleaseLight(light);
            Assert.Equal(0, light.Range);
            Light a = lights.CreateLight(Vector3.Zero, Color.Red, 5);
            Light b = lights.CreateLight(Vector3.Zero, Color.Red, 5);
            Assert.NotSame(a, b);
            Assert.Contains(light, new[] { a, b });

            // A fading light (the last one released is the next one out) dims, then goes back.
            lights.ReleaseLight(light);
            lights.CreateFadingLight(Vector3.Zero, Color.White, 20, TimeSpan.FromSeconds(1));
            Assert.Equal(20, light.Range);
            lights.Update(TimeSpan.FromSeconds(0.5));
            Assert.Equal(10, light.Range, 3);
            lights.Update(TimeSpan.FromSeconds(0.6));
            Assert.Equal(0, light.Range);

            // More lights than the pool was sized for are still handed out.
            var handedOut = new HashSet<Light>();
            for (int i = 0; i < 20; i++)
                Assert.True(handedOut.Add(lights.CreateLight(Vector3.Zero, Color.White, 1)));
        }

        [Fact]
        public void TeamScoreTextFollowsTheScore()
        {
            using var own = new OwnComponents(typeof(GameMode));
            var mode = new TeamDeathMatch();
            System.Text.StringBuilder blue = mode.BlueTeamScoreString;
            Assert.Equal("0", blue.ToString());

            mode.BlueTeamScore = 12;
            mode.RedTeamScore = -3;
            Assert.Same(blue, mode.BlueTeamScoreString);
            Assert.Equal("12", blue.ToString());
            Assert.Equal("-3", mode.RedTeamScoreString.ToString());
        }
    }
}
