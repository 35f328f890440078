/*
 * Internal contract that computes a float outgoing damage from three float inputs.
 */
namespace Raid.Gameplay.Weapons
{
    internal interface IPlayerAttackCommitResolver
    {
        float ResolveOutgoingDamage(
            float healthCost,
            float weaponDamage,
            float maximumHealthDamageMultiplier);
    }
}
