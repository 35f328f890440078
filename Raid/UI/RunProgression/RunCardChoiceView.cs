/*
 * Drives one reusable card slot built from a UI Toolkit template. The constructor finds the
 * button, image and two labels by name, wires the pointer and click handlers once, and creates a
 * dissolve motion over the whole slot root. Bind loads a card into the slot and resets its look.
 * The reveal methods hide the slot at once or show and hide it through the motion's tasks, while
 * the visual-state methods switch CSS classes on the button. Clicks become SelectionRequested with
 * the bound id only while interaction is enabled, and Dispose unhooks everything and detaches the
 * slot from its parent.
 */
using System;
using System.Threading.Tasks;
using Raid.Gameplay.RunProgression;
using Raid.UI.Motion;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.RunProgression;

/// <summary>
/// Мутабельное отображение одной карточки из набора для выбора.
///
/// Класс принадлежит переиспользуемому slot-у: повторно связывает его с новой
/// карточкой и отображает состояния [hidden -> dissolve -> idle -> hover ->
/// selected-pop -> suppressed]. Dissolve выполняется с материалом, переданным
/// в конструктор. Класс UI-only и не меняет authoritative состояние.
/// </summary>
public sealed class RunCardChoiceView : IDisposable
{
    /// <summary>
    /// The template must contain these element names; if one is missing or has the wrong type, the
    /// constructor throws.
    /// </summary>
    private const string ButtonName = "run-card-choice-button";
    private const string SpriteName = "run-card-choice-sprite";
    private const string TitleName = "run-card-choice-title";
    private const string DescriptionName = "run-card-choice-description";

    /// <summary>
    /// These classes are toggled only on the button, never on the instance root.
    /// ClearTransientVisualClasses removes all five.
    /// </summary>
    private const string HoveredClass = "run-card-choice--hovered";
    private const string SelectedClass = "run-card-choice--selected";
    private const string SuppressedClass = "run-card-choice--suppressed";
    private const string SelectedPopClass = "run-card-choice--selected-pop";
    private const string RevealPopClass = "run-card-choice--reveal-pop";

    private readonly VisualElement _instanceRoot;
    private readonly Button _button;
    private readonly Image _sprite;
    private readonly Label _title;
    private readonly Label _description;
    private readonly UiSubtreeDissolveMotion _dissolveMotion;

    /// <summary>
    /// Holds the default value until Bind and goes back to default on Dispose. OnClicked checks
    /// IsInitialized so clicks on an unbound slot are ignored.
    /// </summary>
    private RunCardId _cardId;
    /// <summary>
    /// Controls hover and click handling. Bind does not reset it, so a slot disabled for an earlier
    /// card stays disabled until SetInteractionEnabled(true) is called.
    /// </summary>
    private bool _isInteractionEnabled;
    private bool _isDisposed;

    public RunCardChoiceView(
        VisualElement instanceRoot,
        Material dissolveMaterial)
    {
        _instanceRoot = instanceRoot
            ?? throw new ArgumentNullException(nameof(instanceRoot));

        _button = RequireElement<Button>(_instanceRoot, ButtonName);
        _sprite = RequireElement<Image>(_instanceRoot, SpriteName);
        _title = RequireElement<Label>(_instanceRoot, TitleName);
        _description = RequireElement<Label>(_instanceRoot, DescriptionName);

        // Rich text lets the bound title and description strings carry markup tags.
        _title.enableRichText = true;
        _description.enableRichText = true;

        // The motion covers the whole instance root, so the dissolve affects the sprite and labels
        // as well as the button.
        _dissolveMotion = new UiSubtreeDissolveMotion(
            _instanceRoot,
            dissolveMaterial);

        // The handlers are registered once here and removed in Dispose. Rebinding through Bind
        // reuses them and adds no new ones.
        _button.RegisterCallback<PointerEnterEvent>(
            OnPointerEnter);
        _button.RegisterCallback<PointerLeaveEvent>(
            OnPointerLeave);
        _button.clicked += OnClicked;
        _isInteractionEnabled = true;
    }

    /// <summary>
    /// OnClicked raises this with the currently bound id. Dispose clears all subscribers.
    /// </summary>
    public event Action<RunCardId>? SelectionRequested;

