using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;

namespace Sollevia
{
    /// <summary>
    /// Keeps a projectile the same on every machine. The owner's machine announces it, sends its
    /// motion with every update, its portal entries and its explosion; the other machines create a
    /// remote copy and follow those. The NetworkManager reads the packet type and the projectile id
    /// before handing a packet over.
    /// </summary>
    public class ProjectileNetworkComponent : EntityComponent
    {
        private static ushort lastLocalProjectileId;

        /// <summary>
        /// The owner's network gamer, on the owner's machine only; null on the other machines.
        /// </summary>
        private LocalNetworkGamer networkGamer;
        private ushort localProjectileId;
        private ProjectileState? receivedState;

        public override void Initialize()
        {
            PortalComponent portal = entity.GetComponent<PortalComponent>();
            if (portal != null)
            {
                portal.EnterPortalEvent += EnterPortalEvent;
            }
        }

        /// <summary>
        /// Called by the projectile once it is set up. A projectile of a local player is announced
        /// to everyone; the others arrive as remote projectiles.
        /// </summary>
        public void OnEntityCreate()
        {
            Projectile projectile = (Projectile)entity;
            receivedState = null;
            networkGamer = null;

            if (projectile.NetworkType != EntityNetworkType.Local || projectile.Owner == null)
            {
                return;
            }
            LocalPlayerNetworkComponent ownerNetwork = projectile.Owner.GetComponent<LocalPlayerNetworkComponent>();
            if (ownerNetwork == null || ownerNetwork.NetworkGamer == null)
            {
                return;
            }
            networkGamer = ownerNetwork.NetworkGamer;
            localProjectileId = ++lastLocalProjectileId;

            // Must match NetworkManager.ReceiveProjectileCreated.
            PacketWriter packetWriter = ComponentBase<NetworkManager>.Instance.PacketWriter;
            packetWriter.Write(PacketType.ProjectileCreated);
            packetWriter.Write(localProjectileId);
            packetWriter.Write((sbyte)projectile.ProjectileType);
            switch (projectile.ProjectileType)
            {
                case ProjectileType.Rocket:
                case ProjectileType.ShockBall:
                    packetWriter.WritePosition(projectile.Position);
                    packetWriter.WritePosition(projectile.TargetPosition);
                    packetWriter.WriteNormal(projectile.TargetNormal);
                    packetWriter.Write(projectile.Velocity.Length());
                    break;
                case ProjectileType.CocoFlash:
                case ProjectileType.Banana:
                    packetWriter.WritePosition(projectile.Position);
                    packetWriter.WriteCompressedQuaternion(projectile.Rotation);
                    packetWriter.WriteVelocity(projectile.Velocity);
                    packetWriter.WriteAngularVelocity(projectile.AngularVelocity);
                    if (projectile.ProjectileType == ProjectileType.Banana)
                    {
                        packetWriter.Write((float)projectile.ExplosionTimeLeft.TotalSeconds);
                    }
                    break;
            }
            networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }

        /// <summary>
        /// A remote projectile takes the motion last received.
        /// </summary>
        public void Update(TimeSpan elapsedTime)
        {
            if (receivedState.HasValue)
            {
                ProjectileState state = receivedState.Value;
                entity.Position = state.Position;
                entity.Rotation = state.Rotation;
                entity.Velocity = state.Velocity;
                entity.AngularVelocity = state.AngularVelocity;
                receivedState = null;
            }
        }

        /// <summary>
        /// Only the owner's machine tells of an explosion.
        /// </summary>
        public void OnExplode(Vector3 hitNormal)
        {
            if (networkGamer == null)
            {
                return;
            }

            // Must match NetworkManager.ReceiveProjectileExplode.
            PacketWriter packetWriter = ComponentBase<NetworkManager>.Instance.PacketWriter;
            packetWriter.Write(PacketType.ProjectileExplode);
            packetWriter.Write(localProjectileId);
            packetWriter.WritePosition(entity.Position);
            packetWriter.WriteNormal(hitNormal);
            ShockProjectile shockProjectile = entity as ShockProjectile;
            if (shockProjectile != null)
            {
                packetWriter.Write(shockProjectile.HitByShockRifle);
            }
            networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
            networkGamer = null;
        }

        /// <summary>
        /// Sent by the owner's machine with every network update, except while in a portal.
        /// </summary>
        public void SendUpdate(PacketWriter packetWriter)
        {
            if (networkGamer == null || entity.GetComponent<PortalComponent>().InPortal)
            {
                return;
            }

            packetWriter.Write(PacketType.ProjectileUpdate);
            packetWriter.Write(localProjectileId);
            packetWriter.WritePosition(entity.Position);
            packetWriter.WriteCompressedQuaternion(entity.Rotation);
            packetWriter.WriteVelocity(entity.Velocity);
            packetWriter.WriteAngularVelocity(entity.AngularVelocity);
            packetWriter.Write((float)Game.Instance.LocalLevelTime.TotalSeconds);
            networkGamer.SendData(packetWriter, SendDataOptions.InOrder);
        }

        public void ReceiveUpdate(PacketReader packetReader)
        {
            ProjectileState state = new ProjectileState();
            state.Position = packetReader.ReadPosition();
            state.Rotation = packetReader.ReadCompressedQuaternion();
            state.Velocity = packetReader.ReadVelocity();
            state.AngularVelocity = packetReader.ReadAngularVelocity();
            state.SendTime = TimeSpan.FromSeconds(packetReader.ReadSingle());
            receivedState = state;
        }

        /// <summary>
        /// The remote copy enters the same portal from where the owner's copy entered it. Motion
        /// received before the entry is dropped.
        /// </summary>
        public void ReceiveEnterPortal(PacketReader packetReader)
        {
            byte portalIndex = packetReader.ReadByte();
            Vector3 position = packetReader.ReadPosition();

            List<Portal> portals = ComponentBase<BlockManager>.Instance.Portals;
            if (portalIndex < portals.Count)
            {
                receivedState = null;
                entity.Position = position;
                portals[portalIndex].EntityEnter(entity);
            }
        }

        private void EnterPortalEvent(Portal portal)
        {
            if (networkGamer == null)
            {
                return;
            }

            PacketWriter packetWriter = ComponentBase<NetworkManager>.Instance.PacketWriter;
            packetWriter.Write(PacketType.ProjectileEnterPortal);
            packetWriter.Write(localProjectileId);
            // Sent as an index, so every machine must hold the portals in the same order.
            packetWriter.Write((byte)ComponentBase<BlockManager>.Instance.Portals.IndexOf(portal));
            packetWriter.WritePosition(entity.Position);
            networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }
    }
}
