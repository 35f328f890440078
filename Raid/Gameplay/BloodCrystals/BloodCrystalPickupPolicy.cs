/*
 * Names the two ways a blood crystal can be picked up: by contact, or automatically by the player.
 */
namespace Raid.Gameplay.BloodCrystals;

public enum BloodCrystalPickupPolicy
{
    Contact = 0,
    AutomaticPlayer = 1
}
