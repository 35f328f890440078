namespace Raid.Gameplay.Weapons.PlayerMelee
{
    /// <summary>
    /// Геометрия hit-области удара.
    /// </summary>
    public enum PlayerMeleeAttackGeometryMode : int
    {
        /// <summary>
        /// The int values are explicit, so any stored or serialized numbers stay stable if members
        /// are reordered.
        /// </summary>
        HorizontalFromWeaponMount = 0,

        VerticalFromBottom = 1
    }
}
