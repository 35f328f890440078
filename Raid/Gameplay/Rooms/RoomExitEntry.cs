/*
 * Pairs a RoomExit2D with the RoomExitCondition that governs it, and checks the pair before
 * handing off to the exit's own validation for the expected scene and owning room.
 */
using System;
using UnityEngine;

namespace Raid.Gameplay.Rooms
{
    [Serializable]
    public sealed class RoomExitEntry
    {
        [SerializeField]
        RoomExit2D _exit;
        [SerializeField]
        RoomExitCondition _condition;

        public RoomExit2D Exit => _exit;
        public RoomExitCondition Condition => _condition;

        public void ValidateConfiguration(
            UnityEngine.SceneManagement.Scene expectedScene,
            RoomAuthoring ownerRoom
        )
        {
            if (_exit == null)
            {
                throw new InvalidOperationException(
                    "Room Exit Entry не содержит ссылку на RoomExit2D."
                );
            }

            // Catches integers stored in the field that match no named RoomExitCondition; the exit
            // is checked first so its name is safe to use in the message.
            if (!Enum.IsDefined(typeof(RoomExitCondition), _condition))
            {
                throw new InvalidOperationException(
                    $"Выход '{_exit.name}' содержит " +
                    $"неизвестное условие {_condition}."
                );
            }

            _exit.ValidateConfiguration(expectedScene, ownerRoom);
        }
    }
}
