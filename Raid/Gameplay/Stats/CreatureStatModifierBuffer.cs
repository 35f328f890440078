namespace Raid.Gameplay.Stats
{
    /// <summary>
    /// Переиспользуемый буфер hot-path агрегирования без накопления истории.
    /// </summary>
    public sealed class CreatureStatModifierBuffer
    {
        private readonly CreatureStatAccumulator[] _accumulators =
            new CreatureStatAccumulator[CreatureStatCatalog.Count];

        public CreatureStatModifierBuffer()
        {
            // Arrays of structs start all zero, which would make the multiplier 0; Reset sets
            // every group to Identity.
            Reset();
        }

        /// <summary>
        /// Добавляет модификатор в фиксированную группу стата без выделений памяти.
        /// </summary>
        public void Add(CreatureStatModifier modifier)
        {
            // Ids outside the catalog throw here before any group changes.
            int index = CreatureStatCatalog.GetIndex(modifier.StatId);
            _accumulators[index] = _accumulators[index].Add(modifier);
        }

        /// <summary>
        /// Удобная write-only перегрузка без временного модификатора вне усиленного метода.
        /// </summary>
        public void Add(CreatureStatId statId, CreatureStatModifierMode mode, float value)
        {
            Add(new CreatureStatModifier(statId, mode, value));
        }

        public CreatureStatAccumulator Get(CreatureStatId statId)
        {
            int index = CreatureStatCatalog.GetIndex(statId);
            return _accumulators[index];
        }

        /// <summary>
        /// Call between resolves when the buffer is reused, or modifiers from the last fill stay in
        /// the totals.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < _accumulators.Length; i++)
            {
                _accumulators[i] = CreatureStatAccumulator.Identity;
            }
        }
    }
}
