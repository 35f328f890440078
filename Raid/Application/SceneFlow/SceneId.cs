/*
 * Wraps a non-blank scene name in a value type with case-sensitive ordinal equality. The
 * constructor rejects null, empty and whitespace, so only the default value has a null string and
 * reports IsInitialized false. Value throws on that default, while ToString, Equals and
 * GetHashCode accept it.
 */
namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Неизменяемый идентификатор сцены.
    /// </summary>
    public readonly struct SceneId : System.IEquatable<SceneId>
    {
        private readonly string _value;

        public SceneId(string value)
        {
            // Whitespace-only names are rejected here, so an initialized id always has visible
            // characters.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new System.ArgumentException("Идентификатор сцены не может быть пустым.", nameof(value));
            }

            _value = value;
        }

        /// <summary>
        /// Признак инициализации идентификатора.
        /// </summary>
        public bool IsInitialized => !string.IsNullOrEmpty(_value);

        /// <summary>
        /// Возвращает строковое представление идентификатора.
        /// </summary>
        public string Value
        {
            get
            {
                EnsureInitialized();
                return _value;
            }
        }

        public bool Equals(SceneId other)
        {
            // The comparison is ordinal, so "Hub" and "hub" are different scenes, and two default
            // ids are equal because both hold null.
            return string.Equals(_value, other._value, System.StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is SceneId id && Equals(id);
        }

        public override int GetHashCode()
        {
            // A default id hashes to 0, which matches Equals treating all default ids as equal.
            return _value == null ? 0 : System.StringComparer.Ordinal.GetHashCode(_value);
        }

        public override string ToString()
        {
            return _value ?? string.Empty;
        }

        public static bool operator ==(SceneId left, SceneId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SceneId left, SceneId right)
        {
            return !left.Equals(right);
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new System.InvalidOperationException("Идентификатор сцены не был инициализирован.");
            }
        }
    }
}
