/*
 * Builds VisualElement trees from a UiAssetId through the Create or CreateInline methods.
 */
using Raid.UI.Assets;
using UnityEngine.UIElements;

namespace Raid.UI.Templates
{
    public interface IUiTemplateFactory
    {
        VisualElement Create(UiAssetId assetId);

        VisualElement CreateInline(UiAssetId assetId);
    }
}
