/*
 * Keeps the active effects on one creature, with at most one instance per effect id, and drives
 * their lifetime. Add creates or reapplies instances. Tick advances every instance, sums their
 * periodic damage and then drops expired ones. FillModifierBuffer collects the stat modifiers of
 * instances that have not expired. FillPersistentSnapshotBuffer and RestorePersistentSnapshots
 * carry effects whose definition is PersistWithinRun across a scene change: the first writes
 * snapshots, and the second rebuilds instances from them through a catalog, only into an empty
 * collection.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Effects
{
    public sealed class CreatureEffectCollection
    {
        /// <summary>
        /// FindIndex searches this list linearly. Add reuses an existing instance for an id and
        /// restore rejects duplicate ids, so each id appears at most once.
        /// </summary>
        private readonly List<CreatureEffectInstance> _effects =
            new List<CreatureEffectInstance>();

        public int Count => _effects.Count;

        public CreatureEffectInstance GetAt(int index)
        {
            if (index < 0 || index >= _effects.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _effects[index];
        }

        public bool Contains(CreatureEffectId id)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор эффекта должен быть инициализирован.",
                    nameof(id));
            }

            return FindIndex(id) >= 0;
        }

        public int GetStackCount(CreatureEffectId id)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор эффекта должен быть инициализирован.",
                    nameof(id));
            }

            int index = FindIndex(id);
            // An instance that is found but has expired reports zero stacks, the same as an absent
            // effect.
            if (index < 0 || _effects[index].IsExpired)
            {
                return 0;
            }

            return _effects[index].StackCount;
        }

        /// <summary>
        /// Unlike ClampStackCount, this may bring the count to zero, which removes the instance. An
        /// absent id throws rather than returning, and asking for more stacks than the instance
        /// holds throws from the instance.
        /// </summary>
        internal void ConsumeStacks(CreatureEffectId id, int stackCount)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор эффекта должен быть инициализирован.",
                    nameof(id));
            }

            if (stackCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(stackCount));
            }

            int index = FindIndex(id);
            if (index < 0)
            {
                throw new InvalidOperationException(
                    $"Эффект '{id}' отсутствует "
                    + "в активной коллекции.");
            }

            CreatureEffectInstance effect = _effects[index];
            effect.ConsumeStacks(stackCount);

            // An instance with no stacks left is removed instead of being kept at zero.
            if (effect.StackCount == 0)
            {
                _effects.RemoveAt(index);
            }
        }

        public void Add(
            CreatureEffectDefinition definition,
            int applicationCount = 1,
            int? maximumStacks = null)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            if (applicationCount < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(applicationCount),
                    applicationCount,
                    "Количество применений эффекта должно быть положительным.");
            }

            // A null maximumStacks means the definition's own cap. An explicit value may lower
            // that cap for this call but never raise it; for example, a definition cap of 5 allows
            // 1 to 5.
            int resolvedMaximumStacks = maximumStacks ?? definition.MaximumStacks;
            if (resolvedMaximumStacks < 1 ||
                resolvedMaximumStacks > definition.MaximumStacks)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumStacks),
                    resolvedMaximumStacks,
                    "Runtime maximum стаков "
                    + "должен находиться в пределах MaximumStacks "
                    + "определения эффекта.");
            }

            int index = FindIndex(definition.Id);
            int remainingApplications = applicationCount;
            // Creating the instance counts as the first application. So applicationCount 3 on an
            // absent effect gives one new instance with 1 stack, followed by two repeated
            // applications.
            if (index < 0)
            {
                _effects.Add(new CreatureEffectInstance(definition));
                index = _effects.Count - 1;
                remainingApplications--;
            }

            CreatureEffectInstance effect = _effects[index];

            // An existing instance may hold more stacks than this call's lower cap, for example 4
            // stacks with maximumStacks 2. It is trimmed to 2 before the remaining applications
            // run, so the stack count never ends above the resolved cap.
            if (effect.StackCount > resolvedMaximumStacks)
            {
                effect.ConsumeStacks(effect.StackCount - resolvedMaximumStacks);
            }

            // What each application does depends on the definition's stacking policy. For example,
            // AddStacksAndRefresh with 2 stacks, a cap of 5 and two applications ends at 4 stacks
            // with full duration.
            for (int i = 0; i < remainingApplications; i++)
            {
                effect.ApplyRepeatedApplication(resolvedMaximumStacks);
            }
        }

        /// <summary>
        /// Lowers an effect's stack count to maximumStacks and returns true only when stacks were
        /// actually removed. Because maximumStacks is at least 1, the instance keeps at least one
        /// stack and stays in the list. Absent or expired effects return false.
        /// </summary>
        internal bool ClampStackCount(
            CreatureEffectId id,
            int maximumStacks)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор эффекта должен быть инициализирован.",
                    nameof(id));
            }

            if (maximumStacks < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumStacks));
            }

            int index = FindIndex(id);
            if (index < 0 || _effects[index].IsExpired)
            {
                return false;
            }

            CreatureEffectInstance effect = _effects[index];
            if (effect.StackCount <= maximumStacks)
            {
                return false;
            }

            effect.ConsumeStacks(
                effect.StackCount - maximumStacks);
            return true;
        }

        public float Tick(float deltaTime)
        {
            EnsureNonNegativeFinite(deltaTime, nameof(deltaTime));

            // Instance damage is summed in double so that several large float results do not
            // overflow during the sum. The total is clamped to float.MaxValue before conversion.
            double totalDamage = 0d;

            for (int i = 0; i < _effects.Count; i++)
            {
                totalDamage += _effects[i].Tick(deltaTime);
            }

            // Cleanup runs only after every instance has ticked, so an effect that expires during
            // this step still contributes the damage it resolved in this step.
            CleanupExpired();

            if (totalDamage >= float.MaxValue)
            {
                return float.MaxValue;
            }

            return (float)totalDamage;
        }

        public void FillModifierBuffer(
            CreatureStatModifierBuffer buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // Each instance skips itself if expired. Modifiers are appended to the buffer as they
            // are, without clearing it first.
            for (int i = 0; i < _effects.Count; i++)
            {
                _effects[i].FillModifierBuffer(buffer);
            }
        }

        public void FillPersistentSnapshotBuffer(
            List<CreatureEffectInstanceSnapshot> buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // The buffer is cleared, so it holds only this call's snapshots. Expired instances are
            // removed before capturing because CaptureSnapshot throws for them. Only
            // PersistWithinRun effects are written; ResetOnSceneChange ones are left out.
            buffer.Clear();
            CleanupExpired();

            for (int i = 0; i < _effects.Count; i++)
            {
                CreatureEffectInstance effect = _effects[i];
                if (effect.Definition.PersistencePolicy
                    == CreatureEffectPersistencePolicy.PersistWithinRun)
                {
                    buffer.Add(effect.CaptureSnapshot());
                }
            }
        }

        public void RestorePersistentSnapshots(
            CreatureEffectCatalog catalog,
            IReadOnlyList<CreatureEffectInstanceSnapshot> snapshots)
        {
            if (catalog == null)
            {
                throw new ArgumentNullException(nameof(catalog));
            }

            if (snapshots == null)
            {
                throw new ArgumentNullException(nameof(snapshots));
            }

            // Running cleanup first means a collection holding only expired instances counts as
            // empty. Any instance that has not expired makes restore throw.
            CleanupExpired();
            if (_effects.Count != 0)
            {
                throw new InvalidOperationException(
                    "Persistent effects можно восстанавливать "
                    + "только в пустую коллекцию.");
            }

            // Instances are built into a separate list and added only after every snapshot passes
            // its checks, so a throw part way through leaves the collection unchanged.
            var restoredEffects =
                new List<CreatureEffectInstance>(snapshots.Count);
            var restoredEffectIds =
                new HashSet<CreatureEffectId>();

            for (int i = 0; i < snapshots.Count; i++)
            {
                CreatureEffectInstanceSnapshot snapshot = snapshots[i];
                // A default snapshot value fails IsInitialized and is rejected here rather than
                // becoming an instance.
                if (!snapshot.IsInitialized)
                {
                    throw new ArgumentException(
                        "Persistent effect snapshot "
                        + $"с индексом {i} не "
                        + "инициализирован.",
                        nameof(snapshots));
                }

                if (!restoredEffectIds.Add(snapshot.EffectId))
                {
                    throw new ArgumentException(
                        "Persistent effect snapshots содержат повторяющийся "
                        + $"effect id '{snapshot.EffectId}'.",
                        nameof(snapshots));
                }

                if (!catalog.TryGet(
                    snapshot.EffectId,
                    out CreatureEffectDefinition definition))
                {
                    throw new InvalidOperationException(
                        $"Effect catalog не содержит persistent effect "
                        + $"'{snapshot.EffectId}'.");
                }

                // A snapshot whose catalog definition is not PersistWithinRun throws rather than
                // being skipped.
                if (definition.PersistencePolicy
                    != CreatureEffectPersistencePolicy.PersistWithinRun)
                {
                    throw new InvalidOperationException(
                        $"Effect '{snapshot.EffectId}' "
                        + "больше не разрешён для переноса "
                        + "между сценами.");
                }

                // The instance constructor checks the snapshot against the definition further:
                // stack count, remaining duration and periodic tick progress.
                restoredEffects.Add(
                    new CreatureEffectInstance(definition, snapshot));
            }

            _effects.AddRange(restoredEffects);
        }

        public void Clear()
        {
            _effects.Clear();
        }

        private int FindIndex(CreatureEffectId id)
        {
            for (int i = 0; i < _effects.Count; i++)
            {
                if (_effects[i].Id == id)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Iterating backward keeps RemoveAt from shifting entries that have not been checked yet.
        /// </summary>
        private void CleanupExpired()
        {
            for (int i = _effects.Count - 1; i >= 0; i--)
            {
                if (_effects[i].IsExpired)
                {
                    _effects.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Negative, NaN and infinite time steps are rejected. Zero is allowed, and each instance
        /// resolves nothing for it.
        /// </summary>
        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            if (float.IsNaN(value)
                || float.IsInfinity(value)
                || value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным "
                    + "и неотрицательным.");
            }
        }
    }
}
