#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion
namespace Sollevia
{
    /// <summary>
    /// PlayerAimComponent handles the logic of deciding where the player is currently aiming. This
    /// is a very complex task due to the line of sight aiming.
    /// </summary>
    class PlayerAimComponent : EntityComponent
    {
        /// <summary>
        /// Selected each frame in Synchronize from the held weapon and whether the player is alive;
        /// UpdateInThread branches on it to pick how the aim point is built.
        /// </summary>
        enum AimType
        {
            LineOfSightBody,
            LineOfSightFloor,
            ShockRifle,
            InPlane,
            Dead
        }

        public const float DefaultRayHitDist = 1000.0f;
        Ray crosshairRay = new Ray(Vector3.Zero, Vector3.Up);
        // This list contains all the positions of guys we're shooting
        List<Vector3> snapPositions = new List<Vector3>();

        // This value for the height plane mode becomes the Y value of the preceeding frame
        Vector3 eyePosition;
        Vector3 aimPosition;
        Vector3 rayHitPosition;
        Vector3 rayHitNormal;
        RigidBody rayHitBody;
        AimType aimType;
        bool obstacleInTheWay;
        Vector3[] intersections = new Vector3[3];
        List<Vector2> segmentsMinMax = new List<Vector2>();
        Vector3? autoAimPosition;

        /// <summary>
        /// Runs on the main thread between worker updates. It publishes the previous UpdateInThread
        /// results to the player first, then captures fresh inputs for the next one, so the values
        /// the player reads always lag one update behind the inputs.
        /// </summary>
        public void Synchronize()
        {
            Player player = (Player)entity;

            // No synchronization is needed when the player is dead. 
            if (!player.Alive)
            {
                // Dead makes UpdateInThread return at once, so the player's other aim fields keep
                // their last published values; only the auto-aim target is cleared.
                aimType = AimType.Dead;
                player.AutoAimPosition = null;
                return;
            }
            player.AimEyePosition = eyePosition;
            player.AimPosition = aimPosition;
            player.RayHitPosition = rayHitPosition;
            player.RayHitNormal = rayHitNormal;
            player.RayHitBody = rayHitBody;
            player.ObstacleInTheWay = obstacleInTheWay;
            player.AutoAimPosition = autoAimPosition;

            // Update the eye position on the next frame because our calculations need the player's 
            // last frame position.
            eyePosition = player.EyePosition;
            // Copied here so the worker thread reads its own ray instead of querying the player
            // while the game thread is changing it.
            crosshairRay = player.GetCrosshairRay();

            // Determine the type of aiming to use
            if (player.SelectedWeapon is MachineGun || player.SelectedWeapon is Shotgun)
            {
                aimType = AimType.LineOfSightBody;
            }
            // rocket launcher shoots at the floor and uses alternate firing mode shoots weapons exactly where you're aiming
            else if (player.SelectedWeapon is RocketLauncher)
            {
                if (player.IsActionDown(InputAction.AltFire))
                {
                    aimType = AimType.LineOfSightBody;
                }
                else
                {
                    aimType = AimType.LineOfSightFloor;
                }
            }
            else if (player.SelectedWeapon is ShockRifle)
            {
                aimType = AimType.ShockRifle;
            }
            else
            {
                aimType = AimType.InPlane;
            }

            // Update our list of snap positions
            snapPositions.Clear();
            // While the player's flash timer runs, no enemy positions are gathered, so auto-aim
            // can only snap to shock rifle bodies, which CalculateAutoAim adds.
            if (!player.FlashTimer.Enabled)
            {
                foreach (Player otherPlayer in EntityManager.Instance.PlayerEntities)
                {
                    // Only living, non-friendly players become snap targets.
                    if (otherPlayer.Alive && !player.IsFriendly(otherPlayer))
                    {
                        snapPositions.Add(otherPlayer.EyePosition);
                    }
                }
            }
        }

