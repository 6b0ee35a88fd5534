// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class Player : Entity
    {
        [Flags]
        public enum StateFlag : byte { Alive = 1, OnGround = 2, Jump = 4, Jumping = 8, LegsReady = 16, Ragdoll = 32, Reloading = 64, Shooting = 128, Active = 0 }
        public static class ActionFlags { public const int Jump = 1, Primary = 2, Secondary = 4, ShootKatana = 8; }
        public Player(PlayerType playerType) { throw new NotImplementedException(); }
        public PlayerType PlayerType { get; }
        public StateFlag StateFlags { get; }
        public bool Alive { get; }
        public bool OnGround { get; set; }
        public bool Jumped { get; set; }
        public void Respawn() { throw new NotImplementedException(); }
        public void StartRespawnTimer() { throw new NotImplementedException(); }
        public GameTimer FlashTimer { get; }
        public void FlashPlayer(float interpolant) { throw new NotImplementedException(); }
        public float AlphaTransparency { get; }
        public void PlaceFootPrint(FootPrintType footPrint) { throw new NotImplementedException(); }
        public int Health { get; set; }
        public int Armor { get; set; }
        public bool HasHelmet { get; set; }
        public bool HasVest { get; set; }
        public void Hit(Player aggressor, int damageAmount, DamageType damageType, Vector3 damageDirection) { throw new NotImplementedException(); }
        public void Killed(Player aggressor, int damageAmount, DamageType damageType, Vector3 damageDirection, ref PlayerAnimationComponent.AnimationID deathAnimation) { throw new NotImplementedException(); }
        public string Name { get; set; }
        public Color PlayerColor { get; set; }
        public Team Team { get; set; }
        public bool IsFriendly(Player other) { throw new NotImplementedException(); }
        public int Kills { get; set; }
        public int Deaths { get; set; }
        public int FlagCaps { get; set; }
        public PlayerIndex LocalPlayerIndex { get; }
        public void SetLocalPlayerIndex(PlayerIndex index) { throw new NotImplementedException(); }
        public ControlStyle ControlStyle { get; }
        public float Sensitivity { get; }
        public bool MinimalHud { get; }
        public void LoadPlayerSettings() { throw new NotImplementedException(); }
        public Vector2 CrosshairNormalisedPosition { get; set; }
        public void DrawCrosshair(Camera camera) { throw new NotImplementedException(); }
        public Ray GetCrosshairRay() { throw new NotImplementedException(); }
        public float GetTurnAmount(TimeSpan elapsedTime) { throw new NotImplementedException(); }
        public int ActionsDown { get; set; }
        public void OverrideActionsDown(int actionsDown) { throw new NotImplementedException(); }
        public bool IsActionDown(InputAction action) { throw new NotImplementedException(); }
        public bool IsActionPressed(InputAction action) { throw new NotImplementedException(); }
        public Vector2 MoveDirection { get; set; }
        public Vector3 LookDirection { get; }
        public Vector3 GroundNormal { get; set; }
        public void OnHitGround(float fallSpeed) { throw new NotImplementedException(); }
        public Vector3 EyePosition { get; }
        public Vector3 AimEyePosition { get; set; }
        public Vector3 AimPosition { get; set; }
        public Vector3? AutoAimPosition { get; set; }
        public Ray EyeAimRay { get; }
        public Vector3 RayHitPosition { get; set; }
        public Vector3 RayHitNormal { get; set; }
        public RigidBody RayHitBody { get; set; }
        public bool ObstacleInTheWay { get; set; }
        public int NeckBone { get; }
        public int BackBone { get; }
        public int LeftFingersBone { get; }
        public int LeftWristBone { get; }
        public int RightWristBone { get; }
        public List<Weapon> Weapons { get; }
        public Weapon SelectedWeapon { get; }
        public void AddWeapon(Weapon weapon) { throw new NotImplementedException(); }
        public void RemoveWeapons() { throw new NotImplementedException(); }
        public void PickupWeapon(Weapon weapon) { throw new NotImplementedException(); }
        public void SelectWeapon(WeaponType weaponType) { throw new NotImplementedException(); }
        public bool CanSelectWeapon(WeaponType weaponType) { throw new NotImplementedException(); }
        public T GetWeapon<T>() where T : Weapon { throw new NotImplementedException(); }
        public void WeaponFire() { throw new NotImplementedException(); }
        public void WeaponAltFire() { throw new NotImplementedException(); }
        public void StartReload() { throw new NotImplementedException(); }
        public bool CancelReload { get; }
        public bool TryBlock(Vector3 attackDirection, WeaponType weaponType) { throw new NotImplementedException(); }
        public void OnShotgunShellInserted() { throw new NotImplementedException(); }
        public void OnShotgunReloadEnding() { throw new NotImplementedException(); }
        public event PlayerEventHandler SelectedWeaponChanged;
        public event PlayerEventHandler WeaponFired;
        public event PlayerEventHandler WeaponAltFired;
        public event PlayerEventHandler ReloadStarted;
        public event PlayerEventHandler TryBlockChanged;
    }
}
