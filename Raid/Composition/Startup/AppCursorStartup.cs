/*
 * Sets the configured cursor texture and hotspot when the container starts, and restores Unity's
 * default cursor on Dispose. Each step runs at most once, and Start after Dispose throws instead
 * of setting a cursor that nothing would reset.
 */
using System;
using UnityEngine;
using Raid.Unity.Input;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    /// <summary>
    /// Устанавливает кастомный курсор на время жизни приложения и сбрасывает его при Dispose.
    /// </summary>
    public sealed class AppCursorStartup : IStartable, IDisposable
    {
        private readonly AppCursorConfiguration _configuration;
        private bool _isStarted;
        private bool _isDisposed;

        public AppCursorStartup(AppCursorConfiguration configuration)
        {
            _configuration = configuration ??
                throw new ArgumentNullException(nameof(configuration));
        }

        public void Start()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(AppCursorStartup));
            }

            if (_isStarted)
            {
                return;
            }

            Cursor.SetCursor(
                _configuration.Texture,
                _configuration.Hotspot,
                CursorMode.Auto);

            // Marked only after SetCursor returns, so a failing call leaves Dispose with nothing
            // to restore.
            _isStarted = true;
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            if (!_isStarted)
            {
                return;
            }

            // A null texture with a zero hotspot returns to the default cursor; this is skipped
            // when Start never set one.
            Cursor.SetCursor(
                null,
                Vector2.zero,
                CursorMode.Auto);

            _isStarted = false;
        }
    }
}