        /// <summary>
        /// Worker-thread half of the component. It reads only the values captured in Synchronize
        /// and writes fields that the next Synchronize copies to the player.
        /// </summary>
        public void UpdateInThread(TimeSpan elapsedTime)
        {
            // Cleared every update because GetMinimumElevation only ever sets it to true.
            obstacleInTheWay = false;

            if (aimType == AimType.Dead)
            {
                return;
            }

            CalculateAutoAim();

            // Determine the aim position
            if (aimType == AimType.InPlane)
            {
                // Aiming position is the same height as the player but uses the crosshair xz position
                Plane plane = new Plane(Vector3.UnitY, -eyePosition.Y);
                // A null result (ray parallel to or pointing away from the plane) leaves
                // aimPosition at last frame's value.
                float? crosshairHitDist = crosshairRay.Intersects(plane);
                if (crosshairHitDist.HasValue)
                {
                    aimPosition = crosshairRay.Position + crosshairRay.Direction * crosshairHitDist.Value;
                }
            }
            else if (aimType == AimType.LineOfSightBody || aimType == AimType.LineOfSightFloor
                || aimType == AimType.ShockRifle)
            {
                // Calculate aim position with line of sight first. The point ends up in the plane 
                // of heights 0 (ground plane)
                Plane heightPlane = new Plane(Vector3.UnitY, 0.0f);
                // The first estimate is where the crosshair ray meets Y = 0. If the ray never
                // reaches that plane, aimPosition is left as it was and no elevation pass runs.
                float? crosshairHitDist = crosshairRay.Intersects(heightPlane);
                if (crosshairHitDist.HasValue)
                {
                    aimPosition = crosshairRay.Position + crosshairRay.Direction * crosshairHitDist.Value;

                    // Distance lowered from both ends of the shot before GetMinimumElevation tests
                    // it, so the shot passes at least this far above the terrain in its way.
                    float clearanceDistance = 2.0f;

                    // Perform auto aim step
                    if (autoAimPosition.HasValue)
                    {
                        // An auto-aim target replaces the floor search entirely, and the aim goes
                        // straight at the target's position.
                        aimPosition = autoAimPosition.Value;
                        clearanceDistance = 1.0f;
                    }
                    else
                    {
                        float rayHitDist;
                        Vector3 rayHitNormal;
                        RigidBody rigidBody;
                        Vector3 floorPosition;

                        // The ray cast only reaches as far as the Y = 0 hit, so it only finds
                        // world detail that lies in front of the ground plane.
                        if (!PhysicsManager.Instance.RayCast(crosshairRay, crosshairHitDist.Value,
                            new CollisionFilter(PhysicsLayerFlags.WorldDetail), out rayHitDist,
                            out rayHitNormal, out rigidBody))
                        {
                            // If there's no floor always aim at the height plane
                            floorPosition = aimPosition;
                        }
                        else
                        {
                            // Find the position of the floor that we are aiming at
                            floorPosition = Util.GetPosition(crosshairRay, rayHitDist);
                        }

                        // Move the position to the height plane by checking the minimum height
                        if (aimType == AimType.LineOfSightFloor)
                        {
                            // Floor-shooting mode, the rocket launcher's normal fire, aims just
                            // above the floor point. Other modes aim 4 units above it with 1 unit
                            // of clearance, so the aim sits near body height.
                            clearanceDistance = 0.01f;
                            floorPosition.Y += clearanceDistance;
                        }
                        else
                        {
                            clearanceDistance = 1.0f;
                            floorPosition.Y += 4.0f;
                        }
                        heightPlane = new Plane(Vector3.UnitY, -floorPosition.Y);
                        // The ray is intersected again with the raised plane so the aim point
                        // stays on the line under the crosshair. If it misses, the earlier
                        // position is kept.
                        crosshairHitDist = crosshairRay.Intersects(heightPlane);

                        if (crosshairHitDist.HasValue)
                        {
                            aimPosition = Util.GetPosition(crosshairRay, crosshairHitDist.Value);
                        }
                    }

                    // Raises the aim by at most 10 degrees of elevation to clear obstacles between
                    // eye and aim point. If more would be needed, the shot stays at its original
                    // angle and obstacleInTheWay is set.
                    aimPosition = GetMinimumElevation(eyePosition, aimPosition, clearanceDistance,
                        MathHelper.ToRadians(10.0f));
                }
            }

            // Calculate the ray that the player is shooting from
            Vector3 rayDirection = aimPosition - eyePosition;
            // If the aim direction is exactly 0 force it to normal forward
            if (!Util.SafeNormalize(ref rayDirection))
            {
                // Fallback when eye and aim coincide, so the ray direction is never zero length.
                rayDirection = Vector3.UnitX;
            }
            Ray eyeRay = new Ray(eyePosition, rayDirection);

            // Perform a raycast to determine the ray's hit position
            float hitDist;
            CollisionFilter collisionFilter;
            collisionFilter.LayerFlags = PhysicsLayerFlags.WorldDetail | PhysicsLayerFlags.CharacterAlive;
            // The player's own rigid body group is excluded so the shot ray does not hit the
            // shooter's own capsule.
            collisionFilter.ExcludedSystemGroup = Entity.GetComponent<CharacterControllerComponent>().RigidBody.SystemGroup;
            if (aimType == AimType.ShockRifle)
            {
                // Shock rifle shots can also hit projectiles on the Projectile layer.
                collisionFilter.LayerFlags |= PhysicsLayerFlags.Projectile;
            }
            bool hit = PhysicsManager.Instance.RayCast(eyeRay, float.PositiveInfinity, collisionFilter,
                out hitDist, out rayHitNormal, out rayHitBody);
            if (!hit)
            {
                // On a miss, the hit point is placed 1000 units along the ray, so rayHitPosition
                // always holds a finite value.
                hitDist = DefaultRayHitDist;
            }
            rayHitPosition = eyeRay.Position + hitDist * eyeRay.Direction;
        }

