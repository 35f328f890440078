/*
 * Bundles services handed to entity presentations; the scene sound service is required, and the
 * constructor throws on null.
 */
using System;
using Raid.Unity.Audio;

namespace Raid.Gameplay.Unity.Presentation
{
    public sealed class EntityPresentationDependencies
    {
        public EntityPresentationDependencies(
            ISceneSoundService soundService)
        {
            SoundService = soundService
                ?? throw new ArgumentNullException(nameof(soundService));
        }

        public ISceneSoundService SoundService { get; }
    }
}
