using System;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Application.Localization;
using Raid.Application.MetaProgression;
using Raid.Composition.Gameplay.Rooms;
using Raid.Core.Narrative;
using Raid.Gameplay.Player;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Runtime;

namespace Raid.Composition.Gameplay.Tutorial
{
	/// <summary>
	/// Контекст выполнения tutorial-сцены для внешних tutorial-комнат.
	///
	/// Внешние комнаты изменяют run routing или inventory, но не получают прямых
	/// зависимостей от composition-сервисов. Единственное application-действие
	/// обёрнуто в безопасный метод завершения tutorial run.
	/// </summary>
	public sealed class TutorialSceneContext
	{
		public TutorialSceneContext(
			PlayerRuntime playerRuntime,
			SceneWorld sceneWorld,
			GameplayRuntimeBindings runtimeBindings,
			RoomCombatStateService roomCombatState,
			MetaProgressionCoordinator metaProgressionCoordinator,
			IGameFreeze gameFreeze,
			IInputGate inputGate,
			PlayerInputRestrictionState playerInputRestrictionState,
			ILocalization localization,
			SceneLifetime sceneLifetime,
			NarrativeInteractionId? completionInteractionId)
		{
			// Every dependency is required; a null throws at construction so rooms never find a
			// missing service later.
			PlayerRuntime = playerRuntime
			                ?? throw new ArgumentNullException(nameof(playerRuntime));
			SceneWorld = sceneWorld
			             ?? throw new ArgumentNullException(nameof(sceneWorld));
			RuntimeBindings = runtimeBindings
			                  ?? throw new ArgumentNullException(
				                  nameof(runtimeBindings));
			RoomCombatState = roomCombatState
			                  ?? throw new ArgumentNullException(
				                  nameof(roomCombatState));
			MetaProgressionCoordinator = metaProgressionCoordinator
			                             ?? throw new ArgumentNullException(
				                             nameof(metaProgressionCoordinator));
			GameFreeze = gameFreeze
			             ?? throw new ArgumentNullException(nameof(gameFreeze));
			InputGate = inputGate
			            ?? throw new ArgumentNullException(nameof(inputGate));
			Localization = localization
				?? throw new ArgumentNullException(nameof(localization));
			SceneLifetime = sceneLifetime
				?? throw new ArgumentNullException(nameof(sceneLifetime));

			// Null means the room cannot complete the tutorial run; a value that is present must
			// be initialized.
			if (completionInteractionId is { } interactionId
			    && !interactionId.IsInitialized)
			{
				throw new ArgumentException(
					"Tutorial completion InteractionId должен быть инициализирован.",
					nameof(completionInteractionId));
			}

			CompletionInteractionId = completionInteractionId;
			// Restrictions wrap the shared PlayerInputRestrictionState, so rooms change abilities
			// only through this narrow type.
			PlayerRestrictions = new TutorialPlayerRestrictions(
				playerInputRestrictionState
				?? throw new ArgumentNullException(
					nameof(playerInputRestrictionState)));
		}

		/// <summary>
		/// Runtime-узел обучаемого игрока. Последующие tutorial-комнаты не
		/// регистрируют собственного игрока и тренировочный manekin.
		/// </summary>
		public PlayerRuntime PlayerRuntime { get; }

		public SceneWorld SceneWorld { get; }

		public GameplayRuntimeBindings RuntimeBindings { get; }

		/// <summary>
		/// Переиспользуемый системный сервис состояния боя. View-представление
		/// конкретного pantheon остаётся в tutorial refs.
		/// </summary>
		public RoomCombatStateService RoomCombatState { get; }

		public MetaProgressionCoordinator MetaProgressionCoordinator { get; }

		public IGameFreeze GameFreeze { get; }

		public IInputGate InputGate { get; }

		public ILocalization Localization { get; }

		/// <summary>
		/// Хранит task/cancellation конкретной scene-сессии внешней tutorial-комнаты.
		/// </summary>
		public SceneLifetime SceneLifetime { get; }

		/// <summary>
		/// Узкое управление способностями каждого игрока.
		/// </summary>
		public TutorialPlayerRestrictions PlayerRestrictions { get; }

		/// <summary>
		/// Узел диалогового signal, завершающий весь tutorial как пилотный run.
		///
		/// Установленный узел может существовать в каждой tutorial-комнате.
		/// Capability должна быть проверена перед запуском несбрасываемой цепочки.
		/// </summary>
		public NarrativeInteractionId? CompletionInteractionId { get; }

		/// <summary>
		/// True only when a completion interaction was supplied; check it before starting a
		/// completion chain that cannot be reset.
		/// </summary>
		public bool CanCompleteRunTutorial => CompletionInteractionId.HasValue;
	}
}
