/*
 * Lookup contract for UI sprites by UiSpriteId; UiAssetRegistrySO implements it.
 */
using UnityEngine;

namespace Raid.UI.Assets
{
    public interface IUiSpriteProvider
    {
        bool TryGet(
            UiSpriteId spriteId,
            out Sprite sprite);

        Sprite GetRequired(UiSpriteId spriteId);
    }
}
