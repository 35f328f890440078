/*
 * Names the two ways a dialogue may end; Close is the zero default.
 */
namespace Raid.Gameplay.Narrative
{
    public enum DialogueEndBehaviour
    {
        Close,
        ReturnToChoiceList
    }
}
