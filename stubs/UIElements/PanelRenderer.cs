// Stand-in for UnityEngine.UIElements.PanelRenderer: the component that shows a UXML document on a
// panel. When enabled it clones its visualTreeAsset under a new panel root and calls the registered
// reload callbacks with that root and a new version (a callback registered later is called at once);
// each Update runs the panel's scheduled items. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class PanelRenderer : MonoBehaviour
    {
        public delegate void VersionedUIReloadCallback(PanelRenderer panelRenderer, VisualElement rootElement, int version);

        [SerializeField]
        private VisualTreeAsset _visualTreeAsset;

        private readonly List<VersionedUIReloadCallback> _callbacks = new List<VersionedUIReloadCallback>();
        private Panel _panel;
        private int _version;

        public VisualTreeAsset visualTreeAsset
        {
            get => _visualTreeAsset;
            set => _visualTreeAsset = value;
        }

        public void RegisterUIReloadCallback(VersionedUIReloadCallback callback)
        {
            _callbacks.Add(callback);
            if (_panel != null)
            {
                callback(this, _panel.visualTree, _version);
            }
        }

        public void UnregisterUIReloadCallback(VersionedUIReloadCallback callback)
        {
            _callbacks.Remove(callback);
        }

        private void OnEnable()
        {
            var root = new VisualElement { name = name + "-root" };
            _visualTreeAsset?.CloneTree(root);
            _panel = new Panel(root);
            _version++;
            foreach (VersionedUIReloadCallback callback in _callbacks.ToArray())
            {
                callback(this, root, _version);
            }
        }

        private void OnDisable()
        {
            _panel = null;
        }

        private void Update()
        {
            _panel?.Update();
        }
    }
}
