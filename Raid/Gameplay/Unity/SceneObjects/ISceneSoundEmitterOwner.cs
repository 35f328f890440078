/*
 * Exposes the EntitySoundEmitter that an owning scene object plays its sounds through.
 */
using Raid.Gameplay.Unity.Audio;

namespace Raid.Gameplay.Unity.SceneObjects
{
    public interface ISceneSoundEmitterOwner
    {
        EntitySoundEmitter SoundEmitter { get; }
    }
}
