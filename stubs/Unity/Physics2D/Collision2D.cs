// Stand-in for UnityEngine.Collision2D: what a collision message carries (no physics engine sends one).
using System;

namespace UnityEngine
{
    public class Collision2D
    {
        private readonly ContactPoint2D[] _contacts = Array.Empty<ContactPoint2D>();

        public Collider2D collider { get; }

        public Collider2D otherCollider { get; }

        public int contactCount => _contacts.Length;

        public ContactPoint2D GetContact(int index)
        {
            return _contacts[index];
        }
    }
}
