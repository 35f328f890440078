/*
 * Names the mixer bus a cue is routed to, with None as zero.
 */
using Raid.Application.Audio;
using UnityEngine;

namespace Raid.Unity.Audio
{
    public enum AudioCueBus
    {
        None = 0,
        Ui = 1,
        Sfx = 2,
        Ambience = 3
    }
}
