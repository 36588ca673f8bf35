/*
 * Names the unique-item categories and sorts an item into one of three class targets from its
 * weapon, armour and accessory flags. Two broader categories, gear and jewels, count as guaranteed
 * without being class targets.
 */
namespace Beyond.Core
{
    public static class ProphecyUniqueRules
    {
        public const string Weapons = "unique_weapons";
        public const string Armour = "unique_armour";
        public const string Accessories = "unique_accessories";

        public static bool IsClassTarget(string category) =>
            category == Weapons ||
            category == Armour ||
            category == Accessories;

        public static bool IsGuaranteed(string category) =>
            IsClassTarget(category) ||
            category == "unique_gear" ||
            category == "unique_jewels";

        public static string Classify(
            bool weapon,
            bool armour,
            bool accessory,
            bool nativeUniqueJewel = false)
        {
            // A native unique jewel is filed under accessories before the flags are looked at.
            if (nativeUniqueJewel)
                return Accessories;
            // Exactly one flag must be set; none or several gives an empty string, which
            // IsClassTarget and IsGuaranteed both reject.
            if ((weapon ? 1 : 0) + (armour ? 1 : 0) + (accessory ? 1 : 0) != 1)
                return "";
            if (weapon)
                return Weapons;
            return armour ? Armour : Accessories;
        }
    }
}
