// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class ItemPickup : Entity
    {
        public ItemPickup(string blockTypeName) { throw new NotImplementedException(); }
        public ItemType ItemType { get { throw new NotImplementedException(); } }
        public bool PlayerCanPickupItem(Player player) { throw new NotImplementedException(); }
        public void PlayerPickupItem(Player player) { throw new NotImplementedException(); }
        public static WeaponType GetWeaponTypeFromItemType(ItemType itemType) { throw new NotImplementedException(); }
        public static ItemType GetItemTypeFromWeaponType(WeaponType weaponType) { throw new NotImplementedException(); }
    }
}