        /// <summary>
        /// Must run after Synchronize has filled snapPositions. It may shift crosshairRay, and that
        /// shifted ray is then used by the rest of UpdateInThread.
        /// </summary>
        void CalculateAutoAim()
        {
            // Build list of snap positions
            if (aimType == AimType.ShockRifle)
            {
                // Bodies from rigid body list 4 are appended after the player positions. The list
                // is only cleared in Synchronize, so these are added again on each update between
                // syncs.
                foreach (RigidBody body in PhysicsManager.Instance.RigidBodies[(int)PhysicsLayer.Projectile])
                {
                    snapPositions.Add(body.Position);
                }
            }

            autoAimPosition = null;
            if (aimType == AimType.LineOfSightBody || aimType == AimType.ShockRifle)
            {
                // Find closest snap position
                float minDist = float.PositiveInfinity;
                Vector3 minSnapPosition = Vector3.Zero;
                Vector3 minSnapDelta = Vector3.Zero;
                foreach (Vector3 snapPosition in snapPositions)
                {
                    // Projects each candidate onto the crosshair line. The squared perpendicular
                    // distance from the line decides which one is closest, not the distance from
                    // the eye.
                    float dist = Vector3.Dot(crosshairRay.Direction, snapPosition - crosshairRay.Position);
                    Vector3 projectedPos = Util.GetPosition(crosshairRay, dist);
                    Vector3 snapDelta = snapPosition - projectedPos;
                    // Squared length is compared with a squared threshold. For example, a target 3
                    // units off the line gives 9, which is under 25, so it snaps.
                    float snapDist = snapDelta.LengthSquared();
                    if (snapDist < minDist)
                    {
                        minDist = snapDist;
                        minSnapPosition = snapPosition;
                        minSnapDelta = snapDelta;
                    }
                }

                // If we found a close snap position, do auto aim
                const float snapDistThreshold = 5.0f * 5.0f;
                // Snaps only within 5 units of the crosshair line. With no candidates, minDist
                // stays infinite and autoAimPosition stays null.
                if (minDist < snapDistThreshold)
                {
                    // Shifts the ray sideways so it passes through the target. The auto-aim branch
                    // and the later ray use this shifted ray.
                    crosshairRay.Position += minSnapDelta;
                    autoAimPosition = minSnapPosition;
                }
            }
        }

