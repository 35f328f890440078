// Stand-in for UnityEngine.PlatformEffector2D: the one-way platform setting (no physics applies it).
namespace UnityEngine
{
    public sealed class PlatformEffector2D : Behaviour
    {
        [SerializeField] private bool _useOneWay = true;

        public bool useOneWay => _useOneWay;
    }
}
