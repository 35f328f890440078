/*
 * Lists how a pickup attempt can end: accepted, or one of several rejection reasons.
 */
namespace Raid.Gameplay.BloodCrystals;

public enum BloodCrystalPickupResolutionKind
{
    None = 0,
    Accepted = 1,
    RejectedCrystalNotFound = 2,
    RejectedExpired = 3,
    RejectedPickupDelay = 4,
    RejectedRecipient = 5,
    RejectedRecipientDead = 6,
    RejectedPickupPolicy = 7
}
