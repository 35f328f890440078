/*
 * Records which surfaces a body touches after a movement step: ground, one-way platform ground,
 * left wall, right wall and ceiling. Both constructors end in the five-flag one, which enforces
 * that standing on a one-way platform implies being grounded; the four-flag overload always passes
 * false for the platform flag. The default None has every flag false and meets that rule.
 */
using System;
using System.Diagnostics.CodeAnalysis;


namespace Raid.Gameplay.Bodies
{
    /// <summary>
    /// Набор фактов о контактах тела после шага body movement: пол, стены и потолок.
    /// Все поля являются read-only; значение создаётся через <see cref="None"/>
    /// или конструктором из флагов контактов.
    /// </summary>
    public readonly struct BodyContacts2D : IEquatable<BodyContacts2D>
    {
        public BodyContacts2D(bool isGrounded, bool touchesWallLeft, bool touchesWallRight, bool touchesCeiling) : this(
            isGrounded, isGroundedOnOneWayPlatform: false, touchesWallLeft, touchesWallRight, touchesCeiling)
        {
        }

        public BodyContacts2D(
            bool isGrounded,
            bool isGroundedOnOneWayPlatform,
            bool touchesWallLeft,
            bool touchesWallRight,
            bool touchesCeiling)
        {
            // Example: isGrounded false with isGroundedOnOneWayPlatform true throws; both true, or
            // the platform flag false, is accepted.
            if (isGroundedOnOneWayPlatform && !isGrounded)
            {
                throw new ArgumentException(
                    "Опора one-way platform требует активного grounded-контакта.",
                    nameof(isGroundedOnOneWayPlatform));
            }

            IsGrounded = isGrounded;
            IsGroundedOnOneWayPlatform = isGroundedOnOneWayPlatform;
            TouchesWallLeft = touchesWallLeft;
            TouchesWallRight = touchesWallRight;
            TouchesCeiling = touchesCeiling;
        }

        public static BodyContacts2D None => default;


        public bool IsGrounded { get; }
        public bool IsGroundedOnOneWayPlatform { get; }

        public bool TouchesWallLeft { get; }

        public bool TouchesWallRight { get; }

        /// <summary>
        /// Derived from the two side flags and not stored, so Equals and GetHashCode leave it out.
        /// </summary>
        public bool TouchesWall => TouchesWallLeft || TouchesWallRight;

        public bool TouchesCeiling { get; }


        public bool Equals(BodyContacts2D other) => IsGrounded == other.IsGrounded
            && IsGroundedOnOneWayPlatform == other.IsGroundedOnOneWayPlatform
            && TouchesWallLeft == other.TouchesWallLeft
            && TouchesWallRight == other.TouchesWallRight
            && TouchesCeiling == other.TouchesCeiling;


        public override bool Equals([AllowNull] object obj) => obj is BodyContacts2D other && Equals(other);

        /// <summary>
        /// Combines the five stored flags in constructor order by multiplying by 397 and xoring.
        /// </summary>
        public override int GetHashCode() => (((IsGrounded.GetHashCode() * 397
            ^ IsGroundedOnOneWayPlatform.GetHashCode()) * 397
            ^ TouchesWallLeft.GetHashCode()) * 397
            ^ TouchesWallRight.GetHashCode()) * 397
            ^ TouchesCeiling.GetHashCode();

        /// <summary>
        /// Lists every stored flag, so BodyState.ToString can embed this text as is.
        /// </summary>
        public override string ToString() => $"Grounded: {IsGrounded}, "
            + $"OneWayGround: {IsGroundedOnOneWayPlatform}, "
            + $"WallLeft: {TouchesWallLeft}, "
            + $"WallRight: {TouchesWallRight}, "
            + $"Ceiling: {TouchesCeiling}";

        public static bool operator ==(BodyContacts2D left, BodyContacts2D right) => left.Equals(right);

        public static bool operator !=(BodyContacts2D left, BodyContacts2D right) => !left.Equals(right);
    }
}
