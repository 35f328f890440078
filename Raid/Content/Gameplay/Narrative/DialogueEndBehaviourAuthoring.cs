namespace Raid.Content.Gameplay.Narrative
{
    /// <summary>
    /// Specifies what should happen after the reader finishes a node without
    /// selecting another explicit next node.
    /// </summary>
    public enum DialogueEndBehaviourAuthoring
    {
        /// <summary>
        /// The numeric values are serialized into dialogue nodes, so renumbering changes existing
        /// behaviour.
        /// </summary>
        Close = 0,
        ReturnToChoiceList = 1
    }
}
