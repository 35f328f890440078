/*
 * Holds the mutable state of one creature (stats, health, effects, hit reaction and movement
 * override) and advances it one fixed tick at a time. Enqueue adds commands to an incoming list.
 * PrepareFixedTick swaps that list into the processing slot. FixedTick then ticks timers and
 * effects, applies the captured commands in order, and publishes an impact frame, a velocity
 * override and a lifecycle phase. Effective stats are rebuilt lazily: changes set a dirty flag,
 * and EnsureStatsCurrent recomputes them from base stats, progression sources and effects, then
 * clamps health to the new maximum. Attack ids are remembered in a fixed ring so a repeated attack
 * is ignored.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Bodies;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Space;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Creatures
{
	/// Управляет чистым общим состоянием одного сохраняемого существа.
	public sealed class CreatureRuntime
	{
		/// <summary>
		/// Size of the ring of remembered attack ids. After 64 ids are stored, each new id
		/// overwrites the oldest one, so a repeat of an attack older than that is applied again.
		/// </summary>
		private const int ProcessedAttackCapacity = 64;

		private CreatureLifecyclePhase _lifecyclePhase;
		private readonly EntityId _ownerEntityId;
		private readonly CreatureFaction _faction;
		private readonly CreatureStatsDefinition _baseStats;
		private readonly CreatureEffectCollection _effects;
		private readonly CreatureStatModifierBuffer _modifierBuffer;
		private readonly CreatureAttackId[] _processedAttackIds;
		/// <summary>
		/// Impact events written during the current tick. PrepareFixedTick clears them, and
		/// PublishFixedOutput copies them into _publishedImpactFrame.
		/// </summary>
		private List<CreatureImpactEvent> _impactWriteEvents;
		/// <summary>
		/// The drop in current health caused by periodic effect damage this tick, not the raw
		/// damage the effects reported.
		/// </summary>
		private float _periodicDamageWrite;
		private bool _didDieFromPeriodicDamageWrite;
		private CreatureImpactFrame _publishedImpactFrame;
		/// <summary>
		/// Double-buffered command lists. Enqueue always writes to _incomingCommands, so commands
		/// added while a batch is being processed wait for the next tick.
		/// </summary>
		private List<CreatureCommand> _incomingCommands;
		private List<CreatureCommand> _processingCommands;
		private CreatureProgressionModifierSources _progressionModifierSources;
		private CreatureEffectiveStats _effectiveStats;
		private CreatureCombatState _combatState;
		private CreatureHitReactionState _hitReactionState;
		/// <summary>
		/// The working override is built during a tick. The published pair is what the properties
		/// expose, and it changes only in PublishFixedOutput.
		/// </summary>
		private LinearVelocity2D _workingVelocityOverride;
		private LinearVelocity2D _publishedVelocityOverride;
		private ICreatureHitResolutionRule _hitResolutionRule;
		private bool _hasWorkingVelocityOverride;
		private bool _hasPublishedVelocityOverride;
		/// <summary>
		/// _processedAttackCount grows to the ring capacity. After that, _nextProcessedAttackIndex
		/// points at the slot to overwrite next.
		/// </summary>
		private int _processedAttackCount;
		private int _nextProcessedAttackIndex;
		/// <summary>
		/// Set by PrepareFixedTick and reset in FixedTick's finally block. A second
		/// PrepareFixedTick without a tick in between throws.
		/// </summary>
		private bool _isFixedTickPrepared;
		/// <summary>
		/// Marks _effectiveStats as stale. EnsureStatsCurrent rebuilds the stats only when this
		/// flag is set.
		/// </summary>
		private bool _statsDirty;

		/// Возвращает фазу жизненного цикла.
		public CreatureLifecyclePhase LifecyclePhase
		{
			get
			{
				return _lifecyclePhase;
			}
		}

		/// Создает состояние с пустыми progression-источниками.
		public CreatureRuntime(
			EntityId ownerEntityId,
			CreatureFaction faction,
			CreatureStatsDefinition baseStats
		) : this(
			ownerEntityId,
			faction,
			baseStats,
			CreatureProgressionModifierSources.Empty
		)
		{
		}

		/// Создает состояние с persistent progression-источниками.
		public CreatureRuntime(
			EntityId ownerEntityId,
			CreatureFaction faction,
			CreatureStatsDefinition baseStats,
			CreatureProgressionModifierSources progressionModifierSources
		) : this(
			ownerEntityId,
			faction,
			baseStats,
			progressionModifierSources,
			null,
			null,
			null
		)
		{
		}

		/// Создает состояние с явно восстановленным текущим здоровьем.
		public CreatureRuntime(
			EntityId ownerEntityId,
			CreatureFaction faction,
			CreatureStatsDefinition baseStats,
			CreatureProgressionModifierSources progressionModifierSources,
			float currentHealth
		) : this(
			ownerEntityId,
			faction,
			baseStats,
			progressionModifierSources,
			currentHealth,
			null,
			null
		)
		{
		}

		/// Создает состояние с восстановленным здоровьем и persistent-эффектами.
		public CreatureRuntime(
			EntityId ownerEntityId,
			CreatureFaction faction,
			CreatureStatsDefinition baseStats,
			CreatureProgressionModifierSources progressionModifierSources,
			float currentHealth,
			CreatureEffectCatalog effectCatalog,
			IReadOnlyList<CreatureEffectInstanceSnapshot> persistentEffects
		) : this(
			ownerEntityId,
			faction,
			baseStats,
			progressionModifierSources,
			(float?)currentHealth,
			effectCatalog ?? throw new ArgumentNullException("effectCatalog"),
			persistentEffects ?? throw new ArgumentNullException(nameof(persistentEffects))
		)
		{
		}

		/// <summary>
		/// The single place that builds the state. A null restoredCurrentHealth means start at full
		/// health. A restored value that leaves the creature dead starts it in DeadStable.
		/// </summary>
		private CreatureRuntime(
			EntityId ownerEntityId,
			CreatureFaction faction,
			CreatureStatsDefinition baseStats,
			CreatureProgressionModifierSources progressionModifierSources,
			float? restoredCurrentHealth,
			CreatureEffectCatalog restoredEffectCatalog,
			IReadOnlyList<CreatureEffectInstanceSnapshot> restoredPersistentEffects
		)
		{
			if (!ownerEntityId.IsInitialized)
			{
				throw new ArgumentException("Идентификатор владельца должен быть инициализирован.", nameof(ownerEntityId));
			}

			if (!CreatureFactionRelations.IsDefined(faction))
			{
				throw new ArgumentOutOfRangeException(nameof(faction), faction, "Фракция владельца не поддерживается.");
			}

			if (!baseStats.IsInitialized)
			{
				throw new ArgumentException("Базовые статы должны быть инициализированы.", nameof(baseStats));
			}

			_progressionModifierSources = progressionModifierSources ?? throw new ArgumentNullException(nameof(progressionModifierSources));
			_ownerEntityId = ownerEntityId;
			_faction = faction;
			_baseStats = baseStats;
			_effects = new CreatureEffectCollection();
			// Restoring effects must come before ResolveEffectiveStats below, so their modifiers
			// count toward the initial maximum health.
			if (restoredPersistentEffects != null)
			{
				_effects.RestorePersistentSnapshots(restoredEffectCatalog, restoredPersistentEffects);
			}
			// The modifier buffer must exist before ResolveEffectiveStats runs, because that
			// method fills this buffer.
			_modifierBuffer = new CreatureStatModifierBuffer();
			_processedAttackIds = new CreatureAttackId[ProcessedAttackCapacity];
			_impactWriteEvents = new List<CreatureImpactEvent>(4);
			_publishedImpactFrame = CreatureImpactFrame.Empty;
			_incomingCommands = new List<CreatureCommand>(8);
			_processingCommands = new List<CreatureCommand>(8);
			_effectiveStats = ResolveEffectiveStats();
			_combatState = restoredCurrentHealth.HasValue
				? CreatureCombatState.CreateRestored(_effectiveStats, restoredCurrentHealth.Value)
				: CreatureCombatState.CreateFull(_effectiveStats);
			_hitReactionState = CreatureHitReactionState.Inactive;
			_lifecyclePhase = _combatState.IsAlive ? CreatureLifecyclePhase.Alive : CreatureLifecyclePhase.DeadStable;
		}

		/// Возвращает `EntityId` владельца.
		public EntityId OwnerEntityId => _ownerEntityId;

		/// Возвращает фракцию одного существа.
		public CreatureFaction Faction => _faction;

		/// Возвращает базовые статы.
		public CreatureStatsDefinition BaseStats => _baseStats;

		/// Возвращает progression-источники итогового opaque modifier-set.
		public CreatureProgressionModifierSources ProgressionModifierSources => _progressionModifierSources;

		/// Возвращает итоговые статы.
		public CreatureEffectiveStats EffectiveStats => _effectiveStats;

		/// Возвращает состояние combat-ресурсов.
		public CreatureCombatState CombatState => _combatState;

		/// Возвращает состояние реакции на попадание.
		public CreatureHitReactionState HitReactionState => _hitReactionState;

		/// Есть ли последний publish-safe movement override.
		public bool HasVelocityOverride => _hasPublishedVelocityOverride;

		/// Возвращает последний published movement override.
		public LinearVelocity2D VelocityOverride => _publishedVelocityOverride;

		/// Возвращает совместимое имя для published movement override.
		public LinearVelocity2D VelocityImpulse => _publishedVelocityOverride;

		/// Возвращает последний published impact frame.
		public CreatureImpactFrame ImpactFrame => _publishedImpactFrame;

		/// Возвращает число активных эффектов.
		public int ActiveEffectCount => _effects.Count;

		/// Возвращает число impact events в последнем publish-safe frame.
		public int ImpactEventCount => _publishedImpactFrame.Count;

		/// Содержит ли runtime активный эффект с заданным id.
		public bool ContainsEffect(CreatureEffectId id)
		{
			return _effects.Contains(id);
		}

		/// Возвращает число независимых стаков эффекта с заданным id.
		public int GetEffectStackCount(CreatureEffectId id)
		{
			return _effects.GetStackCount(id);
		}

		/// Возвращает активный эффект по индексу.
		public CreatureEffectInstance GetEffectAt(int index)
		{
			return _effects.GetAt(index);
		}

		/// Возвращает impact event последнего published frame по индексу.
		public CreatureImpactEvent GetImpactEventAt(int index)
		{
			return _publishedImpactFrame.GetAt(index);
		}

		/// Тратит здоровье после актуализации итоговых статов.
		internal void SpendHealth(float amount)
		{
			// Stats are refreshed first so any pending maximum-health clamp is applied before
			// health is spent.
			EnsureStatsCurrent();
			_combatState = _combatState.SpendHealth(amount);
		}

		/// Атомарно тратит здоровье, сохраняя материализованный remaining health выше указанного порога.
		internal bool TrySpendHealth(float amount, float minimumRemainingHealth)
		{
			// On failure the combat state is left as it was.
			if (!_combatState.TrySpendHealth(amount, minimumRemainingHealth, out CreatureCombatState state))
			{
				return false;
			}

			_combatState = state;
			return true;
		}

		/// Атомарно списывает стаки эффекта и оплачивает оставшуюся долю стоимости здоровьем.
		public bool TrySpendEffectStacksThenHealth(
			CreatureEffectId effectId,
			int effectStacksPerFullCost,
			float healthCost,
			float minimumRemainingHealth
		)
		{
			if (!effectId.IsInitialized)
			{
				throw new ArgumentException("Идентификатор эффекта должен быть инициализирован.", nameof(effectId));
			}

			if (effectStacksPerFullCost < 1)
			{
				throw new ArgumentOutOfRangeException(nameof(effectStacksPerFullCost));
			}

			EnsureNonNegativeFinite(healthCost, "healthCost");
			EnsureNonNegativeFinite(minimumRemainingHealth, "minimumRemainingHealth");
			EnsureStatsCurrent();
			// A zero cost consumes nothing and only reports whether the creature is alive.
			if (healthCost <= 0f)
			{
				return _combatState.IsAlive;
			}

			// Stacks cover a share of the cost and health pays the rest. Example: 3 stacks, 4 per
			// full cost and healthCost 20 give paidRatio 0.75 and healthDelta 5.
			var effectStacks = Math.Min(_effects.GetStackCount(effectId), effectStacksPerFullCost);
			var paidRatio = effectStacks / (float)effectStacksPerFullCost;
			var healthDelta = healthCost * (1f - paidRatio);
			if (!_combatState.TrySpendHealth(
				healthDelta,
				minimumRemainingHealth,
				out CreatureCombatState state
			))
			{
				return false;
			}

			// Stacks are consumed only after the health payment succeeds, so a failed attempt
			// changes neither stacks nor health.
			if (effectStacks > 0)
			{
				_effects.ConsumeStacks(effectId, effectStacks);
				_statsDirty = true;
			}

			_combatState = state;
			// Consuming stacks can lower maximum health, so stats are rebuilt and health clamped
			// before the method returns.
			EnsureStatsCurrent();
			return true;
		}

		/// Кламит число стаков эффекта и пересчитывает производные статы, если эффект есть.
		public void ClampEffectStackCount(CreatureEffectId id, int maximumStacks)
		{
			// When ClampStackCount reports no change, stats stay as they are.
			if (!_effects.ClampStackCount(id, maximumStacks))
			{
				return;
			}

			_statsDirty = true;
			EnsureStatsCurrent();
		}

		/// Лечит существо в пределах максимального здоровья.
		internal void Heal(float amount)
		{
			// Stats are refreshed so healing is capped by the current maximum health.
			EnsureStatsCurrent();
			_combatState = _combatState.Heal(amount, _effectiveStats.MaxHealth);
		}

		/// Ставит команду в очередь следующего fixed tick.
		public void Enqueue(CreatureCommand command)
		{
			if (!command.IsInitialized)
			{
				throw new ArgumentException("Команда существа должна быть инициализирована.", nameof(command));
			}

			_incomingCommands.Add(command);
		}

		/// Подготавливает fixed tick и захватывает команды для обработки.
		public void PrepareFixedTick()
		{
			if (_isFixedTickPrepared)
			{
				throw new InvalidOperationException("Пакет команд fixed tick уже был подготовлен.");
			}

			// Resets this tick's write buffers. A caller may prepare early, and the tick then
			// writes into these same buffers.
			_impactWriteEvents.Clear();
			_periodicDamageWrite = 0f;
			_didDieFromPeriodicDamageWrite = false;
			_workingVelocityOverride = default;
			_hasWorkingVelocityOverride = false;

			// The lists are swapped instead of copied. Whatever was in the former processing list
			// is cleared and that list becomes the new incoming queue.
			var previousBatch = _processingCommands;
			_processingCommands = _incomingCommands;
			_incomingCommands = previousBatch;
			_incomingCommands.Clear();
			_isFixedTickPrepared = true;
		}

		/// Подготавливает, при необходимости, пакет команд и выполняет один gameplay tick без physical observation.
		public void FixedTick(float fixedDeltaTime)
		{
			FixedTick(fixedDeltaTime, BodyContacts2D.None);
		}

		/// Подготавливает пакет команд и выполняет один gameplay tick.
		public void FixedTick(float fixedDeltaTime, BodyContacts2D bodyContacts)
		{
			EnsureDeltaTime(fixedDeltaTime, nameof(fixedDeltaTime));

			// If the caller has not already captured the batch with PrepareFixedTick, it is
			// captured here.
			if (!_isFixedTickPrepared)
			{
				PrepareFixedTick();
			}

			try
			{
				// Contacts are resolved before the alive/dead split, so a dead creature's hit
				// reaction also reacts to contacts.
				_hitReactionState = _hitReactionState.ResolveContacts(bodyContacts);

				if (_combatState.IsAlive)
				{
					TickAliveTemporalState(fixedDeltaTime);
					ProcessPreparedCommands();
					// A command may have killed the creature, in which case the final stats
					// refresh is skipped.
					if (_combatState.IsAlive)
					{
						EnsureStatsCurrent();
					}
				}
				else
				{
					TickDeadTemporalState(fixedDeltaTime);
				}

				// Output is published for dead creatures too. Their impact frame is built from
				// buffers cleared in PrepareFixedTick.
				PublishFixedOutput();
			}
			finally
			{
				// The batch is cleared and the prepared flag reset even when processing throws.
				// The next tick can then prepare normally, and the failed tick's commands are
				// dropped.
				_processingCommands.Clear();
				_isFixedTickPrepared = false;
			}
		}

		private void TickAliveTemporalState(float fixedDeltaTime)
		{
			_combatState = _combatState.Tick(fixedDeltaTime);
			_hitReactionState = _hitReactionState.Tick(fixedDeltaTime);
			var beforeCount = _effects.Count;
			var periodicDamage = _effects.Tick(fixedDeltaTime);
			// Only a change in the effect count marks stats dirty, for example when an effect
			// expires.
			if (_effects.Count != beforeCount)
			{
				_statsDirty = true;
			}

			if (periodicDamage > 0f)
			{
				var beforeHealth = _combatState.CurrentHealth;
				// Periodic damage is applied as unavoidable, with zero passed as the second
				// argument.
				_combatState = _combatState.ApplyDamage(
					periodicDamage,
					0f,
					CreatureDamagePolicy.Unavoidable
				);
				// Only an actual health drop is recorded. The recorded value can be smaller than
				// periodicDamage, for example when health is already low.
				var appliedHealthDelta = beforeHealth - _combatState.CurrentHealth;
				if (appliedHealthDelta > 0f)
				{
					_periodicDamageWrite = appliedHealthDelta;
					_didDieFromPeriodicDamageWrite = !_combatState.IsAlive;
				}
			}
			EnsureStatsCurrent();
		}

		private void TickDeadTemporalState(float fixedDeltaTime)
		{
			_hitReactionState = _hitReactionState.Tick(fixedDeltaTime);
		}
		private void ProcessPreparedCommands()
		{
			if (!_combatState.IsAlive)
			{
				return;
			}

			// Commands run in enqueue order. The first command that leaves the creature dead stops
			// the loop, and the remaining commands are discarded when the batch is cleared.
			for (int index = 0; index < _processingCommands.Count; index++)
			{
				CreatureCommand command = _processingCommands[index];
				switch (command.Type)
				{
					case CreatureCommandType.ApplyEffect:
						_effects.Add(
							command.EffectDefinition,
							command.EffectApplicationCount,
							command.EffectMaximumStacks
						);
						_statsDirty = true;
						break;
					case CreatureCommandType.ReplaceProgressionModifierSources:
						// The new sources affect stats at the next EnsureStatsCurrent call.
						_progressionModifierSources = command.ProgressionModifierSources;
						_statsDirty = true;
						break;
					case CreatureCommandType.ResolveHit:
						ProcessHit(command.HitObservation);
						break;
					case CreatureCommandType.SetCurrentHealth:
						// Refreshing first means an effect applied earlier in the same batch
						// already counts toward the MaxHealth cap.
						EnsureStatsCurrent();
						_combatState = _combatState.SetCurrentHealth(
							command.CurrentHealth,
							_effectiveStats.MaxHealth
						);
						break;
					case CreatureCommandType.RestoreHealthToMaximum:
						EnsureStatsCurrent();
						_combatState = _combatState.SetCurrentHealth(
							_effectiveStats.MaxHealth,
							_effectiveStats.MaxHealth
						);
						break;
					// An unknown command type throws. FixedTick's finally block still clears the
					// batch.
					default:
						throw new InvalidOperationException(
							$"Тип команды '{command.Type}' не поддерживается."
						);
				}

				if (!_combatState.IsAlive)
				{
					break;
				}
			}
		}

		/// Назначает единственное дополнительное правило разрешения попаданий.
		internal void SetHitResolutionRule(ICreatureHitResolutionRule rule)
		{
			if (rule == null)
			{
				throw new ArgumentNullException("rule");
			}

			// The rule can be set once. A second call throws, even with a different rule.
			if (_hitResolutionRule != null)
			{
				throw new InvalidOperationException("Hit resolution rule уже назначено.");
			}

			_hitResolutionRule = rule;
		}

		private void ProcessHit(CreatureHitObservation observation)
		{
			EnsureStatsCurrent();
			// Hits aimed at another entity, or carrying an intended target other than this owner,
			// are ignored without marking the attack.
			if (observation.TargetEntityId != _ownerEntityId)
			{
				return;
			}

			var attack = observation.Attack;
			if (attack.HasIntendedTarget && attack.IntendedTargetId != _ownerEntityId)
			{
				return;
			}

			if (WasAttackProcessed(attack.AttackId))
			{
				return;
			}

			// The attack is marked before resolution, so a hit that turns out not to apply is
			// still remembered and not retried.
			MarkAttackProcessed(attack.AttackId);
			var resolution = CreatureHitResolver.Resolve(
				_ownerEntityId,
				_faction,
				_combatState,
				_effectiveStats,
				observation
			);
			if (!resolution.WasApplied)
			{
				return;
			}

			// The optional rule may replace the resolution. It receives the effect collection, so
			// stats are marked dirty whenever it reports a change.
			if (_hitResolutionRule != null &&
				_hitResolutionRule.TryResolve(
					resolution,
					_effects,
					_effectiveStats,
					out CreatureHitResolution alteredResolution
				))
			{
				resolution = alteredResolution;
				_statsDirty = true;
			}

			_combatState = resolution.CurrentCombatState;
			// The attack's effect is added with one application and no stack cap, and only if the
			// creature survived the hit.
			if (_combatState.IsAlive && attack.HasAppliedEffect)
			{
				_effects.Add(attack.AppliedEffect, 1, null);
				_statsDirty = true;
			}

			// While a hit reaction is active, or once an impulse has been taken this tick, later
			// hits still deal damage and are logged but do not change movement. A positive
			// reaction duration starts a reaction; otherwise a non-zero impulse becomes a direct
			// override.
			if (!_hitReactionState.IsActive && !_hasWorkingVelocityOverride)
			{
				if (resolution.EffectiveHitReactionDuration > 0f)
				{
					_hitReactionState = _hitReactionState.Begin(
						resolution.EffectiveHitReactionDuration,
						resolution.VelocityImpulse
					);
				}
				else if (resolution.VelocityImpulse.SqrMagnitude > 0f)
				{
					_workingVelocityOverride = resolution.VelocityImpulse;
					_hasWorkingVelocityOverride = true;
				}
			}
			// Every hit that passes the filters, the dedupe check and the resolver is logged,
			// whether or not it affected movement.
			_impactWriteEvents.Add(new CreatureImpactEvent(observation, resolution));
		}

		private CreatureLifecyclePhase ResolveLifecyclePhase()
		{
			if (_combatState.IsAlive)
			{
				return CreatureLifecyclePhase.Alive;
			}

			// A dead creature stays in DeadResolving while its hit reaction is active or it still
			// has a published override.
			return _hitReactionState.IsActive || _hasPublishedVelocityOverride
				? CreatureLifecyclePhase.DeadResolving
				: CreatureLifecyclePhase.DeadStable;
		}

		private static void EnsureNonNegativeFinite(float value, string parameterName)
		{
			if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
			{
				throw new ArgumentOutOfRangeException(
					parameterName,
					value,
					"Значение должно быть конечным и неотрицательным."
				);
			}
		}

		private void PublishFixedOutput()
		{
			_publishedImpactFrame = CreatureImpactFrame.CreateSnapshot(
				_impactWriteEvents,
				_periodicDamageWrite,
				_didDieFromPeriodicDamageWrite
			);
			// An impulse taken directly this tick takes precedence. Otherwise an active reaction
			// with a trajectory supplies the velocity.
			if (!_hasWorkingVelocityOverride
				&& _hitReactionState.IsActive
				&& _hitReactionState.HasTrajectory)
			{
				_workingVelocityOverride = _hitReactionState.CurrentVelocity;
				_hasWorkingVelocityOverride = true;
			}
			_publishedVelocityOverride = _workingVelocityOverride;
			_hasPublishedVelocityOverride = _hasWorkingVelocityOverride;
			_lifecyclePhase = ResolveLifecyclePhase();
		}

		private bool WasAttackProcessed(CreatureAttackId attackId)
		{
			// Linear scan over at most 64 stored ids.
			for (int index = 0; index < _processedAttackCount; index++)
			{
				if (_processedAttackIds[index] == attackId)
				{
					return true;
				}
			}

			return false;
		}

		private void MarkAttackProcessed(CreatureAttackId attackId)
		{
			if (_processedAttackCount < _processedAttackIds.Length)
			{
				_processedAttackIds[_processedAttackCount] = attackId;
				_processedAttackCount++;
				return;
			}

			// Once the array is full, slots are overwritten cyclically starting from index 0,
			// which holds the oldest id.
			_processedAttackIds[_nextProcessedAttackIndex] = attackId;
			_nextProcessedAttackIndex = (_nextProcessedAttackIndex + 1) % _processedAttackIds.Length;
		}

		private void EnsureStatsCurrent()
		{
			if (!_statsDirty)
			{
				return;
			}

			var updatedStats = ResolveEffectiveStats();
			// Health is clamped to the new maximum, so a drop in maximum health also lowers
			// current health when needed.
			var clampedState = _combatState.ClampHealth(updatedStats.MaxHealth);
			_effectiveStats = updatedStats;
			_combatState = clampedState;
			_statsDirty = false;
		}

		/// Заполняет переданный буфер снимками persistent-эффектов текущего runtime.
		public void FillPersistentEffectSnapshotBuffer(
			List<CreatureEffectInstanceSnapshot> buffer
		)
		{
			_effects.FillPersistentSnapshotBuffer(buffer);
		}

		private CreatureEffectiveStats ResolveEffectiveStats()
		{
			// The shared buffer is reset each time. It is then filled with progression modifiers
			// first and effect modifiers second, before the resolver combines them with base
			// stats.
			_modifierBuffer.Reset();
			_progressionModifierSources.FillModifierBuffer(_modifierBuffer);
			_effects.FillModifierBuffer(_modifierBuffer);
			return CreatureStatsResolver.Resolve(_baseStats, _modifierBuffer);
		}

		private static void EnsureDeltaTime(float deltaTime, string parameterName)
		{
			// Zero is accepted, so a tick with no elapsed time is allowed.
			if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime < 0f)
			{
				throw new ArgumentOutOfRangeException(
					parameterName,
					deltaTime,
					"Delta time должен быть конечным и неотрицательным."
				);
			}
		}
	}
}
