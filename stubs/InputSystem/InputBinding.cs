// Stand-in for the Input System's InputBinding: a control path an action listens to, possibly a named part of a composite.
namespace UnityEngine.InputSystem
{
    public readonly struct InputBinding
    {
        public InputBinding(string path, string name = null, bool isComposite = false, bool isPartOfComposite = false)
        {
            this.path = path;
            this.name = name;
            this.isComposite = isComposite;
            this.isPartOfComposite = isPartOfComposite;
        }

        public string path { get; }

        public string name { get; }

        public bool isComposite { get; }

        public bool isPartOfComposite { get; }
    }
}
