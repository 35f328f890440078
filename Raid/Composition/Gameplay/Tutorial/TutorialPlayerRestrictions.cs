using System;
using Raid.Gameplay.Player;

namespace Raid.Composition.Gameplay.Tutorial
{
	/// <summary>
	/// Composition-граница узкого управления возможностями существующего
	/// игрока.
	///
	/// Выбор доступных действий принадлежит запускающей tutorial-комнате.
	/// Manager запрещает только явное обращение к не включённым маршрутам.
	/// </summary>
	public sealed class TutorialPlayerRestrictions
	{
		/// <summary>
		/// The same state the scene scope wraps around player input, so changes here apply
		/// immediately to the player's actions.
		/// </summary>
		private readonly PlayerInputRestrictionState _state;

		public TutorialPlayerRestrictions(PlayerInputRestrictionState state)
		{
			_state = state
			         ?? throw new ArgumentNullException(nameof(state));
		}

		/// <summary>
		/// Each flag sets one action; values are replaced, not combined with earlier calls.
		/// </summary>
		public void Apply(
			bool allowDash,
			bool allowBloodClot,
			bool allowBloodFlow)
		{
			_state.SetAllowedActions(
				allowDash,
				allowBloodClot,
				allowBloodFlow);
		}

		/// <summary>
		/// Removes all restrictions, for example when a room ends or hands control back.
		/// </summary>
		public void AllowAll()
		{
			_state.AllowAll();
		}
	}
}