        /// <summary>
        /// Modifies the end position so that the segment from start to end does not intersect any 
        /// collision meshes in world detail. Clearance distance should be somewhat larger than the
        /// capsule.
        /// </summary>
        /// <param name="start">The segment starting point.</param>
        /// <param name="end">The segment ending point.</param>
        /// <param name="clearanceDistance">Every collision mesh in the segment's range is moved down
        /// this much.</param>
        /// <param name="maxAngleAdjust">The maximum amount to increase the elevation angle.</param>
        /// <returns>The new end position.</returns>
        public Vector3 GetMinimumElevation(Vector3 start, Vector3 end, float clearanceDistance,
            float maxAngleAdjust)
        {
            // Lowering both ends by the clearance is the same as raising every triangle by that
            // much, so the search clears geometry by that margin.
            start.Y -= clearanceDistance;
            end.Y -= clearanceDistance;

            Vector3 direction = end - start;
            Vector3 horzDirection = direction;
            horzDirection.Y = 0.0f;
            float segmentLength = horzDirection.Length();

            // A purely vertical segment has no horizontal length. It skips the search and returns
            // end unchanged.
            if (segmentLength != 0.0f)
            {
                horzDirection /= segmentLength;
                // Pulled in slightly so that geometry right at the end point, such as the floor
                // being aimed at, is not treated as blocking.
                segmentLength -= 0.001f;

                Ray horzRay = new Ray();
                horzRay.Position = start;
                // The quadtree query runs on a flattened ray at Y = 0, so it gathers every
                // triangle under the shot's horizontal path at any height.
                horzRay.Position.Y = 0.0f;
                horzRay.Direction = horzDirection;
                // A vertical plane through the shot. Cutting each triangle with it gives the
                // triangle's profile along the shot direction.
                Plane intersectPlane = new Plane(start, end, end + Vector3.Up);

                // The elevation angle of the original segment
                float angle = (float)Math.Atan2(direction.Y, Vector3.Dot(direction, horzDirection));
                float originalAngle = angle;
                // Downward shots measure their allowed raise from horizontal, so the 10-degree
                // limit is counted from 0 instead of from a negative angle.
                float startAngle = angle;
                if (startAngle < 0.0f)
                {
                    startAngle = 0.0f;
                }
                segmentsMinMax.Clear();

                // Calculate all intersections with the ground plane
                foreach (ICollisionShape shape in PhysicsManager.Instance.WorldDetailCollisionShapes)
                {
                    if (shape is CollisionMesh)
                    {
                        Quadtree quadtree = ((CollisionMesh)shape).Quadtree;
                        quadtree.GetIntersectingTriangles(horzRay, segmentLength);

                        foreach (int triangleIndex in quadtree.IntersectingTriangles)
                        {
                            Triangle triangle = quadtree.Triangles[triangleIndex];

                            // Find all intersections of every triangle edge with the selection plane
                            int numIntersections = 0;

                            Vector3 intersection;
                            if (SegmentPlaneIntersection(triangle.P1, triangle.P2, ref intersectPlane, out intersection))
                            {
                                // A triangle can give at most 3 edge hits (when a vertex lies on
                                // the plane), which matches the size of the intersections array.
                                intersections[numIntersections++] = intersection;
                            }

                            if (SegmentPlaneIntersection(triangle.P2, triangle.P3, ref intersectPlane, out intersection))
                            {
                                intersections[numIntersections++] = intersection;
                            }

                            if (SegmentPlaneIntersection(triangle.P3, triangle.P1, ref intersectPlane, out intersection))
                            {
                                intersections[numIntersections++] = intersection;
                            }

                            // Compute the sample location for each parametric interval
                            if (numIntersections > 1)
                            {
                                Vector3 first = intersections[0];
                                Vector3 second = intersections[1];

                                // If there are 3 intersections, need to take the furthest two away.
                                if (numIntersections == 3 && Vector3.DistanceSquared(first, second) <
                                    Vector3.DistanceSquared(first, intersections[2]))
                                {
                                    second = intersections[2];
                                }

                                // Remove height information from the intersection points
                                direction = first - start;
                                float horzStart = Vector3.Dot(direction, horzDirection);
                                float height1 = direction.Y;

                                direction = second - start;
                                float horzEnd = Vector3.Dot(direction, horzDirection);
                                float height2 = direction.Y;

                                // Clip segment to length, but keep endpoints in the xz plane
                                if (horzStart > segmentLength)
                                {
                                    if (horzEnd > segmentLength)
                                    {
                                        continue;
                                    }
                                    // Interpolation factor from the in-range end toward the
                                    // out-of-range end. For example, with length 10, horzEnd 6 and
                                    // horzStart 14, scale is 0.5, so the new height is halfway
                                    // between the two.
                                    float scale = (segmentLength - horzEnd) / (horzStart - horzEnd);
                                    horzStart = segmentLength;
                                    height1 = height2 + scale * (height1 - height2);
                                }
                                else if (horzEnd > segmentLength)
                                {
                                    float scale = (segmentLength - horzStart) / (horzEnd - horzStart);
                                    horzEnd = segmentLength;
                                    height2 = height1 + scale * (height2 - height1);
                                }

                                // Find the minimum and maximum angle of the intersection
                                float angle1 = (float)Math.Atan2(height1, horzStart);
                                float angle2 = (float)Math.Atan2(height2, horzEnd);
                                float minAngle, maxAngle;
                                if (angle1 < angle2)
                                {
                                    minAngle = angle1;
                                    maxAngle = angle2;
                                }
                                else
                                {
                                    minAngle = angle2;
                                    maxAngle = angle1;
                                }

                                // Atan2 returns values in [-pi, pi]. Ends whose angles differ by
                                // more than pi lie on opposite sides of straight up, so min and
                                // max are swapped to get the shorter arc.
                                if (maxAngle > minAngle + MathHelper.Pi)
                                {
                                    // If angles are on opposite poles make the max angle negative
                                    float swap = minAngle;
                                    minAngle = maxAngle;
                                    maxAngle = swap;
                                }
                                // After the swap, an interval that wraps past vertical is shifted
                                // down by a full turn. This puts its max below pi/2, so the later
                                // comparisons against angle stay valid.
                                if (maxAngle > MathHelper.PiOver2)
                                {
                                    maxAngle -= MathHelper.TwoPi;
                                    minAngle -= MathHelper.TwoPi;
                                }

                                // Only intervals that reach above the current shot angle can block
                                // it.
                                if (maxAngle > angle)
                                {
                                    // The plane intersection is the start -> end line segment so 
                                    // the angle has a range counter clockwise from
                                    // -MathHelper.PiOver2 to MathHelper.PiOver2. 0 points forward,
                                    // positive goes up, negative goes down. MaxAngle is determined
                                    // to be the max angle, so take the interval from the min to max
                                    // angles and find and adjust the max angle.
                                    segmentsMinMax.Add(new Vector2(minAngle, maxAngle));
                                }
                            }
                        }
                    }
                }

                // Reduce the intersections into the max elevation angle
                for (int i = 0; i < segmentsMinMax.Count; i++)
                {
                    float minAngle = segmentsMinMax[i].X;
                    float maxAngle = segmentsMinMax[i].Y;

                    if (maxAngle <= angle)
                    {
                        // Throw out all intervals that lie at or below the current elevation angle.
                        segmentsMinMax.RemoveAt(i--);
                    }
                    else if (minAngle <= angle + MathHelper.ToRadians(5.0f))
                    {
                        // If the angle interval intersects our segment, change the min elevation
                        angle = maxAngle;

                        // The total raise is measured from startAngle, so several small raises
                        // still count toward the single maxAngleAdjust limit.
                        if (angle - startAngle > maxAngleAdjust)
                        {
                            // If the angle we need to adjust to is too large, return original
                            // answer and create a flag that there is an obstacle in the way.
                            obstacleInTheWay = true;
                            break;
                        }
                        else
                        {
                            // Remove the min/max segment and check all others again from the
                            // beginning
                            segmentsMinMax.RemoveAt(i);
                            i = -1;
                            continue;
                        }
                    }
                }

                // If the angle went too far, adjust down to the original elevation angle
                if (obstacleInTheWay)
                {
                    angle = originalAngle;
                }

                // Compute the elevation height and move the end position up to that point
                end.Y = start.Y + segmentLength * (float)Math.Tan(angle);
            }

            // Puts back the clearance subtracted at the top, so the result is in world height
            // again.
            end.Y += clearanceDistance;
            return end;
        }

