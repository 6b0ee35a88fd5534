/*
 * Runs a computer-controlled player: it picks goals, plans actions, finds and follows waypoint
 * paths, aims and presses buttons. Synchronize copies the player's state into private fields and
 * pushes the movement, aim and buttons from the last update back to the player. It also picks a
 * goal, rebuilds the world state and queues two ray queries whose callbacks feed the next update.
 * UpdateInThread works from those cached fields: once per think interval it checks the target and
 * replans, and on every call it runs the head action of the plan, moves the aim and sets fire
 * buttons. Paths are link lists consumed from the end, with a record of links already walked so
 * that a changed path can be spliced onto it or retraced.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace Sollevia
{
    public class BotComponent : EntityComponent
    {
        /// <summary>
        /// The two ray callbacks are built once here and reused by every query CastRays queues. The
        /// think timer is set to loop before any update runs, so AddTime can report a tick once per
        /// interval.
        /// </summary>
        public BotComponent()
        {
            aimRayCallback = new OutputCallback<RayIntersectResult>(AimRayCallback);
            targetRayCallback = new OutputCallback<RayIntersectResult>(TargetRayCallback);
            thinkTimer.InfiniteLoop();
        }


        /// <summary>
        /// Builds this team's waypoint graph with random extra link costs, then records the top of
        /// a randomly chosen flag spawn square for the team. For a team other than Blue or Red, or
        /// when no such square exists, friendlyFlagHomePosition keeps its zero default.
        /// </summary>
        public override void Initialize()
        {
            Team team = Player.Team;
            pathFinder.BuildWaypoints(team);
            pathFinder.CreateRandomAdditionalCosts();

            GridSquare flagLocation = null;
            if (team == Team.Blue)
            {
                flagLocation = Grid.Instance.GetRandomSquare(@"Flag Spawn Blue");
            }
            else if (team == Team.Red)
            {
                flagLocation = Grid.Instance.GetRandomSquare(@"Flag Spawn Red");
            }

            if (flagLocation != null)
            {
                friendlyFlagHomePosition = flagLocation.GetTopCenterPosition();
            }
        }


        /// <summary>
        /// Works only from the fields copied by Synchronize and leaves its results in actionsDown,
        /// moveDirection and aimPosition for the next Synchronize to apply. Both outputs start from
        /// nothing on every call, so a bot that is inactive or inside a portal sends no buttons and
        /// no movement.
        /// </summary>
        public void UpdateInThread(TimeSpan elapsedTime)
        {
            actionsDown = 0;
            moveDirection = Vector3.Zero;
            if ((stateFlags & Player.StateFlag.Active) != 0 &&
                !isInPortal)
            {
                // Target check, replanning and a new random aim error happen only on think-timer
                // ticks. Everything below runs on every call.
                if (thinkTimer.AddTime(elapsedTime))
                {
                    CheckTargetStillValid();
                    UpdateActionPlan();
                    // Each component is in [-1, 1] and stays fixed until the next tick, so
                    // UpdateAim is pushed in one steady direction for a whole think interval.
                    aimRandomError.X = Util.Random.NextFloat(-1.0f, 1.0f);
                    aimRandomError.Y = Util.Random.NextFloat(-1.0f, 1.0f);
                    aimRandomError.Z = Util.Random.NextFloat(-1.0f, 1.0f);
                }

                // Cleared before the plan runs because only FollowPath sets it, so it ends true
                // only if the current action actually followed a path on this call.
                botIsFollowingPath = false;
                ApplyActionPlan();
                if (botIsFollowingPath)
                {
                    // The katana jump timer is started with two repeats by FollowPath. A tick that
                    // leaves one repeat presses Jump, and any other tick presses Primary. With one
                    // repeat left and the bot already falling, Primary is pressed once more and
                    // the sequence ends early.
                    if (katanaJumpTimer.Enabled)
                    {
                        if (katanaJumpTimer.AddTime(elapsedTime))
                        {
                            if (katanaJumpTimer.NumRepeatsLeft == 1)
                            {
                                actionsDown |= Player.ActionFlags.Jump;
                            }
                            else
                            {
                                actionsDown |= Player.ActionFlags.Primary;
                            }
                        }
                        else if (katanaJumpTimer.NumRepeatsLeft == 1 && velocity.Y < 0.0f)
                        {
                            actionsDown |= Player.ActionFlags.Primary;
                            katanaJumpTimer.Stop();
                        }
                    }

                    // Time on the current link, reset whenever a link is popped or a path is
                    // copied. Synchronize compares it with the stuck thresholds.
                    travelTime += elapsedTime;
                }
                else
                {
                    // An action that stopped following a path also cancels any katana jump and
                    // drops the path, so a later path action starts from a fresh search.
                    katanaJumpTimer.Stop();
                    ResetPath();
                }

                // Aim moves on every call, also in the tutorial, which returns just after it and
                // so never fires.
                UpdateAim(elapsedTime);

                if (GameMode.Instance.GameModeType == GameModeType.Tutorial)
                {
                    return;
                }

                // Fires only when the target ray reached the target and no katana jump is in
                // progress. Ranged weapons need the aim to be within 10 degrees of the target
                // direction. With the katana, Secondary is used while the plan's head is a
                // health or armor pickup, and Primary while the target is in melee range.
                if (!katanaJumpTimer.Enabled && (bool)worldState[AIStateKey.TargetVisible])
                {
                    if (worldState[AIStateKey.SelectedWeapon] != (StateValue)WeaponType.Katana)
                    {
                        Vector3 aimDirection = aimPosition - position;
                        Vector3 targetDirection = targetPosition - position;
                        // SafeNormalize fails on a zero-length vector, for example when the aim
                        // point sits on the bot's own position. Then no angle can be measured and
                        // nothing is fired.
                        if (Util.SafeNormalize(ref aimDirection) && Util.SafeNormalize(ref targetDirection))
                        {
                            float dot = Vector3.Dot(aimDirection, targetDirection);
                            // cos 10° is about 0.985, so the dot of the two unit vectors exceeds
                            // it only when they are less than 10 degrees apart.
                            if (dot > Math.Cos(MathHelper.ToRadians(10)))
                            {
                                actionsDown |= Player.ActionFlags.Primary;
                            }
                        }
                    }
                    else if (actionPlan.Count > 0 && actionPlan.Peek() is PickupHealthOrArmorAction)
                    {
                        actionsDown |= Player.ActionFlags.Secondary;
                    }
                    else if (worldState[AIStateKey.TargetRange] == (StateValue)TargetRange.MeleeRange)
                    {
                        actionsDown |= Player.ActionFlags.Primary;
                    }
                }
            }
        }


        /// <summary>
        /// Moves data both ways between the bot and its Player. Player state is read first, and
        /// only a living player receives the bot's buttons, movement and aim. Because goals, world
        /// state, items, rays and obstructions are refreshed here, the next UpdateInThread sees
        /// them one Synchronize old.
        /// </summary>
        public void Synchronize()
        {
            Player player = (Player)entity;
            stateFlags = player.StateFlags;
            position = player.Position;
            velocity = player.Velocity;
            bool flashed = player.FlashTimer.Enabled;

            if (player.Alive)
            {
                player.ActionsDown = actionsDown;
                // Only the horizontal X and Z parts of the move direction reach the player, and
                // its length is passed on as it is.
                player.MoveDirection = new Vector2(moveDirection.X, moveDirection.Z);
                player.AimEyePosition = player.EyePosition;
                player.AimPosition = aimPosition;
                isInPortal = player.GetComponent<PortalComponent>().InPortal;

                // Stuck handling applies to the current link. After 1 second on a link the bot
                // also presses Jump. After 3 seconds it is teleported: to the link's origin for a
                // portal link, so that it still goes through the portal, otherwise to the link's
                // destination. The timer then restarts.
                if (botIsFollowingPath && currentPath.Count > 0)
                {
                    if (travelTime > StuckTeleportTime)
                    {
                        Link link = GetNextLink();
                        if ((link.Flags & LinkFlags.PortalLink) != 0)
                        {
                            player.Position = link.Origin.Position;
                        }
                        else
                        {
                            player.Position = link.Destination.Position;
                        }
                        travelTime = TimeSpan.Zero;
                    }
                    else if (travelTime > StuckJumpTime)
                    {
                        // This writes the player's buttons directly, adding Jump to the buttons
                        // already sent a few lines above.
                        player.ActionsDown = actionsDown | Player.ActionFlags.Jump;
                    }
                }

                // A flashed bot drops its target. Target position and velocity then keep their
                // previous values.
                if (flashed)
                {
                    killTarget.Target = null;
                }
                else
                {
                    // The reference is read before FindTarget, so a target found here is used from
                    // the next Synchronize. A dead target still held here keeps supplying its eye
                    // position for this call.
                    Player target = killTarget.Target;
                    if (target == null || !target.Alive)
                    {
                        FindTarget();
                    }
                    if (target != null && !katanaJumpTimer.Enabled)
                    {
                        targetPosition = target.EyePosition;
                        targetVelocity = target.Velocity;
                    }
                    else
                    {
                        // With no target, or during a katana jump, the point to aim at is 30 units
                        // along the current move direction. With a unit-length move direction the
                        // bot looks ahead the way it walks, and a zero move direction puts the
                        // point on the bot itself.
                        targetPosition = position + moveDirection * 30.0f;
                        targetVelocity = velocity;
                    }
                }

                // SelectCurrentGoal runs before UpdateAvailableItems, so the death-match choice
                // sees the item list from the previous call. UpdateWorldState reads rayHitBody,
                // which the target ray queued by the previous CastRays set.
                SelectCurrentGoal();
                UpdateWorldState();
                UpdateAvailableItems();
                CastRays();
                UpdateObstructions();
            }
            else
            {
                // A dead bot keeps no path, so after it respawns the path is searched again from
                // the new position.
                ResetPath();
            }
        }


        /// <summary>
        /// Holds the positions of every other living player, rebuilt on each Synchronize.
        /// FollowPath steers around them on plain links.
        /// </summary>
        private void UpdateObstructions()
        {
            obstructions.Clear();
            foreach (Player player in EntityManager.Instance.PlayerEntities)
            {
                if (player.Alive && player != this.Entity)
                {
                    obstructions.Add(player.Position);
                }
            }
        }


        /// <summary>
        /// Fills the key-value world state the action planner reads. Target range is banded by
        /// distance: under 10 is melee, under 30 close, under 60 medium, otherwise long. For
        /// example, 45 units gives MediumRange. With no target the range is None and TargetDead is
        /// true.
        /// </summary>
        public void UpdateWorldState()
        {
            Player self = (Player)this.Entity;

            Player target = killTarget.Target;

            bool targetAlive = false;
            if (target != null)
            {
                targetAlive = target.Alive;
            }

            TargetRange targetRange = TargetRange.None;
            if (killTarget.Target != null)
            {
                // The distance is measured to targetPosition, the target's eye position or the
                // look-ahead point set in Synchronize, not to the target's body position.
                float dist = (self.Position - targetPosition).Length();

                if (dist < 10.0f)
                {
                    targetRange = TargetRange.MeleeRange;
                }
                else if (dist < 30.0f)
                {
                    targetRange = TargetRange.CloseRange;
                }
                else if (dist < 60.0f)
                {
                    targetRange = TargetRange.MediumRange;
                }
                else
                {
                    targetRange = TargetRange.LongRange;
                }
            }

            bool targetVisible = false;
            // The target counts as visible only when the last ray cast toward it first hit a body
            // that belongs to the current kill target. Level detail in the way hits first and
            // hides it.
            if (rayHitBody != null && rayHitBody.Entity != null && rayHitBody.Entity == killTarget.Target)
            {
                targetVisible = true;
            }

            // Modify world state.
            worldState[AIStateKey.HasTarget] = killTarget.Target != null;
            worldState[AIStateKey.TargetDead] = !targetAlive;
            worldState[AIStateKey.TargetRange] = targetRange;
            worldState[AIStateKey.TargetVisible] = targetVisible;
            // Both values must match exactly, so more than 150 health or 100 armor does not count
            // as full either.
            worldState[AIStateKey.FullHealthAndArmor] = (self.Health == 150 &&
                                                         self.Armor == 100);
            worldState[AIStateKey.HealthAtLeast10] = self.Health >= 10;
            worldState[AIStateKey.HealthAtLeast150] = self.Health >= 150;
            worldState[AIStateKey.ArmorAtLeast25] = self.Armor >= 25;
            worldState[AIStateKey.ArmorAtLeast100] = self.Armor >= 100;
            worldState[AIStateKey.HasAmmo] = self.SelectedWeapon.TotalAmmo > 0;
            worldState[AIStateKey.SelectedWeapon] = (StateValue)self.SelectedWeapon.WeaponType;
            worldState[AIStateKey.CanUseMachineGun] = self.CanSelectWeapon(WeaponType.MachineGun);
            worldState[AIStateKey.CanUseShotgun] = self.CanSelectWeapon(WeaponType.Shotgun);
            worldState[AIStateKey.CanUseBananaCocktail] = self.CanSelectWeapon(WeaponType.BananaCocktail);
            worldState[AIStateKey.CanUseRocketLauncher] = self.CanSelectWeapon(WeaponType.RocketLauncher);
            worldState[AIStateKey.CanUseShockRifle] = self.CanSelectWeapon(WeaponType.ShockRifle);
            worldState[AIStateKey.CanUseCocoFlash] = self.CanSelectWeapon(WeaponType.CocoFlash);
            // int.MaxValue marks "none available". Each key is then lowered to the nearest
            // matching available spawn by straight-line distance, not path length.
            worldState[AIStateKey.DistanceToMachineGun] = int.MaxValue;
            worldState[AIStateKey.DistanceToShotgun] = int.MaxValue;
            worldState[AIStateKey.DistanceToBananaCocktail] = int.MaxValue;
            worldState[AIStateKey.DistanceToRocketLauncher] = int.MaxValue;
            worldState[AIStateKey.DistanceToShockRifle] = int.MaxValue;
            worldState[AIStateKey.DistanceToCocoFlash] = int.MaxValue;
            worldState[AIStateKey.DistanceToClosestItem] = int.MaxValue;
            worldState[AIStateKey.DistanceToHealthOrArmorItem] = int.MaxValue;
            foreach (ItemSpawn itemSpawn in BlockManager.Instance.ItemSpawns)
            {
                if (!itemSpawn.ItemAvailable)
                {
                    continue;
                }

                // The plain distance, truncated to an integer.
                int distance = (int)(self.Position - itemSpawn.SpawnPosition).Length();
                // Every available spawn counts toward the closest item, whatever its type. The
                // switch below also lowers the key for its own type.
                worldState[AIStateKey.DistanceToClosestItem] = Math.Min((int)worldState[AIStateKey.DistanceToClosestItem],
                                                                        distance);
                switch (itemSpawn.ItemType)
                {
                    case ItemType.MachineGun:
                        worldState[AIStateKey.DistanceToMachineGun] = Math.Min((int)worldState[AIStateKey.DistanceToMachineGun], distance);
                        break;
                    case ItemType.Shotgun:
                        worldState[AIStateKey.DistanceToShotgun] = Math.Min((int)worldState[AIStateKey.DistanceToShotgun], distance);
                        break;
                    case ItemType.BananaCocktail:
                        worldState[AIStateKey.DistanceToBananaCocktail] = Math.Min((int)worldState[AIStateKey.DistanceToBananaCocktail], distance);
                        break;
                    case ItemType.RocketLauncher:
                        worldState[AIStateKey.DistanceToRocketLauncher] = Math.Min((int)worldState[AIStateKey.DistanceToRocketLauncher], distance);
                        break;
                    case ItemType.ShockRifle:
                        worldState[AIStateKey.DistanceToShockRifle] = Math.Min((int)worldState[AIStateKey.DistanceToShockRifle], distance);
                        break;
                    case ItemType.CocoFlash:
                        worldState[AIStateKey.DistanceToCocoFlash] = Math.Min((int)worldState[AIStateKey.DistanceToCocoFlash], distance);
                        break;
                    case ItemType.SmallHealthPack:
                    case ItemType.MediumHealthPack:
                    case ItemType.BigHealthPack:
                    case ItemType.MegaHealthPack:
                    case ItemType.ArmoredVest:
                    case ItemType.ArmorRepair:
                        worldState[AIStateKey.DistanceToHealthOrArmorItem] = Math.Min((int)worldState[AIStateKey.DistanceToHealthOrArmorItem],
                                                                                      distance);
                        break;
                }
            }

            // The flag keys are written only in capture the flag. In any other mode they keep
            // whatever values they last had.
            CaptureTheFlag gameMode = GameMode.Instance as CaptureTheFlag;
            if (gameMode != null)
            {
                Flag friendlyFlag, enemyFlag;
                // Any team other than Blue is treated as Red here.
                if (self.Team == Team.Blue)
                {
                    friendlyFlag = gameMode.BlueFlag;
                    enemyFlag = gameMode.RedFlag;
                }
                else
                {
                    friendlyFlag = gameMode.RedFlag;
                    enemyFlag = gameMode.BlueFlag;
                }

                enemyFlagPosition = enemyFlag.Position;
                friendlyFlagPosition = friendlyFlag.Position;

                bool self_has_enemy_flag = (enemyFlag.Carrier == self);
                // Set when the enemy flag is carried by anyone other than this bot.
                worldState[AIStateKey.TeamMateHasEnemyFlag] = !self_has_enemy_flag && enemyFlag.Carrier != null;
                worldState[AIStateKey.HasEnemyFlag] = self_has_enemy_flag;
                worldState[AIStateKey.FriendlyFlagAtHome] = friendlyFlag.IsAtHome;
                worldState[AIStateKey.FriendlyFlagDropped] = !friendlyFlag.IsAtHome && friendlyFlag.Carrier == null;
                worldState[AIStateKey.EnemyFlagCaptured] = false;
                // True when another player carries the enemy flag within 30 units of this bot (900
                // when squared).
                worldState[AIStateKey.ProtectedByFriendlyBot] = !self_has_enemy_flag && enemyFlag.Carrier != null &&
                    Vector3.DistanceSquared(position, enemyFlag.Carrier.Position) < 30.0f * 30.0f;
            }
        }


        /// <summary>
        /// Lists the pickups the bot could take now. Non-weapon items count whenever the pickup
        /// allows this player. Weapon items count only while the bot cannot select that weapon yet,
        /// so weapons it already has never draw it away.
        /// </summary>
        private void UpdateAvailableItems()
        {
            availableItems.Clear();
            Player self = (Player)this.Entity;
            foreach (ItemSpawn itemSpawn in BlockManager.Instance.ItemSpawns)
            {
                if (itemSpawn.ItemAvailable && itemSpawn.ItemPickup.PlayerCanPickupItem(self))
                {
                    WeaponType weaponType = ItemPickup.GetWeaponTypeFromItemType(itemSpawn.ItemType);
                    if (weaponType == WeaponType.None || !self.CanSelectWeapon(weaponType))
                    {
                        availableItems.Add(itemSpawn.ItemPickup);

                    }
                }
            }
        }


        /// <summary>
        /// Chooses the nearest living, non-friendly other player by horizontal distance only;
        /// height is ignored. 2500 is a squared distance, so only players within 50 units qualify.
        /// If none qualify, the target stays null.
        /// </summary>
        private void FindTarget()
        {
            Player self = (Player)this.Entity;
            killTarget.Target = null;

            float closestDistance = 2500.0f;
            foreach (Entity entity in EntityManager.Instance.PlayerEntities)
            {
                Player player = (Player)entity;

                if (player == this.Entity || !player.Alive)
                {
                    continue;
                }
                if (self.IsFriendly(player))
                {
                    continue;
                }

                Vector3 diff = player.Position - position;
                diff.Y = 0.0f;
                float distanceSquared = diff.LengthSquared();
                if (distanceSquared < closestDistance)
                {
                    // The bound tightens even when the player has a null unique id and is not
                    // taken. A farther enemy is then not chosen in its place.
                    closestDistance = distanceSquared;
                    if (!player.UniqueEntityId.IsNull)
                    {
                        killTarget.Target = player;
                    }
                }
            }
        }


        /// <summary>
        /// Drops the target once the bot is more than 50 units (2500 squared) from targetPosition
        /// in full 3D. A target found within 50 horizontal units can therefore be dropped at the
        /// next tick when it is far above or below.
        /// </summary>
        private void CheckTargetStillValid()
        {
            if (killTarget.Target != null)
            {
                float MAXIMUM_TARGET_RANGE = 50.0f;
                float MAXIMUM_TARGET_RANGE_SQUARED = MAXIMUM_TARGET_RANGE * MAXIMUM_TARGET_RANGE;
                float distanceSquared = Vector3.DistanceSquared(position, targetPosition);
                if (distanceSquared > MAXIMUM_TARGET_RANGE_SQUARED)
                {
                    killTarget.Target = null;
                }
            }
        }


        /// <summary>
        /// Without instant aim, the aim point is a damped spring pulled toward the target. Each of
        /// 10 Euler substeps adds spring times the offset, plus reaction times the velocity
        /// difference, plus the scaled random error to aimVelocity, then moves aimPosition. At 1/60
        /// s per call each substep is about 0.0017 s. With the Medium values, spring is 3 × 1 = 3.
        /// </summary>
        private void UpdateAim(TimeSpan elapsedTime)
        {
            if (instantAim)
            {
                aimPosition = targetPosition;
            }
            else
            {
                float reaction = aimReaction;
                // Higher aimSpeed stiffens the pull toward the target, while aimReaction scales
                // both the pull and the velocity matching.
                float spring = reaction * aimSpeed;

                int ITERATIONS = 10;
                float dt = (float)elapsedTime.TotalSeconds / ITERATIONS;
                for (int i = 0; i < ITERATIONS; i++)
                {
                    aimVelocity += spring * (targetPosition - aimPosition) +
                                   reaction * (targetVelocity - aimVelocity) +
                                   aimRandomError * aimError;
                    aimPosition += aimVelocity * dt;
                }
            }
        }


        /// <summary>
        /// Heads for the spawn position of a random item spawn, available or not. It does nothing
        /// when the level has no item spawns.
        /// </summary>
        public void FindPathToRandomPlace()
        {
            if (BlockManager.Instance.ItemSpawns.Count == 0)
            {
                return;
            }
            int index = Util.Random.Next(BlockManager.Instance.ItemSpawns.Count);
            Vector3 spawnPosition = BlockManager.Instance.ItemSpawns[index].SpawnPosition;
            StartSearch(position, spawnPosition);

            UpdatePathFromPathFinder();
        }


        /// <summary>
        /// Adds every available pickup as a goal waypoint, so one search runs toward all of them.
        /// The result is taken over at once, even if the search has not finished yet.
        /// </summary>
        public void FindPathToClosestItem()
        {
            pathFinder.ClearGoalWaypoints();
            foreach (ItemPickup item in availableItems)
            {
                pathFinder.AddGoalWaypoint(item.Position);
            }
            pathFinder.SetStartWaypoint(position);
            StartSearch();

            UpdatePathFromPathFinder();
        }


        /// <summary>
        /// Same as FindPathToClosestItem, but only the health and armor pickup types become goals.
        /// </summary>
        public void FindPathToHealthOrArmor()
        {
            pathFinder.ClearGoalWaypoints();
            foreach (ItemPickup item in availableItems)
            {
                switch (item.ItemType)
                {
                    case ItemType.SmallHealthPack:
                    case ItemType.MediumHealthPack:
                    case ItemType.BigHealthPack:
                    case ItemType.MegaHealthPack:
                    case ItemType.ArmoredVest:
                    case ItemType.ArmorRepair:
                        pathFinder.AddGoalWaypoint(item.Position);
                        break;
                }
            }
            pathFinder.SetStartWaypoint(position);
            StartSearch();

            UpdatePathFromPathFinder();
        }


        /// <summary>
        /// Goals are all available pickups of the given item type. If none are available, no goal
        /// waypoint is added.
        /// </summary>
        public void FindPathToItem(ItemType itemType)
        {
            pathFinder.ClearGoalWaypoints();
            foreach (ItemPickup item in availableItems)
            {
                if (item.ItemType == itemType)
                {
                    pathFinder.AddGoalWaypoint(item.Position);
                }
            }
            pathFinder.SetStartWaypoint(position);
            StartSearch();

            UpdatePathFromPathFinder();
        }


        /// <summary>
        /// For a goal that moves, such as an enemy or a carried flag. No new search starts while
        /// the goal stays nearest the same waypoint and a path still exists, or while a search is
        /// still running. The new result replaces the current path only if there was none or the
        /// search ended at once. Otherwise FollowPath keeps the old path while it continues the
        /// search.
        /// </summary>
        public void FindPathToMovingPosition(Vector3 pos)
        {
            Waypoint closestWaypoint = pathFinder.GetClosestWaypoint(pos);

            bool reusePath = (closestWaypoint == previousTargetWaypoint && currentPath.Count > 0);
            if (!reusePath && !pathFinder.StillSearching)
            {
                previousTargetWaypoint = closestWaypoint;
                FindPathResult findPathResult = StartSearch(position, pos);
                if (currentPath.Count == 0 || findPathResult != FindPathResult.NotFinished)
                {
                    UpdatePathFromPathFinder();
                    travelTime = TimeSpan.Zero;
                }
            }
        }


        /// <summary>
        /// Sets moveDirection sideways around the focus point. The cross product with Up gives a
        /// horizontal perpendicular to the line to the focus point. Easy bots never strafe.
        /// </summary>
        public void StrafeRandomly(Vector3 focusPoint)
        {
            if (botSkill == BotSkill.Easy)
            {
                return;
            }

            Vector3 direction = focusPoint - position;
            moveDirection = Vector3.Cross(direction, Vector3.Up);
            moveDirection.Y = 0.0f;
            Util.SafeNormalize(ref moveDirection);

            Waypoint closestWaypoint = pathFinder.GetClosestWaypoint(position);
            bool moveClockwiseAvailable = false;
            bool moveCounterClockwiseAvailable = false;
            // A link from the nearest waypoint within about 45 degrees of either side (|dot| >
            // 0.7) marks that side as open. Zeroing Y after normalizing makes the dot use only the
            // horizontal part.
            foreach (Link link in closestWaypoint.Links)
            {
                Vector3 linkDir = link.Destination.Position - closestWaypoint.Position;
                linkDir.Normalize();
                linkDir.Y = 0.0f;
                float dot = Vector3.Dot(linkDir, moveDirection);
                if (dot > 0.7)
                {
                    moveClockwiseAvailable = true;
                }
                else if (dot < -0.7)
                {
                    moveCounterClockwiseAvailable = true;
                }
            }

            // The bot keeps its current side unless that side has no link and the other side has
            // one.
            if (strafeClockwise && !moveClockwiseAvailable && moveCounterClockwiseAvailable)
            {
                strafeClockwise = false;
            }
            else if (!strafeClockwise && moveClockwiseAvailable && !moveCounterClockwiseAvailable)
            {
                strafeClockwise = true;
            }

            if (!strafeClockwise)
            {
                moveDirection = -moveDirection;
            }
        }


        /// <summary>
        /// Capture the flag. An attacker, or any bot carrying the enemy flag, weighs
        /// returning, healing, fighting and capturing. Defenders return the flag or play
        /// deathmatch.
        /// </summary>
        private void SelectCurrentGoal()
        {
            // In the tutorial the goal is cleared, and UpdateActionPlan then leaves the old plan
            // in place.
            if (GameMode.Instance.GameModeType == GameModeType.Tutorial)
            {
                currentGoal = null;
                return;
            }

            if (GameMode.Instance.GameModeType == GameModeType.CaptureTheFlag)
            {
                CaptureTheFlag gameMode = (CaptureTheFlag)GameMode.Instance;
                Player self = Player;
                Team team = self.Team;

                Flag friendlyFlag, enemyFlag;
                if (team == Team.Blue)
                {
                    friendlyFlag = gameMode.BlueFlag;
                    enemyFlag = gameMode.RedFlag;
                }
                else
                {
                    friendlyFlag = gameMode.RedFlag;
                    enemyFlag = gameMode.BlueFlag;
                }

                // Carrying the enemy flag uses the attacker logic whatever the role. A bot whose
                // role is neither Attacker nor Defender and that carries nothing keeps its
                // previous goal.
                if (ctfRole == CtfRole.Attacker || enemyFlag.Carrier == self)
                {
                    // Decide whether to return or capture first.
                    if (friendlyFlag.IsDropped)
                    {
                        // A dropped friendly flag within 50 units (2500 squared) is returned
                        // before anything else.
                        float distanceFromFlagSquared = Vector3.DistanceSquared(position, friendlyFlag.Position); ;
                        if (distanceFromFlagSquared < 2500.0f)
                        {
                            currentGoal = ReturnFlagGoal.Instance;
                            return;
                        }
                    }

                    // The waiting state was set on an earlier call, once the carrier got within 15
                    // units of home while its own flag was away. It lasts only while both are
                    // still true and is cleared on any call that gets past this check.
                    if (waitingForFlagToReturn &&
                        enemyFlag.Carrier == self && !friendlyFlag.IsAtHome)
                    {
                        // No need to keep waiting if the enemies return it first.
                        AssignDeathMatchGoal();
                        return;
                    }
                    waitingForFlagToReturn = false;
                    
                    // Healing comes before fighting or capturing when health is under 50.
                    if (self.Health < 50)
                    {
                        currentGoal = PickupHealthOrArmorGoal.Instance;
                        return;
                    }

                    if (IsTargetInTheWay())
                    {
                        currentGoal = KillEnemyGoal.Instance;
                        return;
                    }
                    else
                    {
                        // Capture is the default here, but the checks below can still switch it to
                        // waiting or fighting.
                        currentGoal = CaptureFlagGoal.Instance;
                    }

                    if (enemyFlag.Carrier == self && !friendlyFlag.IsAtHome)
                    {
                        // Wait for the friendly flag to return if it is nearly at home.
                        float distanceFromHomeSquared = Vector3.DistanceSquared(position, friendlyFlagHomePosition);
                        const float MAXIMUM_DISTANCE_FROM_HOME_SQUARED = 15.0f * 15.0f;
                        if (distanceFromHomeSquared < MAXIMUM_DISTANCE_FROM_HOME_SQUARED)
                        {
                            waitingForFlagToReturn = true;
                            AssignDeathMatchGoal();
                            return;
                        }
                    }
                    else if (enemyFlag.Carrier != self && killTarget.Target != null)
                    {
                        // Keep attacking the enemy if they have the flag.
                        float distanceFromEnemySquared = Vector3.DistanceSquared(position, enemyFlag.Position);
                        // A bot without the flag fights when it has a target and the enemy flag is
                        // within 30 units (900 squared).
                        if (distanceFromEnemySquared < 30.0f * 30.0f)
                        {
                            currentGoal = KillEnemyGoal.Instance;
                        }
                    }
                }
                else if (ctfRole == CtfRole.Defender)
                {
                    // Decide whether to return or capture first.
                    if (enemyFlag.IsDropped)
                    {
                        // A dropped enemy flag within 50 units is taken before the defender checks
                        // its own flag.
                        float distanceFromFlagSquared = Vector3.DistanceSquared(position, enemyFlag.Position); ;
                        if (distanceFromFlagSquared < 2500.0f)
                        {
                            currentGoal = CaptureFlagGoal.Instance;
                            return;
                        }
                    }

                    // Go back and get our flag if the enemy has it.
                    if (!friendlyFlag.IsAtHome)
                    {
                        currentGoal = ReturnFlagGoal.Instance;

                        // Attack the enemy if they are close.
                        Player flagCarrier = friendlyFlag.Carrier;
                        if (flagCarrier != null)
                        {
                            float distanceFromEnemySquared = Vector3.DistanceSquared(position, flagCarrier.Position);
                            // A carrier within 50 units becomes the kill target directly, in place
                            // of whatever FindTarget chose.
                            if (distanceFromEnemySquared < 50.0f * 50.0f)
                            {
                                killTarget.Target = flagCarrier;
                                currentGoal = KillEnemyGoal.Instance;
                            }
                        }
                    }
                    else
                    {
                        AssignDeathMatchGoal();
                    }
                }
            }
            else
            {
                AssignDeathMatchGoal();
            }
        }


        /// <summary>
        /// Looks at the next up to four links of the current path; they sit at the end of the list
        /// because links are taken from the end. It reports true when any link destination lies
        /// within 25 units of the target. For example, with 6 links it checks indexes 5 down to 2.
        /// </summary>
        private bool IsTargetInTheWay()
        {
            Player target = killTarget.Target;
            if (target != null && target.Alive)
            {
                if (currentPath.Count > 0)
                {
                    int startIndex = currentPath.Count - 4;
                    if (startIndex < 0)
                    {
                        startIndex = 0;
                    }
                    for (int i = currentPath.Count - 1; i >= startIndex; i--)
                    {
                        Vector3 linkPosition = currentPath[i].Destination.Position;
                        float distanceSquared = Vector3.DistanceSquared(linkPosition, targetPosition);
                        const float MAX_ATTACK_DISTANCE = 25.0f;
                        const float MAX_ATTACK_DISTANCE_SQUARED = MAX_ATTACK_DISTANCE * MAX_ATTACK_DISTANCE;
                        if (distanceSquared < MAX_ATTACK_DISTANCE_SQUARED)
                        {
                            return true;
                        }
                    }
                }
            }

            // Not in the path.
            return false;
        }


        /// <summary>
        /// With a living target the bot fights unless the target has more than 20 health above its
        /// own. For example, 100 against 70 differs by 30, so it goes for health instead, while
        /// Easy bots always fight. Without a target it collects items, except Easy bots or when
        /// nothing is available; then it looks for a target.
        /// </summary>
        private void AssignDeathMatchGoal()
        {
            Player target = killTarget.Target;
            Player self = this.Player;

            currentGoal = null;
            if (target != null && target.Alive)
            {
                if (target.Health - self.Health <= 20 || botSkill == BotSkill.Easy)
                {
                    currentGoal = KillEnemyGoal.Instance;
                }
                else
                {
                    currentGoal = PickupHealthOrArmorGoal.Instance;
                }
            }
            else if (availableItems.Count == 0 || botSkill == BotSkill.Easy)
            {
                currentGoal = FindTargetGoal.Instance;
            }
            else
            {
                currentGoal = PickupItemsGoal.Instance;
            }
        }


        /// <summary>
        /// The planner fills actionPlan from the goal and current world state. When it fails, the
        /// plan is emptied so no stale action runs. With no goal the old plan is kept.
        /// </summary>
        private void UpdateActionPlan()
        {
            if (currentGoal != null)
            {
                if (!AIManager.Instance.ActionPlanner.CreateActionPlan(currentGoal, worldState, actionPlan))
                {
                    actionPlan.Clear();
                }
            }
        }


        #region Solve Path


        /// <summary>
        /// Replaces any goal waypoints with the single given goal before the search starts.
        /// </summary>
        public FindPathResult StartSearch(Vector3 start, Vector3 goal)
        {
            pathFinder.SetStartWaypoint(start);
            pathFinder.ClearGoalWaypoints();
            pathFinder.AddGoalWaypoint(goal);
            return StartSearch();
        }

        public FindPathResult StartSearch()
        {
            // Marks the next UpdatePathFromPathFinder to start from scratch and forget the links
            // already walked.
            newSearchStarted = true;
            return pathFinder.StartSearch();
        }


        /// <summary>
        /// While the search is still running, numLinks is -1 and the method returns false.
        /// </summary>
        public bool GetNumLinksToTarget(out int numLinks)
        {
            if (pathFinder.StillSearching)
            {
                numLinks = -1;
                return false;
            }
            numLinks = currentPath.Count;
            return true;
        }


        public void FollowPath()
        {
            FollowPath(null);
        }


        /// <summary>
        /// Sets moveDirection for one step along currentPath, whose last element is the next link.
        /// It first advances an unfinished search. A found path is taken over, and so is a partial
        /// result when the bot has no path at all. With no path it walks straight toward
        /// finalDestination, or else the nearest waypoint.
        /// </summary>
        public void FollowPath(Vector3? finalDestination)
        {
            botIsFollowingPath = true;
            if (pathFinder.StillSearching)
            {
                FindPathResult findPathResult = pathFinder.ContinueSearch();
                if (findPathResult == FindPathResult.FoundPath)
                {
                    UpdatePathFromPathFinder();
                }
                else if (currentPath.Count == 0)
                {
                    UpdatePathFromPathFinder();
                }
            }
            if (currentPath.Count > 0)
            {
                Link link = GetNextLink();
                // Portal links: the bot walks to the portal's origin waypoint. The link counts as
                // done once the bot's position, projected onto the origin-to-destination line, is
                // more than half of the way along it.
                if ((link.Flags & LinkFlags.PortalLink) != 0)
                {
                    // Head to the center of the portal.
                    moveDirection = link.Origin.Position - position;
                    Vector3 diff = link.Destination.Position - link.Origin.Position;
                    Vector3 relative = position - link.Origin.Position;
                    float proj = Vector3.Dot(relative, diff) / diff.LengthSquared();
                    if (proj > 0.5f)
                    {
                        PopPathLink();
                    }
                }
                else if ((link.Flags & LinkFlags.JumpPad) != 0)
                {
                    // linkState holds a JumpPadState as an int. A bot in the Start state walks to
                    // the pad, and leaving the ground while rising switches it to InAir. The InAir
                    // block below then runs on the same call.
                    if (linkState == (int)JumpPadState.Start)
                    {
                        moveDirection = link.Origin.Position - position;
                        if ((stateFlags & Player.StateFlag.OnGround) == 0 && velocity.Y > 0.0f)
                        {
                            linkState = (int)JumpPadState.InAir;
                        }
                    }
                    if (linkState == (int)JumpPadState.InAir)
                    {
                        // 49 t² − vy t + diffY = 0 gives the time the bot's height matches the
                        // destination's under a fall of 49 t², that is, a gravity of 98. The
                        // larger root is the crossing on the way down. For example, vy = 20 and
                        // diffY = 0 give det = 400 and t = 40/98 ≈ 0.41 s.
                        Vector3 dest = link.Destination.Position;
                        float diffY = dest.Y - position.Y;
                        float v0 = -velocity.Y;
                        float b = diffY;
                        float det = v0 * v0 - 4.0f * 49.0f * b;
                        if (det >= 0.0f)
                        {
                            float time = (-v0 + (float)Math.Sqrt(det)) / (2.0f * 49.0f);
                            // The landing point is predicted by moving along the current velocity
                            // for that time, and the bot steers horizontally from there toward the
                            // destination.
                            Vector3 newPos = position + velocity * time;
                            moveDirection = dest - newPos;
                            moveDirection.Y = 0.0f;
                            // The link ends once the crossing time is past or the bot is on the
                            // ground. A landing more than 10 units off horizontally drops the
                            // whole path.
                            if (time < 0.0f || (stateFlags & Player.StateFlag.OnGround) != 0)
                            {
                                PopPathLink();
                                if (moveDirection.LengthSquared() > 10.0f * 10.0f)
                                {
                                    ResetPath();
                                }
                            }
                        }
                        else
                        {
                            // A negative discriminant means the arc never reaches the destination
                            // height, so the path is dropped.
                            ResetPath();
                        }
                    }
                }
                else
                {
                    Vector3 dest = link.Destination.Position;
                    Vector3 diff = dest - position;
                    moveDirection = diff;

                    // The first other player within 4 units of the straight segment to the
                    // destination bends the move. The bot heads for the point 4 units out from
                    // that player, on the side where the segment passes. A player exactly on the
                    // segment cannot be normalized and is skipped.
                    Segment travelPath = new Segment(position, diff);
                    foreach (Vector3 obstruction in obstructions)
                    {
                        float segY;
                        float distanceSq = Distance.PointSegmentDistanceSq(out segY, obstruction, travelPath);
                        const float MAX_OBSTRUCTION_DISTANCE = 4.0f;
                        const float MAX_OBSTRUCTION_DISTANCE_SQUARED = MAX_OBSTRUCTION_DISTANCE * MAX_OBSTRUCTION_DISTANCE;
                        if (distanceSq < MAX_OBSTRUCTION_DISTANCE_SQUARED)
                        {
                            Vector3 closestPointOnPath = travelPath.GetPoint(segY);
                            Vector3 away = closestPointOnPath - obstruction;
                            if (Util.SafeNormalize(ref away))
                            {
                                dest = obstruction + away * MAX_OBSTRUCTION_DISTANCE;
                                moveDirection = dest - position;
                                break;
                            }
                        }
                    }

                    // These distance checks use the unbent, horizontal offset to the link's
                    // destination. Under 5 units the link is done. Over 20 units the bot is taken
                    // to be off the path and the path is dropped.
                    diff.Y = 0.0f;
                    float diffDist = diff.LengthSquared();
                    if (diffDist < 5.0f * 5.0f)
                    {
                        PopPathLink();
                    }
                    else if (diffDist > 20.0f * 20.0f && (link.Flags & LinkFlags.JumpPad) == 0)
                    {
                        ResetPath();
                    }
                    else if ((link.Flags & (LinkFlags.Jump | LinkFlags.KatanaJump)) != 0 &&
                             (stateFlags & Player.StateFlag.OnGround) != 0 &&
                             diffDist < 10.0f * 10.0f && diffDist > 7.0f * 7.0f &&
                             Util.SafeNormalize(ref diff))
                    {
                        Vector3 vel = velocity;
                        float velMag = vel.Length();
                        bool linedUp = false;
                        if (velMag < 1.0f)
                        {
                            linedUp = true;
                        }
                        else
                        {
                            vel /= velMag;
                            linedUp = (Vector3.Dot(diff, vel) > 0.9f);
                        }
                        if (linedUp)
                        {
                            actionsDown |= Player.ActionFlags.Jump;
                            // A katana jump also fires the katana and starts a two-repeat timer.
                            // UpdateInThread then presses Jump on the last repeat and Primary
                            // around it.
                            if ((link.Flags & LinkFlags.KatanaJump) != 0)
                            {
                                actionsDown |= Player.ActionFlags.ShootKatana;
                                katanaJumpTimer.Play(2);
                            }
                        }
                    }
                }
                // The move is kept horizontal and clamped to unit length only when longer, so
                // short vectors near a goal give slower movement.
                moveDirection.Y = 0.0f;
                if (moveDirection.LengthSquared() > 1.0f)
                {
                    moveDirection.Normalize();
                }
            }
            else
            {
                if (finalDestination == null)
                {
                    Waypoint closestWaypoint = pathFinder.GetClosestWaypoint(position);
                    finalDestination = closestWaypoint.Position;
                }
                moveDirection = finalDestination.Value - position;
                if (moveDirection.LengthSquared() > 1.0f)
                {
                    moveDirection.Normalize();
                }
            }
        }


        /// <summary>
        /// Starts over from the pathfinder's result, with no walked links, no backtracking and
        /// fresh per-link timers.
        /// </summary>
        private void CopyPathFromPathFinder()
        {
            pathFollowedSoFar.Clear();
            numBackTrackLinks = 0;
            currentPath.Clear();
            foreach (Link link in pathFinder.Path)
            {
                currentPath.Add(link);
            }
            travelTime = TimeSpan.Zero;
            linkState = 0;
            newSearchStarted = false;
        }


        /// <summary>
        /// Splices the pathfinder's path onto the bot's progress. Links already walked that match
        /// the new path's first links, in order, are removed. Any remaining walked links are undone
        /// by appending their reverse links, so the bot retraces them first. For example, walked
        /// A,B,C against a new path starting A,X gives next links reverse C, reverse B, then X.
        /// </summary>
        private void UpdatePathFromPathFinder()
        {
            if (newSearchStarted)
            {
                CopyPathFromPathFinder();
            }

            // After a fresh copy this repeats the copy with an empty walked list, so the loops
            // below leave the path unchanged.
            currentPath.Clear();
            foreach (Link link in pathFinder.Path)
            {
                currentPath.Add(link);
            }

            int i;
            for (i = 0; i < pathFollowedSoFar.Count && i < currentPath.Count; i++)
            {
                if (pathFollowedSoFar[i] != currentPath[currentPath.Count - 1])
                {
                    // Doesn't match. Path has changed.
                    break;
                }
                currentPath.RemoveAt(currentPath.Count - 1);
            }
            numBackTrackLinks = 0;
            for (; i < pathFollowedSoFar.Count; i++)
            {
                // Backtrack links are added in walked order, so the reverse of the most recently
                // walked link ends up last and is followed first.
                Link backTrackLink = pathFollowedSoFar[i].ComplementaryLink;
                if (backTrackLink != null)
                {
                    currentPath.Add(backTrackLink);
                    numBackTrackLinks++;
                }
                else
                {
                    // Path changed so much this is no longer possible.
                    ResetPath();
                    return;
                }
            }
            pathFollowedSoFar.RemoveRange(i, pathFollowedSoFar.Count - i);
        }


        /// <summary>
        /// Drops the path, the walked-link record and the pathfinder's search, so the next path
        /// request starts fresh.
        /// </summary>
        private void ResetPath()
        {
            currentPath.Clear();
            pathFollowedSoFar.Clear();
            pathFinder.Reset();
            linkState = 0;
        }


        /// <summary>
        /// Returns null for an empty path. Callers here check the count first.
        /// </summary>
        private Link GetNextLink()
        {
            if (currentPath.Count == 0)
            {
                return null;
            }
            return currentPath[currentPath.Count - 1];
        }


        /// <summary>
        /// Moves the next link into the walked record. While backtracking, it removes the latest
        /// walked link instead, since the bot has just undone it. Either way the stuck timer and
        /// jump pad state restart for the new link.
        /// </summary>
        private void PopPathLink()
        {
            if (numBackTrackLinks == 0)
            {
                pathFollowedSoFar.Add(currentPath[currentPath.Count - 1]);
            }
            else
            {
                pathFollowedSoFar.RemoveAt(pathFollowedSoFar.Count - 1);
                numBackTrackLinks--;
            }

            currentPath.RemoveAt(currentPath.Count - 1);
            travelTime = TimeSpan.Zero;
            linkState = 0;
        }


        /// <summary>
        /// Calls to this method are removed from builds without DEBUG defined. Each remaining link
        /// is drawn 10 units above the ground, white at its origin and red at its destination.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void DrawDebug(Camera camera)
        {
            if (currentPath.Count > 0)
            {
                DebugDraw.Instance.Begin3D(PrimitiveType.LineList, camera);
                foreach (Link link in currentPath)
                {
                    Vector3 origin = link.Origin.Position;
                    Vector3 destination = link.Destination.Position;
                    origin.Y += 10.0f;
                    destination.Y += 10.0f;
                    DebugDraw.Instance.AddVertex(origin, Color.White);
                    DebugDraw.Instance.AddVertex(destination, Color.Red);
                }
                DebugDraw.Instance.End();
            }
        }


        #endregion


        /// <summary>
        /// Runs the head action of the plan. A change of head action drops the old path so the new
        /// action searches its own. A finished action is dequeued and the next one starts on the
        /// following call. An action whose preconditions fail, or an empty plan, triggers
        /// replanning at once instead of waiting for the think timer.
        /// </summary>
        private void ApplyActionPlan()
        {
            if (actionPlan.Count > 0)
            {
                Action action = actionPlan.Peek();
                if (action != prevAction)
                {
                    ResetPath();
                }

                prevAction = action;
                if (action.ActionComplete(this))
                {
                    actionPlan.Dequeue();
                }
                else if (action.PreconditionsSatisfied(this))
                {
                    action.ActivateAction(this);
                }
                else
                {
                    UpdateActionPlan();
                }
            }
            else
            {
                UpdateActionPlan();
            }
        }


        /// <summary>
        /// Maps a world position to the indices of the nearest grid square.
        /// </summary>
        public GridCoordinates GetGridCoordinates(Vector3 position)
        {
            GridSquare gridSquare = Grid.Instance.GetClosestSquare(position);
            return new GridCoordinates(gridSquare.XIndex, gridSquare.YIndex);
        }


        /// <summary>
        /// Queues two rays from the eye, one along the player's current aim and one toward
        /// targetPosition. They test level detail and living characters, and skip the bot's own
        /// rigid body group. A zero-length direction falls back to +X. The results arrive later
        /// through the callbacks.
        /// </summary>
        private void CastRays()
        {
            Player self = (Player)this.Entity;

            //Cast ray from eye position
            Vector3 aimDirection = self.AimPosition - self.EyePosition;
            Vector3 targetDirection = targetPosition - self.EyePosition;
            if (!Util.SafeNormalize(ref aimDirection))
            {
                aimDirection = Vector3.UnitX;
            }
            if (!Util.SafeNormalize(ref targetDirection))
            {
                targetDirection = Vector3.UnitX;
            }
            Ray ray = new Ray(self.EyePosition, aimDirection);

            Ray targetRay = new Ray(self.EyePosition, targetDirection);

            CollisionFilter collisionFilter;
            collisionFilter.LayerFlags = PhysicsLayerFlags.WorldDetail | PhysicsLayerFlags.CharacterAlive;
            collisionFilter.ExcludedSystemGroup = this.Entity.GetComponent<CharacterControllerComponent>().RigidBody.SystemGroup;

            PhysicsManager.Instance.QueueRayIntersectionQuery(ray,
                                                              float.PositiveInfinity,
                                                              collisionFilter,
                                                              0,
                                                              aimRayCallback);

            PhysicsManager.Instance.QueueRayIntersectionQuery(targetRay,
                                                              float.PositiveInfinity,
                                                              collisionFilter,
                                                              0,
                                                              targetRayCallback);
        }

        /// <summary>
        /// The aim ray's hit normal, body and position are stored on the player itself.
        /// </summary>
        private void AimRayCallback(RayIntersectResult result)
        {
            Player self = (Player)this.Entity;
            self.RayHitNormal = result.hitNormal;
            self.RayHitBody = result.hitBody;
            self.RayHitPosition = result.GetHitPos();
        }

        /// <summary>
        /// Kept for UpdateWorldState, which sets TargetVisible from it.
        /// </summary>
        private void TargetRayCallback(RayIntersectResult result)
        {
            rayHitBody = result.hitBody;
        }

        public Player Player { get { return (Player)this.Entity; } }
        public Player KillTarget { get { return killTarget.Target; } }
        public WorldState WorldState { get { return worldState; } }
        public int ActionsDown { get { return actionsDown; } set { actionsDown = value; } }
        public PathFinder PathFinder { get { return pathFinder; } }
        /// <summary>
        /// Each level sets aim tuning and path costs for jump pads, jumps and katana jumps. Higher
        /// levels aim faster with less error and make jump routes cheaper to choose. GodLike snaps
        /// the aim to the target and leaves the spring values unchanged.
        /// </summary>
        public BotSkill BotSkill
        {
            set
            {
                switch (value)
                {
                    case BotSkill.Easy:
                        aimSpeed = 2.0f;
                        aimReaction = 1.0f;
                        aimError = 20.0f;
                        pathFinder.JumpPadCost = 100.0f;
                        pathFinder.JumpAdditionalCost = 150.0f;
                        pathFinder.KatanaJumpAdditionalCost = 200.0f;
                        break;
                    case BotSkill.Medium:
                        aimSpeed = 3.0f;
                        aimReaction = 1.0f;
                        aimError = 15.0f;
                        pathFinder.JumpPadCost = 50.0f;
                        pathFinder.JumpAdditionalCost = 50.0f;
                        pathFinder.KatanaJumpAdditionalCost = 100.0f;
                        break;
                    case BotSkill.Hard:
                        aimSpeed = 5.0f;
                        aimReaction = 1.0f;
                        aimError = 5.0f;
                        pathFinder.JumpPadCost = 15.0f;
                        pathFinder.JumpAdditionalCost = 5.0f;
                        pathFinder.KatanaJumpAdditionalCost = 15.0f;
                        break;
                    case BotSkill.GodLike:
                        instantAim = true;
                        pathFinder.JumpPadCost = 15.0f;
                        pathFinder.JumpAdditionalCost = 5.0f;
                        pathFinder.KatanaJumpAdditionalCost = 15.0f;
                        break;
                }
                botSkill = value;
            }
            get { return botSkill; }
        }

        public Vector3 Position { get { return position; } }
        public Vector3 TargetPosition { get { return targetPosition; } }
        public Vector3 EnemyFlagPosition { get { return enemyFlagPosition; } }
        public Vector3 FriendlyFlagPosition { get { return friendlyFlagPosition; } }
        public Vector3 FriendlyFlagHomePosition { get { return friendlyFlagHomePosition; } }
        /// <summary>
        /// True only when no search is running and no path is left to follow.
        /// </summary>
        public bool PathFinderIdle { get { return !pathFinder.StillSearching && currentPath.Count == 0; } }
        public CtfRole CtfRole
        {
            get { return ctfRole; }
            set { ctfRole = value; }
        }

        private EntityReference<Player> killTarget = new EntityReference<Player>();
        private Queue<Action> actionPlan = new Queue<Action>();
        private List<ItemPickup> availableItems = new List<ItemPickup>();
        private WorldState worldState = new WorldState();
        /// <summary>
        /// The think interval: one second between target checks, replans and new aim errors.
        /// </summary>
        private GameTimer thinkTimer = new GameTimer(TimeSpan.FromSeconds(1.0));

        /// <summary>
        /// These defaults match the Medium skill values.
        /// </summary>
        private float aimError = 15.0f;
        private float aimSpeed = 3.0f;
        private float aimReaction = 1.0f;
        private PathFinder pathFinder = new PathFinder();
        /// <summary>
        /// Links to follow, in reverse order: the last element is the next link.
        /// </summary>
        private List<Link> currentPath = new List<Link>();
        /// <summary>
        /// Links walked since the last fresh path, oldest first. UpdatePathFromPathFinder matches
        /// them against a new path.
        /// </summary>
        private List<Link> pathFollowedSoFar = new List<Link>();
        private List<Vector3> obstructions = new List<Vector3>();
        /// <summary>
        /// Time on one link before the bot is teleported along it. StuckJumpTime is the earlier
        /// point at which it starts pressing Jump.
        /// </summary>
        private static readonly TimeSpan StuckTeleportTime = TimeSpan.FromSeconds(3.0);
        private static readonly TimeSpan StuckJumpTime = TimeSpan.FromSeconds(1.0);
        /// <summary>
        /// Interval between the katana jump steps UpdateInThread handles.
        /// </summary>
        private GameTimer katanaJumpTimer = new GameTimer(TimeSpan.FromSeconds(0.2));

        private BotSkill botSkill = BotSkill.Medium;
        private OutputCallback<RayIntersectResult> aimRayCallback;
        private OutputCallback<RayIntersectResult> targetRayCallback;

        /// <summary>
        /// The waypoint nearest the moving goal at the last search, so FindPathToMovingPosition can
        /// skip re-searching.
        /// </summary>
        private Waypoint previousTargetWaypoint;
        private bool strafeClockwise;
        private Goal currentGoal;
        private Vector3 moveDirection;
        private Vector3 aimPosition;
        private Vector3 aimVelocity;
        private Vector3 aimRandomError;
        private bool instantAim;
        private bool botIsFollowingPath;
        private TimeSpan travelTime;
        /// <summary>
        /// How many of the last links in currentPath are reverse links that undo walked ones.
        /// </summary>
        private int numBackTrackLinks;
        private bool newSearchStarted;

        private CtfRole ctfRole;

        private Action prevAction;
        /// <summary>
        /// Set while a flag carrier near home waits for its own flag to come back before capturing.
        /// </summary>
        private bool waitingForFlagToReturn;

        /// <summary>
        /// Jump pad progress for the current link, reset to Start whenever a link is popped or the
        /// path resets.
        /// </summary>
        private int linkState;

        public enum JumpPadState
        {
            Start,
            InAir
        }

        /// <summary>
        /// Action flags built during an update and sent to the player on the next Synchronize.
        /// </summary>
        private int actionsDown;
        private Player.StateFlag stateFlags;
        /// <summary>
        /// Body first hit by the last ray toward the target, written by TargetRayCallback.
        /// </summary>
        private RigidBody rayHitBody;
        private Vector3 position;
        private Vector3 velocity;
        private Vector3 targetPosition;
        private Vector3 targetVelocity;
        private Vector3 enemyFlagPosition;
        private Vector3 friendlyFlagPosition;
        private Vector3 friendlyFlagHomePosition;
        private bool isInPortal;
    }
}
