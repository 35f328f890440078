/*
 * Turns the per-tick dash result into a PlayerDashAttackFrame that stays readable through
 * CurrentFrame for the whole dash. FixedTick must run after the dash step for the tick has been
 * computed. An inactive step clears the frame, a step that started this tick builds a new one, and
 * any other active tick leaves the existing frame in place. When a dash starts, a new dash attack
 * id is minted, then the optional run-card rules are asked for an explosive gift first and a
 * contact attack second; with no rules or no result the frame is empty.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Space;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Фиксированный симулятор атаки, создаваемой только активным dash.
    ///
    /// RunProgression и player effective stats могут подготовить explosive gift или
    /// контактную атаку dash.
    /// </summary>
    public sealed class PlayerDashAttackSim
    {
        /// <summary>
        /// Null is allowed and means dashes never carry an attack.
        /// </summary>
        private readonly PlayerDashRunCardRules? _runCardRules;
        /// <summary>
        /// Counter behind the attack ids. It only grows, including across Reset, so each started
        /// dash gets a distinct sequence number.
        /// </summary>
        private ulong _attackSequence;

        /// <summary>Создает dash attack симулятор.</summary>
        public PlayerDashAttackSim(PlayerDashRunCardRules? runCardRules)
        {
            _runCardRules = runCardRules;
            Reset();
        }

        /// <summary>Текущий frame атаки dash. Пустой, когда dash не активен.</summary>
        public PlayerDashAttackFrame CurrentFrame { get; private set; }

        /// <summary>Обновляет attack frame по результату уже выполненного dash step.</summary>
        public void FixedTick(
            EntityId ownerEntityId,
            PlayerDashStep dashStep,
            CreatureEffectiveStats effectiveStats)
        {
            if (!ownerEntityId.IsInitialized)
                throw new ArgumentException(
                    "Owner Entity Id должен быть инициализирован.",
                    nameof(ownerEntityId));
            if (!effectiveStats.IsInitialized)
                throw new ArgumentException(
                    "Effective stats должны быть инициализированы.",
                    nameof(effectiveStats));
            // Any tick without an active dash drops the frame, so a finished dash no longer
            // reports an attack.
            if (!dashStep.IsActive)
            {
                Reset();
                return;
            }

            // Frame создается только на tick, где dash начался.
            if (!dashStep.StartedThisTick)
                return;

            // The sequence advances before the null-rules check, so a number is used up even when
            // no frame results.
            CreatureAttackId attackId =
                CreatureAttackId.FromSourceChannelSequence(
                    ownerEntityId,
                    CreatureAttackChannel.Dash,
                    GetNextAttackSequence());

            if (_runCardRules is null)
            {
                CurrentFrame = PlayerDashAttackFrame.None;
                return;
            }

            // A gift takes precedence. If it is not produced, for example because its chance roll
            // fails, the contact-attack path is tried with the same attack id.
            if (_runCardRules.TryCreateExplosiveGift(
                    attackId,
                    ownerEntityId,
                    effectiveStats,
                    out PlayerDashExplosiveGiftSnapshot explosiveGift))
            {
                CurrentFrame = new PlayerDashAttackFrame(
                    explosiveGift,
                    dashStep.Direction);
                return;
            }

            if (_runCardRules.TryCreateAttack(
                    attackId,
                    ownerEntityId,
                    effectiveStats,
                    out Combat.CreatureAttackPayload attack))
            {
                CurrentFrame = new PlayerDashAttackFrame(attack, dashStep.Direction);
            }
            else
            {
                CurrentFrame = PlayerDashAttackFrame.None;
            }
        }

        /// <summary>Сбрасывает активную атаку. Монотонный sequence не откатывается.</summary>
        public void Reset()
        {
            CurrentFrame = PlayerDashAttackFrame.None;
        }

        private ulong GetNextAttackSequence()
        {
            // Checking before the increment makes ulong.MaxValue itself the last value returned;
            // the next call throws instead of wrapping to zero.
            if (_attackSequence == ulong.MaxValue)
                throw new InvalidOperationException(
                    "Последовательность dash атак переполнена.");

            _attackSequence++;
            return _attackSequence;
        }
    }
}
