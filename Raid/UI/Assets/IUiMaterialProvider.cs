/*
 * Lookup contract for UI materials by UiMaterialId; UiAssetRegistrySO implements it.
 */
using UnityEngine;

namespace Raid.UI.Assets
{
    public interface IUiMaterialProvider
    {
        bool TryGet(
            UiMaterialId materialId,
            out Material material);

        Material GetRequired(UiMaterialId materialId);
    }
}
