namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>
    /// Определяет, как в локальных координатах игрока формируется положение хитбокса атаки.
    /// </summary>
    public enum PlayerMeleeAttackGeometryType
    {
        // Хитбокс расположен около точки крепления оружия и вытянут влево или вправо.
        HorizontalFromWeaponMount = 0,

        // Хитбокс вытянут по вертикали от нижней границы.
        VerticalFromBottom = 1
    }
}
