/*
 * Sends the local player's state to network peers through a NetworkGamer that other code assigns.
 * SendUpdate writes position, velocity, aim and state flags each time it is called, with in-order
 * delivery. Loadout and settings go reliably to everyone or to one recipient. Handlers hooked up
 * in Initialize send weapon, reload, block and portal events as they happen. Update latches the
 * player's short-lived Jumped flag, so the next SendUpdate reports the jump even when updates and
 * sends do not line up.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using System.Linq;

namespace Sollevia
{
    /// <summary>
    /// Handles sending player state to other machines. Used by the local player.
    /// </summary>
    public class LocalPlayerNetworkComponent : EntityComponent
    {
        private LocalNetworkGamer networkGamer;
        public LocalNetworkGamer NetworkGamer { get { return networkGamer; } set { networkGamer = value; } }

        /// <summary>
        /// Set by Update and cleared by SendUpdate once the jump has been reported.
        /// </summary>
        private bool jumped = false;

        public override void Initialize()
        {
            Player pl = (Player)Entity;
            pl.SelectedWeaponChanged += SelectedWeaponChanged;
            pl.WeaponFired += WeaponFired;
            pl.WeaponAltFired += WeaponAltFired;
            pl.ReloadStarted += StartReload;
            pl.TryBlockChanged += TryBlockChanged;
            // Portal events are sent only if the player has a PortalComponent.
            PortalComponent portal = pl.GetComponent<PortalComponent>();
            if (portal != null)
            {
                portal.EnterPortalEvent += EnterPortalEvent;
            }
        }

        public void Update(TimeSpan elapsedTime)
        {
            Player pl = (Player)Entity;
            if (pl.Jumped)
            {
                jumped = true;
            }
        }

        public void SendUpdate(PacketWriter packetWriter)
        {
            Player pl = (Player)Entity;

            packetWriter.Write(PacketType.PlayerUpdate);
            packetWriter.WritePosition(pl.Position);
            packetWriter.WriteVelocity(pl.Velocity);
            packetWriter.WritePosition(pl.RayHitPosition);

            // Only the eye-to-aim distance is sent, packed by WriteShortFloat over the 0 to 1000
            // range.
            Vector3 aimDir = pl.AimPosition - pl.EyePosition;
            float aimLength = aimDir.Length();
            packetWriter.WriteShortFloat(aimLength, 0, 1000);
            
            Player.StateFlag stateFlags = pl.StateFlags;
            // The Jump bit reflects only the latch. Any Jump bit already in the player's flags is
            // cleared.
            if(jumped)
            {
                jumped = false;
                stateFlags |= Player.StateFlag.Jump;
            }
            else
            {
                stateFlags &= ~Player.StateFlag.Jump;
            }
            // The flags are sent as a single byte. Fields are written in a fixed order that any
            // reader must follow.
            packetWriter.Write((byte)stateFlags);

            // The ground normal is added only when LegsReady is clear, so the packet length
            // depends on that bit.
            if ((stateFlags & Player.StateFlag.LegsReady) == 0)
            {
                packetWriter.WriteNormal(pl.GroundNormal);
            }

            // Stamped with the local level time in seconds.
            packetWriter.Write((float)Game.Instance.LocalLevelTime.TotalSeconds);
            networkGamer.SendData(packetWriter, SendDataOptions.InOrder);
        }

        public void SendPlayerLoadout(PacketWriter packetWriter, NetworkGamer recipient)
        {
            Player pl = (Player)Entity;
            packetWriter.Write(PacketType.PlayerLoadout);
            packetWriter.Write(pl.HasHelmet);
            packetWriter.Write(pl.HasVest);
            // Each weapon is sent as its type, clip ammo and spare ammo, each cast to a single
            // byte.
            packetWriter.Write((byte)pl.Weapons.Count);
            foreach (Weapon wp in pl.Weapons)
            {
                packetWriter.Write((sbyte)wp.WeaponType);
                packetWriter.Write((byte)wp.AmmoInClip);
                packetWriter.Write((byte)wp.SpareAmmo);
            }
            if (pl.SelectedWeapon != null)
            {
                packetWriter.Write((sbyte)pl.SelectedWeapon.WeaponType);
            }
            else
            {
                // -1 marks that no weapon is selected.
                packetWriter.Write((sbyte)-1);
            }
            // Without a recipient, XNA's SendData goes to every gamer in the session.
            if(recipient == null)
                networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
            else
                networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, recipient);
        }

        public void SendPlayerSettings(PacketWriter packetWriter, NetworkGamer recipient)
        {
            Player pl = (Player)Entity;
            packetWriter.Write(PacketType.PlayerSettings);
            packetWriter.Write(pl.Name);
            packetWriter.Write(pl.PlayerColor);
            packetWriter.Write((byte)pl.Team);
            if (recipient == null)
                networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
            else
                networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, recipient);
        }

        /// <summary>
        /// Event handlers reuse the NetworkManager's shared writer and send at once, reliably and
        /// in order. Without a network gamer (a local game, or still loading) they send nothing.
        /// </summary>
        private void SelectedWeaponChanged(Player player)
        {
            if (networkGamer == null)
                return;
            PacketWriter packetWriter = ComponentBase<NetworkManager>.Instance.PacketWriter;
            packetWriter.Write(PacketType.PlayerWeaponChanged);
            packetWriter.Write((sbyte)player.SelectedWeapon.WeaponType);
            networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }

        private void WeaponFired(Player sender)
        {
            if (networkGamer == null)
                return;
            PacketWriter packetWriter = ComponentBase<NetworkManager>.Instance.PacketWriter;
            packetWriter.Write(PacketType.PlayerWeaponFire);
            packetWriter.Write((byte)sender.SelectedWeapon.AmmoInClip);
            packetWriter.Write((byte)sender.SelectedWeapon.SpareAmmo);
            networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }

        private void WeaponAltFired(Player sender)
        {
            if (networkGamer == null)
                return;
            PacketWriter packetWriter = ComponentBase<NetworkManager>.Instance.PacketWriter;
            packetWriter.Write(PacketType.PlayerWeaponAltFire);
            packetWriter.Write((byte)sender.SelectedWeapon.AmmoInClip);
            packetWriter.Write((byte)sender.SelectedWeapon.SpareAmmo);
            networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }

        private void StartReload(Player sender)
        {
            if (networkGamer == null)
                return;
            PacketWriter packetWriter = ComponentBase<NetworkManager>.Instance.PacketWriter;
            packetWriter.Write(PacketType.PlayerStartReload);
            networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }

        private void TryBlockChanged(Player sender)
        {
            if (networkGamer == null)
                return;
            // Block changes are sent only while a katana is selected.
            Katana katana = sender.SelectedWeapon as Katana;
            if (katana != null)
            {
                PacketWriter packetWriter = ComponentBase<NetworkManager>.Instance.PacketWriter;
                packetWriter.Write(PacketType.PlayerTryBlock);
                packetWriter.Write(katana.TryBlock);
                networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
            }
        }

        private void EnterPortalEvent(Portal portal)
        {
            if (networkGamer == null)
                return;
            PacketWriter packetWriter = ComponentBase<NetworkManager>.Instance.PacketWriter;
            packetWriter.Write(PacketType.PlayerEnterPortal);
            // The portal is identified by its position in the BlockManager portal list, sent as
            // one byte. Receivers need the same list order.
            int num = ComponentBase<BlockManager>.Instance.Portals.IndexOf(portal);
            packetWriter.Write((byte)num);
            packetWriter.Write((float)Game.Instance.LocalLevelTime.TotalSeconds);
            networkGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }
    }
}
