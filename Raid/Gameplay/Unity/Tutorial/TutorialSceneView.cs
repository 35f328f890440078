/*
 * Controls the six TextMeshPro instruction labels of a tutorial scene, showing at most one at a
 * time. Awake validates the labels against the component's own scene, so every label is known to
 * be present before Initialize configures them. Initialize gives all labels the same box size,
 * auto-size font range, centering and margins, then hides them. Each Show method hides every
 * label, then sets and reveals only its own, so calls can come in any order.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.Tutorial
{
    [DisallowMultipleComponent]
    public sealed class TutorialSceneView : MonoBehaviour
    {
        /// <summary>
        /// The Min attributes only constrain editing in the inspector. ValidateConfiguration checks
        /// sizes again at runtime.
        /// </summary>
        [Header("Instruction Layout")]
        [SerializeField, Min(0.1f)]
        private float _instructionWidth = 7.5f;

        [SerializeField, Min(0.1f)]
        private float _instructionHeight = 2.25f;

        [SerializeField, Min(0.1f)]
        private float _minimumFontSize = 1.2f;

        [SerializeField, Min(0.1f)]
        private float _maximumFontSize = 2.5f;

        [SerializeField]
        private Vector4 _instructionMargins = new Vector4(
            0.15f,
            0.1f,
            0.15f,
            0.1f);

        [Header("Instructions")]
        [SerializeField]
        private TMPro.TextMeshPro _movementInstruction;

        [SerializeField]
        private TMPro.TextMeshPro _jumpInstruction;

        [SerializeField]
        private TMPro.TextMeshPro _platformDropInstruction;

        [SerializeField]
        private TMPro.TextMeshPro _dashInstruction;

        [SerializeField]
        private TMPro.TextMeshPro _bloodClotInstruction;

        [SerializeField]
        private TMPro.TextMeshPro _bloodFlowInstruction;

        /// <summary>
        /// Throws during Awake if a label is missing or in another scene. This blocks Initialize
        /// from reaching a null label, since ConfigureInstruction does not check for null.
        /// </summary>
        private void Awake()
        {
            ValidateConfiguration(gameObject.scene);
        }

        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Tutorial-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            ValidateInstruction(
                _movementInstruction,
                nameof(_movementInstruction),
                expectedScene);

            ValidateInstruction(
                _jumpInstruction,
                nameof(_jumpInstruction),
                expectedScene);

            ValidateInstruction(
                _platformDropInstruction,
                nameof(_platformDropInstruction),
                expectedScene);

            ValidateInstruction(
                _dashInstruction,
                nameof(_dashInstruction),
                expectedScene);

            ValidateInstruction(
                _bloodClotInstruction,
                nameof(_bloodClotInstruction),
                expectedScene);

            ValidateInstruction(
                _bloodFlowInstruction,
                nameof(_bloodFlowInstruction),
                expectedScene);

            if (_instructionWidth <= 0 || _instructionHeight <= 0)
            {
                throw new InvalidOperationException(
                    "Размер области Tutorial-текста должен быть больше нуля.");
            }

            // Example: a range of 1.2 to 2.5 passes. A minimum of 3 with a maximum of 2.5 throws,
            // as does a minimum of 0.
            if (_minimumFontSize <= 0 || _maximumFontSize < _minimumFontSize)
            {
                throw new InvalidOperationException(
                    "Диапазон Auto Size Tutorial-текста настроен некорректно.");
            }
        }

        public void Initialize()
        {
            ConfigureInstruction(_movementInstruction);
            ConfigureInstruction(_jumpInstruction);
            ConfigureInstruction(_platformDropInstruction);
            ConfigureInstruction(_dashInstruction);
            ConfigureInstruction(_bloodClotInstruction);
            ConfigureInstruction(_bloodFlowInstruction);
            Hide();
        }

        public void ShowMovement(string text)
        {
            ShowExclusive(_movementInstruction, text);
        }

        public void ShowJump(string text)
        {
            ShowExclusive(_jumpInstruction, text);
        }

        public void ShowPlatformDrop(string text)
        {
            ShowExclusive(_platformDropInstruction, text);
        }

        public void ShowDash(string text)
        {
            ShowExclusive(_dashInstruction, text);
        }

        public void ShowBloodClot(string text)
        {
            ShowExclusive(_bloodClotInstruction, text);
        }

        public void ShowBloodFlow(string text)
        {
            ShowExclusive(_bloodFlowInstruction, text);
        }

        public void Hide()
        {
            SetVisible(_movementInstruction, false);
            SetVisible(_jumpInstruction, false);
            SetVisible(_platformDropInstruction, false);
            SetVisible(_dashInstruction, false);
            SetVisible(_bloodClotInstruction, false);
            SetVisible(_bloodFlowInstruction, false);
        }

        /// <summary>
        /// Auto sizing shrinks the text toward fontSizeMin to fit the box. With overflow mode
        /// Overflow, text that still does not fit at the minimum size draws past the box instead of
        /// being cut. raycastTarget off keeps the label from intercepting pointer raycasts.
        /// </summary>
        private void ConfigureInstruction(TMPro.TextMeshPro instruction)
        {
            instruction.rectTransform.sizeDelta = new Vector2(
                _instructionWidth,
                _instructionHeight);

            instruction.enableAutoSizing = true;
            instruction.fontSizeMin = _minimumFontSize;
            instruction.fontSizeMax = _maximumFontSize;
            instruction.alignment = TMPro.TextAlignmentOptions.Center;
            instruction.overflowMode = TMPro.TextOverflowModes.Overflow;
            instruction.margin = _instructionMargins;
            instruction.raycastTarget = false;
        }

        /// <summary>
        /// Rejects null, empty or whitespace-only text before hiding anything, so a bad call leaves
        /// the current label visible.
        /// </summary>
        private void ShowExclusive(TMPro.TextMeshPro instruction, string text)
        {
            if (instruction == null)
            {
                throw new ArgumentNullException(nameof(instruction));
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException(
                    "Tutorial instruction не должна быть пустой.",
                    nameof(text));
            }

            Hide();

            instruction.text = text;
            SetVisible(instruction, true);
            // Rebuilds the text mesh immediately so the new text and auto-sized font apply in the
            // same frame it is shown.
            instruction.ForceMeshUpdate(false, false);
        }

        /// <summary>
        /// Tolerates null, so Hide works even on an unvalidated component, while ShowExclusive
        /// throws on a null label.
        /// </summary>
        private static void SetVisible(
            TMPro.TextMeshPro instruction,
            bool isVisible)
        {
            if (instruction != null)
            {
                instruction.gameObject.SetActive(isVisible);
            }
        }

        private static void ValidateInstruction(
            TMPro.TextMeshPro instruction,
            string fieldName,
            UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (instruction == null)
            {
                throw new InvalidOperationException(
                    "TutorialSceneView не содержит '" + fieldName + "'.");
            }

            if (instruction.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Tutorial instruction '"
                    + instruction.name
                    + "' должна принадлежать текущей сцене.");
            }
        }
    }
}
