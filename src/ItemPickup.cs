using System;

namespace Sollevia
{
    /// <summary>
    /// The item shown over an ItemSpawn, and what taking it does to a player. Health packs heal up
    /// to 100, or up to 150 for the small and mega packs; armour goes up to 100.
    /// </summary>
    public class ItemPickup : Entity
    {
        private const int MaxHealth = 150;
        private const int NormalHealth = 100;
        private const int MaxArmor = 100;

        /// <summary>
        /// Health given by the four health packs (in ItemType order) and the health each may raise
        /// a player to.
        /// </summary>
        private static readonly int[] healthAmounts = { 10, 25, 50, 100 };
        private static readonly int[] healthLimits = { MaxHealth, NormalHealth, NormalHealth, MaxHealth };

        private const int ArmorRepairAmount = 10;

        /// <summary>
        /// Models in ItemType order; weapons show their own model.
        /// </summary>
        private static readonly string[] modelNames =
        {
            "Items/small_health_pack", "Items/medium_health_pack", "Items/big_health_pack", "Items/mega_health_pack",
            "Items/armored_vest", "Characters/helmet", "Items/armor_repair",
            "Weapons/mp5", "Weapons/shotgun", "Weapons/banana_cocktail", "Weapons/rocket_launcher", "Weapons/shock_rifle",
            "Weapons/coco_flash",
        };

        private ItemType itemType;

        public ItemType ItemType { get { return itemType; } }

        /// <summary>
        /// The block type names are the item type names with spaces, e.g. "Small Health Pack".
        /// </summary>
        public ItemPickup(string blockTypeName)
        {
            itemType = (ItemType)Enum.Parse(typeof(ItemType), blockTypeName.Replace(" ", ""));
            modelName = modelNames[(int)itemType];
        }

        public override void Initialize()
        {
            if (itemType == ItemType.MachineGun)
            {
                // Part 1 of the machine gun model is the left-hand gun of dual wielding, so the
                // item shows part 0 only.
                SolleviaModel gunModel = Game.Instance.Content.Load<SolleviaModel>(modelName);
                model = new SolleviaModel();
                model.ModelParts.Add(gunModel.ModelParts[0]);
                model.CalculateBoundingBox();
            }

            base.Initialize();

            SetTechnique("DrawWithShadowMapToon");
        }

        /// <summary>
        /// A weapon can be taken while the player lacks it, has it short of ammo, or holds a single
        /// machine gun.
        /// </summary>
        public bool PlayerCanPickupItem(Player player)
        {
            switch (itemType)
            {
                case ItemType.SmallHealthPack:
                case ItemType.MediumHealthPack:
                case ItemType.BigHealthPack:
                case ItemType.MegaHealthPack:
                    return player.Health < healthLimits[(int)itemType];
                case ItemType.ArmoredVest:
                case ItemType.ArmorRepair:
                    return player.Armor < MaxArmor;
                case ItemType.Helmet:
                    return !player.HasHelmet;
                default:
                    WeaponType weaponType = GetWeaponTypeFromItemType(itemType);
                    Weapon weapon = player.Weapons.Find(x => x.WeaponType == weaponType);
                    if (weapon == null)
                        return true;
                    MachineGun machineGun = weapon as MachineGun;
                    if (machineGun != null && !machineGun.DualWield)
                        return true;
                    return weapon.TotalAmmo < weapon.MaxAmmoInClip + weapon.MaxSpareAmmo;
            }
        }

        /// <summary>
        /// Nothing is ever taken away: health over a pack's limit stays as it is. A weapon goes
        /// through Player.PickupWeapon, which adds it or joins it to the one the player holds.
        /// </summary>
        public void PlayerPickupItem(Player player)
        {
            int health = player.Health;
            int armor = player.Armor;

            switch (itemType)
            {
                case ItemType.SmallHealthPack:
                case ItemType.MediumHealthPack:
                case ItemType.BigHealthPack:
                case ItemType.MegaHealthPack:
                    player.Health = Math.Max(health, Math.Min(health + healthAmounts[(int)itemType], healthLimits[(int)itemType]));
                    break;
                case ItemType.ArmoredVest:
                    player.Armor = MaxArmor;
                    player.HasVest = true;
                    break;
                case ItemType.ArmorRepair:
                    player.Armor = Math.Max(armor, Math.Min(armor + ArmorRepairAmount, MaxArmor));
                    break;
                case ItemType.Helmet:
                    player.HasHelmet = true;
                    break;
                default:
                    player.PickupWeapon(EntityManager.Instance.GetWeapon(GetWeaponTypeFromItemType(itemType)));
                    break;
            }

            TextManager.Instance.AddFloatingText(player.Position, player.Health - health, player.Armor - armor);
            GameMode.Instance.OnPlayerPickupItem(player, itemType);
        }

        /// <summary>
        /// WeaponType.None for health and armour items.
        /// </summary>
        public static WeaponType GetWeaponTypeFromItemType(ItemType itemType)
        {
            // Both enums list the six weapons in the same order.
            if (itemType < ItemType.MachineGun)
                return WeaponType.None;
            return (WeaponType)(itemType - ItemType.MachineGun + (int)WeaponType.MachineGun);
        }

        /// <summary>
        /// The katana has no item, so it and None throw.
        /// </summary>
        public static ItemType GetItemTypeFromWeaponType(WeaponType weaponType)
        {
            if (weaponType < WeaponType.MachineGun || weaponType >= WeaponType.Count)
                throw new ArgumentOutOfRangeException("weaponType");
            return (ItemType)(weaponType - WeaponType.MachineGun + (int)ItemType.MachineGun);
        }
    }
}
