/*
 * Bundles a body's position, linear velocity and contacts into one immutable snapshot that
 * compares, hashes and prints by those three values. The constructor stores its arguments without
 * any checks, and there is no initialization flag. Correctness of equality therefore rests
 * entirely on the component types.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Bodies;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Observations
{
    /// <summary>
    /// Read-only наблюдения за телом.
    /// </summary>
    public readonly struct BodyObservation : IEquatable<BodyObservation>
    {
        /// <summary>
        /// Создаёт наблюдение за телом.
        /// </summary>
        public BodyObservation(
            WorldPosition2D position,
            LinearVelocity2D linearVelocity,
            BodyContacts2D contacts)
        {
            Position2D = position;
            LinearVelocity2D = linearVelocity;
            Contacts = contacts;
        }

        /// <summary>
        /// Текущая позиция тела.
        /// </summary>
        public WorldPosition2D Position2D { get; }

        /// <summary>
        /// Текущая линейная скорость тела.
        /// </summary>
        public LinearVelocity2D LinearVelocity2D { get; }

        /// <summary>
        /// Текущие контакты тела.
        /// </summary>
        public BodyContacts2D Contacts { get; }
        /// <summary>
        /// Delegates to each component's own Equals, so any tolerance or NaN handling comes from
        /// those types rather than from this struct.
        /// </summary>
        public bool Equals(BodyObservation other)
        {
            return Position2D.Equals(other.Position2D) && LinearVelocity2D.Equals(other.LinearVelocity2D) && Contacts.Equals(other.Contacts);
        }

        public override bool Equals(object obj)
        {
            return obj is BodyObservation other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Uses the same multiply-by-397 and XOR mix as Equals' fields. Two equal
                // observations hash alike as long as each component's hash agrees with its Equals.
                var hashCode = Position2D.GetHashCode();
                hashCode = (hashCode * 397) ^ LinearVelocity2D.GetHashCode();
                hashCode = (hashCode * 397) ^ Contacts.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Each part is formatted by its component's ToString, giving text of the form "Position:
        /// …, Velocity: …, Contacts: …".
        /// </summary>
        public override string ToString()
        {
            return $"Position: {Position2D}, " +
                   $"Velocity: {LinearVelocity2D}, " +
                   $"Contacts: {Contacts}";
        }

        /// <summary>
        /// Both operators route through Equals(BodyObservation), so == and Equals never disagree.
        /// </summary>
        public static bool operator ==(BodyObservation left, BodyObservation right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(BodyObservation left, BodyObservation right)
        {
            return !left.Equals(right);
        }
    }
}