    public RunCardId CardId => _cardId;

    /// <summary>
    /// Связывает карточку с новым Card Id и presentation-данными и
    /// сбрасывает visual state.
    /// </summary>
    public void Bind(
        RunCardId cardId,
        Sprite? sprite,
        string title,
        string description)
    {
        EnsureNotDisposed();
        if (!cardId.IsInitialized)
        {
            throw new ArgumentException(
                "Card Id должен быть инициализирован.",
                nameof(cardId));
        }

        _cardId = cardId;
        _sprite.sprite = sprite;
        // A null sprite hides the image element completely instead of leaving an empty box in the
        // layout.
        _sprite.style.display = sprite == null
            ? DisplayStyle.None
            : DisplayStyle.Flex;
        // A null title or description becomes an empty string, so a rebind always overwrites the
        // previous card's text.
        _title.text = title ?? string.Empty;
        _description.text = description ?? string.Empty;
        // Removes every state class and makes the slot visible at once, so a slot reused after
        // hiding or selection starts clean. The interaction flag is left as it was.
        ResetVisualState();
    }

    public void SetInteractionEnabled(bool isEnabled)
    {
        EnsureNotDisposed();
        _isInteractionEnabled = isEnabled;
        // SetEnabled disables the button itself, and the flag also blocks hover and click
        // handling.
        _button.SetEnabled(isEnabled);
        if (!isEnabled)
        {
            // Removing hover on disable keeps a card from looking highlighted while it cannot be
            // chosen. Enabling again does not bring hover back until the pointer re-enters.
            _button.RemoveFromClassList(HoveredClass);
        }
    }

    /// <summary>
    /// Синхронно скрывает карточку и отключает взаимодействие.
    /// </summary>
    public void PrepareRevealHidden()
    {
        EnsureNotDisposed();
        // Interaction is switched off before the card is hidden, so a click cannot land on an
        // invisible card. The caller turns it back on with SetInteractionEnabled.
        _isInteractionEnabled = false;
        _button.SetEnabled(false);
        ClearTransientVisualClasses();
        _dissolveMotion.SetHiddenImmediate();
    }

    /// <summary>
    /// Проявляет карточку dissolve-процессом.
    /// </summary>
    public Task<bool> RevealWithDissolveAsync(
        float durationSeconds,
        Func<bool> isCancelled)
    {
        EnsureNotDisposed();
        // The task comes straight from the dissolve motion, and isCancelled is passed through
        // unchanged. How cancellation is checked and what the bool result means are up to that
        // motion.
        return _dissolveMotion.RevealAsync(
            durationSeconds,
            isCancelled);
    }

    /// <summary>
    /// Скрывает карточку обратным dissolve-процессом.
    /// </summary>
    public Task<bool> HideWithDissolveAsync(
        float durationSeconds,
        Func<bool> isCancelled)
    {
        EnsureNotDisposed();
        return _dissolveMotion.HideAsync(
            durationSeconds,
            isCancelled);
    }

    /// <summary>
    /// Короткий visual-state в момент проявления карточки.
    /// </summary>
    public void SetRevealPopVisualState()
    {
        EnsureNotDisposed();
        // Clearing first means the reveal pop never combines with a leftover hover, selected or
        // suppressed class from the slot's previous use.
        ClearTransientVisualClasses();
        _button.AddToClassList(RevealPopClass);
    }

    public void SetRevealSettledVisualState()
    {
        EnsureNotDisposed();
        // Removes only the pop class and keeps any hover class added in the meantime.
        _button.RemoveFromClassList(RevealPopClass);
    }

    /// <summary>
    /// Короткий pop выбранной карточки: остальные visual-классы снимаются и
    /// выставляется только selected-pop.
    /// </summary>
    public void SetSelectedPopVisualState()
    {
        EnsureNotDisposed();
        _button.RemoveFromClassList(HoveredClass);
        _button.RemoveFromClassList(RevealPopClass);
        _button.RemoveFromClassList(SelectedClass);
        _button.RemoveFromClassList(SuppressedClass);
        _button.AddToClassList(SelectedPopClass);
    }

