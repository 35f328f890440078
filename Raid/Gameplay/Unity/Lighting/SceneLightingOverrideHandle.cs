namespace Raid.Gameplay.Unity.Lighting
{
    using System;

    /// <summary>
    /// Runtime-token scene lighting override, выдаваемый runtime-контроллером освещения.
    /// </summary>
    public readonly struct SceneLightingOverrideHandle : IEquatable<SceneLightingOverrideHandle>
    {
        /// <summary>
        /// A default handle leaves this at 0, so an unassigned handle reports IsValid as false.
        /// </summary>
        private readonly int _id;

        /// <summary>Внутренний идентификатор token для runtime-контроллера.</summary>
        internal int Id => _id;

        /// <summary>Возвращает <see langword="true"/>, если token был создан runtime-контроллером освещения.</summary>
        public bool IsValid => _id > 0;

        internal SceneLightingOverrideHandle(int id)
        {
            // Rejecting zero and negative ids keeps 0 reserved for the default value, so every
            // constructed handle is valid.
            if (id <= 0)
                throw new ArgumentOutOfRangeException(nameof(id), id, "Идентификатор lighting override должен быть положительным.");

            _id = id;
        }

        /// <inheritdoc />
        public bool Equals(SceneLightingOverrideHandle other)
        {
            // Two default handles compare equal because both carry id 0.
            return _id == other._id;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is SceneLightingOverrideHandle other && Equals(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Equal ids give equal hashes, which keeps this consistent with Equals.
            return _id;
        }

        /// <summary>Сравнивает два runtime-token lighting override по их внутренним идентификаторам.</summary>
        public static bool operator ==(SceneLightingOverrideHandle left, SceneLightingOverrideHandle right)
        {
            return left.Equals(right);
        }

        /// <summary>Сравнивает два runtime-token lighting override по их внутренним идентификаторам.</summary>
        public static bool operator !=(SceneLightingOverrideHandle left, SceneLightingOverrideHandle right)
        {
            return !left.Equals(right);
        }
    }
}
