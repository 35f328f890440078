/*
 * Defines what callers use to request sounds: numbered cue ids, a one-shot or loop playback mode,
 * and a player interface whose Play and TryPlayLoop both report success as a bool. It also holds a
 * disposable loop handle owned by the caller, and the track type and order enums used for music.
 * AudioTrackPlaylistState reads AudioTrackOrder to decide whether each cycle is shuffled.
 */
using System;

namespace Raid.Application.Audio
{
    /// <summary>
    /// Every id has an explicit value, grouped in blocks of ten by source (player 10s, bomber 20s,
    /// thrower 30s, melee 40s and so on). Adding or reordering members therefore keeps existing
    /// numbers stable, and the gaps inside a block leave room for new cues.
    /// </summary>
    public enum AudioCueId
    {
        /// <summary>
        /// None is 0, the value of any AudioCueId field that was never assigned.
        /// </summary>
        None = 0,
        UiHover = 1,
        UiClick = 2,
        ExplosiveBarrelDetonation = 3,

        PlayerDamage = 10,
        PlayerDeath = 11,
        PlayerPrimaryAttack = 12,
        PlayerLaserStart = 13,
        PlayerLaserLoop = 14,
        PlayerPrimaryProjectileHitTarget = 15,
        PlayerPrimaryProjectileHitWorld = 16,
        PlayerPrimaryExplosion = 17,
        PlayerLaserEnd = 18,
        PlayerFootstep = 19,

        EnemyBomberDamage = 20,
        EnemyBomberDeath = 21,
        EnemyBomberAttack = 22,
        EnemyBomberProjectileTimer = 23,
        EnemyBomberFootstep = 24,
        EnemyBomberAmbient = 25,

        EnemyThrowerDamage = 30,
        EnemyThrowerDeath = 31,
        EnemyThrowerAttack = 32,
        EnemyThrowerProjectileHitTarget = 33,
        EnemyThrowerProjectileHitWorld = 34,
        EnemyThrowerFootstep = 35,
        EnemyThrowerAmbient = 36,

        EnemyMeleeAttack = 40,
        EnemyMeleeAttackHit = 41,
        EnemyMeleeDamage = 42,
        EnemyMeleeDeath = 43,
        EnemyMeleeFootstep = 44,
        EnemyMeleeAmbient = 45,

        /// <summary>
        /// The 50 block is not tied to one source: it mixes shared creature sounds, player jump and
        /// dash, and level hazards.
        /// </summary>
        CreatureFootstep = 50,
        PlayerJump = 51,
        CreatureLanding = 52,
        FrostExplosion = 53,
        MovingPlatformLoop = 54,
        RotatingMaceLoop = 55,
        SpikeDamage = 56,
        RoomExit = 57,
        PlayerDash = 58,
        DissolvingPlatformDisappear = 59,

        EnemySummonerDamage = 60,
        EnemySummonerDeath = 61,
        EnemySummonerAttack = 62,
        EnemySummonerProjectileLoop = 63,
        EnemySummonerFootstep = 64,
        EnemySummonerAmbient = 65,

        EnemyRangedDamage = 70,
        EnemyRangedDeath = 71,
        EnemyRangedAttack = 72,
        EnemyRangedProjectileHitTarget = 73,
        EnemyRangedProjectileHitWorld = 74,
        EnemyRangedFootstep = 75,
        EnemyRangedAmbient = 76,

        UiProgression = 80,
        UiReject = 81,
        UiLoading = 82,
        UiOpen = 83,
        UiClose = 84,
        DialogueVoice = 85,
        InteractionPromptShow = 86,
    }

    public enum AudioCuePlaybackMode
    {
        OneShot = 0,
        Loop = 1,
    }

    /// <summary>
    /// The handle is IDisposable, so the code that received it from TryPlayLoop owns it and must
    /// dispose it.
    /// </summary>
    public interface IAudioCueLoopHandle : IDisposable
    {
        bool IsActive
        {
            get;
        }
    }

    public interface IAudioCuePlayer
    {
        bool Play(AudioCueId cueId);
        /// <summary>
        /// Try pattern: read loopHandle only when the call returns true.
        /// </summary>
        bool TryPlayLoop(AudioCueId cueId, out IAudioCueLoopHandle loopHandle);
    }

    public enum AudioTrackType
    {
        None = 0,
        Ambience = 1,
        Menu = 2,
        PauseMenu = 3,
        Battle = 4,
        Exploring = 5,
    }

    public enum AudioTrackOrder
    {
        Sequential = 0,
        Shuffle = 1,
    }
}