    /// <summary>
    /// Долгоживущий selection state: только выбранная карточка получает
    /// selected-класс, только non-selected получает suppressed-класс.
    /// </summary>
    public void SetSelectionVisualState(
        bool isSelected,
        bool isSuppressed)
    {
        EnsureNotDisposed();
        // Both pop classes are removed first, which turns a short-lived pop into the lasting
        // state.
        _button.RemoveFromClassList(SelectedPopClass);
        _button.RemoveFromClassList(RevealPopClass);
        SetClassState(SelectedClass, isSelected);
        // Selected takes priority over suppressed. For example, (true, true) adds selected and
        // removes suppressed, (false, true) adds suppressed, and (false, false) removes both.
        SetClassState(SuppressedClass, !isSelected && isSuppressed);
        // Hover is removed whenever either flag is set, including when suppressed was dropped
        // because the card is selected. With both flags false, any hover class stays.
        if (isSelected || isSuppressed)
        {
            _button.RemoveFromClassList(HoveredClass);
        }
    }

    /// <summary>
    /// Смывает pointer/pop/dissolve presentation и возвращает карточке
    /// видимое состояние.
    /// </summary>
    public void ResetVisualState()
    {
        // Unlike the other public methods, this returns quietly after Dispose instead of throwing.
        if (_isDisposed)
        {
            return;
        }

        ClearTransientVisualClasses();
        _dissolveMotion.SetVisibleImmediate();
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        // Setting this first makes a repeated Dispose return early, and every method guarded by
        // EnsureNotDisposed throws from this point on.
        _isDisposed = true;
        _button.UnregisterCallback<PointerEnterEvent>(
            OnPointerEnter);
        _button.UnregisterCallback<PointerLeaveEvent>(
            OnPointerLeave);
        _button.clicked -= OnClicked;
        // Clearing the subscribers stops the disposed view from keeping references to its
        // listeners.
        SelectionRequested = null;
        _dissolveMotion.Dispose();
        // Detaches the slot from its parent element, so the owner does not have to remove it from
        // the tree.
        _instanceRoot.RemoveFromHierarchy();
        // Returning the id to default makes CardId report an unbound slot after disposal.
        _cardId = default;
    }

    private void OnPointerEnter(PointerEnterEvent _)
    {
        if (!_isInteractionEnabled)
        {
            return;
        }

        _button.AddToClassList(HoveredClass);
    }

    private void OnPointerLeave(PointerLeaveEvent _)
    {
        // Leave removes hover without checking the flag, so a hover added before interaction was
        // disabled still gets cleared.
        _button.RemoveFromClassList(HoveredClass);
    }

    private void OnClicked()
    {
        // Both checks are needed: the flag covers disabled or hidden states, and the id check
        // covers a slot that was constructed but never bound.
        if (!_isInteractionEnabled || !_cardId.IsInitialized)
        {
            return;
        }

        SelectionRequested?.Invoke(_cardId);
    }

    /// <summary>
    /// Pointer position is not tracked, so a pointer still over the card shows no hover until it
    /// leaves and enters again.
    /// </summary>
    private void ClearTransientVisualClasses()
    {
        _button.RemoveFromClassList(HoveredClass);
        _button.RemoveFromClassList(RevealPopClass);
        _button.RemoveFromClassList(SelectedPopClass);
        _button.RemoveFromClassList(SelectedClass);
        _button.RemoveFromClassList(SuppressedClass);
    }

    private void SetClassState(string className, bool isEnabled)
    {
        if (isEnabled)
        {
            _button.AddToClassList(className);
            return;
        }

        _button.RemoveFromClassList(className);
    }

    private void EnsureNotDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(RunCardChoiceView));
        }
    }

    /// <summary>
    /// Q returns the first element in the root's subtree that matches both the name and the type T.
    /// A null result becomes an exception naming the element and type, so a broken template fails
    /// during construction.
    /// </summary>
    private static T RequireElement<T>(
        VisualElement root,
        string name)
        where T : VisualElement
    {
        T? element = root.Q<T>(
            name);
        return element
            ?? throw new InvalidOperationException(
                $"UI template не содержит '{name}' типа {typeof(T).Name}.");
    }
}
