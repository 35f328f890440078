/*
 * Identifies one running instance of a scene by pairing a SceneId with a positive instance number.
 * The constructor is the only way to get an initialized handle. The default struct value holds an
 * uninitialized scene id and a zero instance, so IsInitialized is false. Equality, hashing and
 * ToString read the raw fields and never throw on a default handle, while InstanceId does.
 */
namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Дескриптор запущенной сцены.
    /// </summary>
    public readonly struct SceneHandle : System.IEquatable<SceneHandle>
    {
        private readonly long _instanceId;

        public SceneHandle(SceneId sceneId, long instanceId)
        {
            // Both checks guarantee that every constructed handle is initialized, so only
            // default(SceneHandle) can report IsInitialized as false.
            if (!sceneId.IsInitialized)
            {
                throw new System.ArgumentException("Идентификатор сцены должен быть инициализирован.", nameof(sceneId));
            }

            if (instanceId <= 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(instanceId), "Идентификатор экземпляра должен быть положительным.");
            }

            SceneId = sceneId;
            _instanceId = instanceId;
        }

        /// <summary>
        /// Признак инициализации дескриптора.
        /// </summary>
        public bool IsInitialized => SceneId.IsInitialized && _instanceId > 0;

        /// <summary>
        /// Полный идентификатор запущенной сцены.
        /// </summary>
        public SceneId SceneId { get; }

        /// <summary>
        /// Номер экземпляра сцены.
        /// </summary>
        public long InstanceId
        {
            get
            {
                EnsureInitialized();
                return _instanceId;
            }
        }

        /// <summary>
        /// Сравнение дескрипторов.
        /// </summary>
        public bool Equals(SceneHandle other)
        {
            // Compares the raw fields, so two default handles are equal and Hub#3 differs from
            // Hub#4.
            return _instanceId == other._instanceId && SceneId.Equals(other.SceneId);
        }

        public override bool Equals(object obj)
        {
            return obj is SceneHandle handle && Equals(handle);
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that Equals compares, so equal handles always hash alike.
            return (SceneId.GetHashCode() * 397) ^ _instanceId.GetHashCode();
        }

        public override string ToString()
        {
            // For example, scene "Hub" with instance 3 gives "Hub#3", and a default handle gives
            // an empty string.
            return IsInitialized ? $"{SceneId}#{_instanceId}" : string.Empty;
        }

        public static bool operator ==(SceneHandle left, SceneHandle right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SceneHandle left, SceneHandle right)
        {
            return !left.Equals(right);
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new System.InvalidOperationException("Дескриптор сцены не был инициализирован.");
            }
        }
    }
}