        /// <summary>
        /// Determines the interstection position of a line segment and a plane.
        /// </summary>
        /// <param name="p1">Start position.</param>
        /// <param name="p2">End position.</param>
        /// <param name="plane">Plane.</param>
        /// <param name="intersectionPos">Intersection position.</param>
        /// <returns>True if there was a valid intersection, false otherwise.</returns>
        static bool SegmentPlaneIntersection(Vector3 p1, Vector3 p2, ref Plane plane, out Vector3 intersectionPos)
        {
            // Finds where segment p1-p2 crosses the plane, if it does. The out value is zero when
            // it returns false.
            Vector3 direction = p2 - p1;
            float collisionAngle = Vector3.Dot(plane.Normal, direction);

            // Edges almost parallel to the plane count as no intersection, which also avoids
            // dividing by near zero.
            if (Math.Abs(collisionAngle) > 0.000001f)
            {
                float t = -(Vector3.Dot(plane.Normal, p1) + plane.D) / collisionAngle;

                // t is the fraction along p1→p2. Values outside 0 to 1 mean the crossing lies
                // beyond the edge's end points.
                if (t < 0.0f || t > 1.0f)
                {
                    intersectionPos = Vector3.Zero;
                    return false;
                }

                intersectionPos = p1 + t * direction;
                return true;
            }

            intersectionPos = Vector3.Zero;
            return false;
        }
    }
}
