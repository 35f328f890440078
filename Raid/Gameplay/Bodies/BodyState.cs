/*
 * Bundles a body's position, linear velocity and contact flags into one read-only value with no
 * validation of its own; any checks live in the component types, such as the one-way platform rule
 * in BodyContacts2D. Equality, hashing and text output are composed from the three parts.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Raid.Core.Space;
using Raid.Gameplay.Space;


namespace Raid.Gameplay.Bodies
{
    /// <summary>
    /// Снимок кинематического тела: позиция, линейная скорость и контакты.
    /// </summary>
    public readonly struct BodyState : IEquatable<BodyState>
    {
        public BodyState(WorldPosition2D position, LinearVelocity2D linearVelocity, BodyContacts2D contacts)
        {
            Position2D = position;
            LinearVelocity2D = linearVelocity;
            Contacts = contacts;
        }


        public WorldPosition2D Position2D { get; }
        public LinearVelocity2D LinearVelocity2D { get; }

        public BodyContacts2D Contacts { get; }


        /// <summary>
        /// Delegates to each part's Equals, so two states are equal only when position, velocity
        /// and every contact flag match.
        /// </summary>
        public bool Equals(BodyState other) => Position2D.Equals(other.Position2D)
            && LinearVelocity2D.Equals(other.LinearVelocity2D)
            && Contacts.Equals(other.Contacts);


        public override bool Equals([AllowNull] object obj) => obj is BodyState other && Equals(other);

        /// <summary>
        /// Same multiply-by-397-and-xor fold as BodyContacts2D, applied to the three parts' hashes.
        /// </summary>
        public override int GetHashCode() => (Position2D.GetHashCode() * 397
            ^ LinearVelocity2D.GetHashCode()) * 397
            ^ Contacts.GetHashCode();

        public override string ToString() => $"Position: {Position2D}, "
            + $"Velocity: {LinearVelocity2D}, "
            + $"Contacts: {Contacts}";

        public static bool operator ==(BodyState left, BodyState right) => left.Equals(right);

        public static bool operator !=(BodyState left, BodyState right) => !left.Equals(right);
    }
}
