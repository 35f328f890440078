using Raid.Gameplay.Creatures;

namespace Raid.Composition.Gameplay.Rooms
{
    /// <summary>
    /// Чистая проверка eligibility Room Exit transition на boundary компоновки.
    /// </summary>
    public static class RoomExitTransitionEligibility
    {
        /// <summary>
        /// Возвращает <see langword="true"/>, когда authoritative жизненный цикл разрешает выход.
        /// </summary>
        /// <param name="lifecyclePhase">Authoritative фаза жизненного цикла игрока.</param>
        /// <param name="isCombatAlive">Совпадающий факт <see cref="CreatureCombatState.IsAlive"/>.</param>
        /// <returns>Успех только для <see cref="CreatureLifecyclePhase.Alive"/> и внутренне живого состояния.</returns>
        public static bool IsPlayerAlive(
            CreatureLifecyclePhase lifecyclePhase,
            bool isCombatAlive)
        {
            return lifecyclePhase == CreatureLifecyclePhase.Alive && isCombatAlive;
        }

        /// <summary>
        /// Определяет, может ли оркестратор начать scene transition на текущей upstream-границе.
        /// </summary>
        /// <param name="hasPlayerContact">Контакт игрока с выходом остаётся активным.</param>
        /// <param name="isConditionSatisfied">Условие выхода удовлетворено.</param>
        /// <param name="lifecyclePhase">Authoritative фаза игрока.</param>
        /// <param name="isCombatAlive">Совпадающий внутренний факт живости.</param>
        /// <returns>Успех только при одновременном подтверждении контакта, условия и player-aliveness.</returns>
        public static bool CanStart(
            bool hasPlayerContact,
            bool isConditionSatisfied,
            CreatureLifecyclePhase lifecyclePhase,
            bool isCombatAlive)
        {
            return hasPlayerContact &&
                isConditionSatisfied &&
                IsPlayerAlive(lifecyclePhase, isCombatAlive);
        }
    }
}
