/*
 * Hosts the app's UI root. When the panel renderer reports a UI reload, it finds the root and its
 * four named layers, then notifies registered reload listeners. Each frame it also publishes
 * unscaled time to a global shader property and passes the frame's deltas to tick listeners. Layer
 * properties throw until the first successful reload, so views should read them from a reload
 * callback. A reload callback registered after binding runs at once, so late subscribers still see
 * the current tree.
 */
namespace Raid.UI.Shell
{
    using System;
    using UnityEngine;
    using UnityEngine.UIElements;

    public sealed class AppUiRootView : MonoBehaviour
    {
        private const string AppRootName = "app-ui-root";
        private const string ScreenLayerName = "screen-layer";
        private const string ModalLayerName = "modal-layer";
        private const string NotificationLayerName = "notification-layer";
        private const string TransitionLayerName = "transition-layer";

        /// <summary>
        /// A global shader value, set once per frame in Update, that any material can read without
        /// per-material writes.
        /// </summary>
        private static readonly int GameUiUnscaledTimePropertyId =
            Shader.PropertyToID("_GameUiUnscaledTime");

        [SerializeField] private PanelRenderer _panelRenderer;

        private Action<UiTickContext> _tickCallbacks;
        private Action _reloadCallbacks;
        /// <summary>
        /// -1 means nothing is bound. The reload version is compared so that a repeated reload of
        /// the same tree is skipped.
        /// </summary>
        private int _boundVersion = -1;
        private VisualElement _appRoot;
        private VisualElement _screenLayer;
        private VisualElement _modalLayer;
        private VisualElement _notificationLayer;
        private VisualElement _transitionLayer;

        public bool IsBound => _appRoot != null;
        /// <summary>
        /// Each layer property throws until a reload has bound the tree, and again after OnDestroy
        /// clears the bindings.
        /// </summary>
        public VisualElement ScreenLayer => GetRequiredLayer(_screenLayer, ScreenLayerName);
        public VisualElement ModalLayer => GetRequiredLayer(_modalLayer, ModalLayerName);
        public VisualElement NotificationLayer =>
            GetRequiredLayer(_notificationLayer, NotificationLayerName);
        public VisualElement TransitionLayer =>
            GetRequiredLayer(_transitionLayer, TransitionLayerName);

        private void Awake()
        {
            ValidateConfiguration();
            // OnDestroy removes this callback, so it must stay the same method reference.
            _panelRenderer.RegisterUIReloadCallback(OnUiReload);
        }

        private void Update()
        {
            Shader.SetGlobalFloat(
                GameUiUnscaledTimePropertyId,
                Time.unscaledTime);

            // UiTickContext checks both deltas and throws on negative or non-finite values.
            UiTickContext context = new(
                Time.deltaTime,
                Time.unscaledDeltaTime);

            _tickCallbacks?.Invoke(context);
        }

        private void OnDestroy()
        {
            // The null check covers a renderer that was never assigned or has already been
            // destroyed.
            if (_panelRenderer != null)
            {
                _panelRenderer.UnregisterUIReloadCallback(OnUiReload);
            }

            _tickCallbacks = null;
            _reloadCallbacks = null;
            ClearBindings();
        }

        public void RegisterReloadCallback(Action callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }

            // Removing first makes registration idempotent: the same delegate registered twice is
            // still called only once per reload.
            _reloadCallbacks -= callback;
            _reloadCallbacks += callback;

            if (IsBound)
            {
                // Runs at once when already bound, so a subscriber added after the reload still
                // gets its first call.
                callback();
            }
        }

        public void UnregisterReloadCallback(Action callback)
        {
            if (callback == null)
            {
                return;
            }

            _reloadCallbacks -= callback;
        }

        public void RegisterTickCallback(Action<UiTickContext> callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }

            // Same remove-then-add pattern as reload callbacks, so a listener ticks once per frame
            // however often it registers.
            _tickCallbacks -= callback;
            _tickCallbacks += callback;
        }

        public void UnregisterTickCallback(Action<UiTickContext> callback)
        {
            if (callback == null)
            {
                return;
            }

            _tickCallbacks -= callback;
        }

        private void ValidateConfiguration()
        {
            if (_panelRenderer == null)
            {
                throw new InvalidOperationException(
                    "AppUiRootView не содержит ссылку на PanelRenderer.");
            }
        }

        private void OnUiReload(
            PanelRenderer panelRenderer,
            VisualElement documentRoot,
            int version)
        {
            // Reloads from any renderer other than the configured one are rejected.
            if (panelRenderer != _panelRenderer)
            {
                throw new InvalidOperationException(
                    "AppUiRootView получил UI reload от неизвестного PanelRenderer.");
            }

            if (documentRoot == null)
            {
                throw new InvalidOperationException(
                    "PanelRenderer передал пустой корневой VisualElement.");
            }

            // If this version is already bound there is nothing to do, and listeners are not
            // notified again.
            if (_boundVersion == version && IsBound)
            {
                return;
            }

            Bind(documentRoot);
            // The version is stored only after Bind succeeds. A failed bind therefore leaves the
            // old version, and the next reload tries again.
            _boundVersion = version;
            _reloadCallbacks?.Invoke();
        }

        private void Bind(VisualElement documentRoot)
        {
            // All elements are resolved into locals before any field is set. If one is missing,
            // the method throws and the previous bindings stay unchanged.
            VisualElement appRoot = RequireElement<VisualElement>(
                documentRoot,
                AppRootName);

            VisualElement screenLayer = RequireElement<VisualElement>(
                appRoot,
                ScreenLayerName);

            VisualElement modalLayer = RequireElement<VisualElement>(
                appRoot,
                ModalLayerName);

            VisualElement notificationLayer = RequireElement<VisualElement>(
                appRoot,
                NotificationLayerName);

            VisualElement transitionLayer = RequireElement<VisualElement>(
                appRoot,
                TransitionLayerName);

            _appRoot = appRoot;
            _screenLayer = screenLayer;
            _modalLayer = modalLayer;
            _notificationLayer = notificationLayer;
            _transitionLayer = transitionLayer;
        }

        private void ClearBindings()
        {
            // Resetting the version makes the next reload bind again even if it reports the same
            // version.
            _boundVersion = -1;
            _appRoot = null;
            _screenLayer = null;
            _modalLayer = null;
            _notificationLayer = null;
            _transitionLayer = null;
        }

        private static VisualElement GetRequiredLayer(
            VisualElement layer,
            string layerName)
        {
            if (layer != null)
            {
                return layer;
            }

            throw new InvalidOperationException(
                $"UI-слой '{layerName}' ещё не готов. Доступ к visual tree разрешён " +
                "только после PanelRenderer UI reload.");
        }

        private static TElement RequireElement<TElement>(
            VisualElement root,
            string elementName)
            where TElement : VisualElement
        {
            TElement element = root.Q<TElement>(elementName);

            if (element != null)
            {
                return element;
            }

            throw new InvalidOperationException(
                $"UXML не содержит обязательный элемент '{elementName}' " +
                $"типа {typeof(TElement).Name}.");
        }
    }
}
