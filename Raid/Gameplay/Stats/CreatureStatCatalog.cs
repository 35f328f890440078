/*
 * Uses a stat id's integer value directly as an array slot. Only 0 to Count - 1 is accepted, so
 * arrays sized by Count can be indexed without further checks, and any other value throws.
 */
using System;

namespace Raid.Gameplay.Stats
{
    /// <summary>
    /// Приватная таблица соответствия идентификаторов индексам без создания временных объектов.
    /// </summary>
    internal static class CreatureStatCatalog
    {
        public const int Count = 14;

        public static int GetIndex(CreatureStatId statId)
        {
            int index = (int)statId;
            if (index < 0 || index >= Count)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(statId),
                    statId,
                    "Идентификатор стата не поддерживается.");
            }

            return index;
        }
    }
}
