/*
 * Holds a cursor texture and hotspot serialized in the inspector. ValidateConfiguration throws
 * InvalidOperationException unless the texture is assigned and the hotspot is a finite pixel
 * position inside it.
 */
using System;
using UnityEngine;

namespace Raid.Unity.Input
{
    [Serializable]
    public sealed class AppCursorConfiguration
    {
        [SerializeField] private Texture2D _texture;
        [SerializeField] private Vector2 _hotspot = Vector2.zero;

        public Texture2D Texture => _texture;
        public Vector2 Hotspot => _hotspot;

        public void ValidateConfiguration()
        {
            if (_texture == null)
            {
                throw new InvalidOperationException(
                    "Текстура пользовательского курсора не назначена.");
            }

            if (float.IsNaN(_hotspot.x)
                || float.IsInfinity(_hotspot.x)
                || float.IsNaN(_hotspot.y)
                || float.IsInfinity(_hotspot.y))
            {
                throw new InvalidOperationException(
                    "Hotspot пользовательского курсора должен содержать конечные значения.");
            }

            // The hotspot must lie in the half-open range [0, width) by [0, height). For a 32x32
            // texture, (31, 31) passes and (32, 0) throws.
            if (_hotspot.x < 0f
                || _hotspot.y < 0f
                || _hotspot.x >= _texture.width
                || _hotspot.y >= _texture.height)
            {
                throw new InvalidOperationException(
                    "Hotspot пользовательского курсора должен находиться внутри текстуры.");
            }
        }
    }
}
