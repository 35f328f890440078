using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Narrative
{
    /// <summary>
    /// Authoring data for one dialogue: its id, the narrative interactions it needs and records,
    /// its lines with their portraits, and what happens after the last line.
    /// </summary>
    [CreateAssetMenu(
        fileName = "Dialogue",
        menuName = "Raid/Narrative/Dialogue")]
    public sealed class DialogueDefinitionSO : ScriptableObject
    {
        /// <summary>
        /// One line: localization keys of the speaker and the text, the two portraits with the
        /// focused one, and the typing speed.
        /// </summary>
        [Serializable]
        public sealed class LineAuthoring
        {
            [SerializeField] private string _speakerLocalizationKey = string.Empty;
            [SerializeField] private string _textLocalizationKey = string.Empty;
            [SerializeField] private Sprite _leftPortrait;
            [SerializeField] private Sprite _rightPortrait;
            [SerializeField] private DialoguePortraitFocusAuthoring _focus;

            [SerializeField]
            [Min(0.01f)]
            private float _charactersPerSecond = 40f;

            /// <summary>
            /// Text shown in the inspector only; the game shows the localized text.
            /// </summary>
            [SerializeField] private string _debugTextPreview = string.Empty;

            public string SpeakerLocalizationKey => _speakerLocalizationKey;

            public string TextLocalizationKey => _textLocalizationKey;

            public Sprite LeftPortrait => _leftPortrait;

            public Sprite RightPortrait => _rightPortrait;

            public DialoguePortraitFocusAuthoring Focus => _focus;

            public float CharactersPerSecond => _charactersPerSecond;

            public string DebugTextPreview => _debugTextPreview;
        }

        [Header("Identity")]
        [SerializeField] private string _id = string.Empty;
        [SerializeField] private string _titleLocalizationKey = string.Empty;
        [SerializeField] private string _debugTitlePreview = string.Empty;

        [Header("Progression")]
        [SerializeField] private string[] _requiredInteractionIds = Array.Empty<string>();

        /// <summary>
        /// Blank means finishing the dialogue records no interaction.
        /// </summary>
        [SerializeField] private string _completionInteractionId = string.Empty;

        [SerializeField] private DialogueEndBehaviourAuthoring _endBehaviour;
        [SerializeField] private bool _hideAfterCompletion;

        [Header("Lines")]
        [SerializeField] private LineAuthoring[] _lines = Array.Empty<LineAuthoring>();

        public string Id => _id;

        public string TitleLocalizationKey => _titleLocalizationKey;

        public string DebugTitlePreview => _debugTitlePreview;

        /// <summary>
        /// Gets the interactions that must all be recorded before the dialogue is available.
        /// </summary>
        public string[] RequiredInteractionIds => _requiredInteractionIds;

        public string CompletionInteractionId => _completionInteractionId;

        public DialogueEndBehaviourAuthoring EndBehaviour => _endBehaviour;

        /// <summary>
        /// Gets whether the dialogue's interactable hides once its completion is recorded.
        /// </summary>
        public bool HideAfterCompletion => _hideAfterCompletion;

        public LineAuthoring[] Lines => _lines;
    }
}
