/*
 * Turns a registered asset id into a new element tree. The registry supplies a template and its
 * style sheets. The template is cloned into a fresh host element marked with either a root or an
 * inline instance class, and the style sheets are attached to that host so they apply to the
 * cloned content. Each call returns a new host that is not yet in any hierarchy; the caller
 * decides where to add it.
 */
namespace Raid.UI.Templates
{
    using System;
    using Raid.UI.Assets;
    using UnityEngine.UIElements;

    /// <summary>
    /// Клонирует template Figma с локальными StyleSheets. Конкретные адаптеры вставляют
    /// результат в Shell layer; фабрика не знает ни об одном экране и не меняет сцену.
    /// </summary>
    public sealed class UiTemplateFactory : IUiTemplateFactory
    {
        private const string RootInstanceClass = "ui-template-instance";
        private const string InlineInstanceClass = "ui-template-inline-instance";

        private readonly UiAssetRegistrySO _assetRegistry;

        public UiTemplateFactory(UiAssetRegistrySO assetRegistry)
        {
            _assetRegistry = assetRegistry
                ?? throw new ArgumentNullException(nameof(assetRegistry));
        }

        public VisualElement Create(UiAssetId assetId)
        {
            return CreateCore(assetId, RootInstanceClass);
        }

        public VisualElement CreateInline(UiAssetId assetId)
        {
            return CreateCore(assetId, InlineInstanceClass);
        }

        private VisualElement CreateCore(UiAssetId assetId, string instanceClass)
        {
            // An unknown id throws rather than returning an empty host.
            if (!_assetRegistry.TryGet(assetId, out var template, out var styleSheets))
            {
                throw new InvalidOperationException(
                    "UI-asset '" + assetId + "' не зарегистрирован.");
            }

            // The host itself ignores picking, so pointer events reach only the cloned children
            // unless a caller changes the host's picking mode.
            var host = new VisualElement
            {
                name = "ui-template-" + assetId,
                pickingMode = PickingMode.Ignore
            };
            host.AddToClassList(instanceClass);

            template.CloneTree(host);

            for (var i = 0; i < styleSheets.Count; i++)
            {
                host.styleSheets.Add(styleSheets[i]);
            }

            return host;
        }
    }
}
