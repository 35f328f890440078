// Stand-in for UnityEngine.ISerializationCallbackReceiver: hooks around the engine's serialization
// (the stand-in has no serializer; a host filling fields calls OnAfterDeserialize itself).
namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();

        void OnAfterDeserialize();
    }
}
