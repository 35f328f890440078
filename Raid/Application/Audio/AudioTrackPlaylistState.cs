/*
 * Orders the clips of one track cue as repeated cycles over indices 0 to trackCount-1. SelectFirst
 * builds a cycle and must come before TrySelectNext, which throws if called first. TrySelectNext
 * walks the cycle, and at its end either marks the playlist completed or, when looping, builds a
 * new cycle. Shuffled cycles come from a seeded Random, so a given seed always yields the same
 * order.
 */
using System;

namespace Raid.Application.Audio;

/// <summary>
/// Состояние текущего track cue.
/// Используется только на main thread воспроизведения.
/// </summary>
public sealed class AudioTrackPlaylistState
{
    /// <summary>
    /// A permutation of track indices, rebuilt in place at the start of each cycle.
    /// </summary>
    private readonly int[] _cycle;
    private readonly AudioTrackOrder _order;
    private readonly bool _loopPlaylist;
    private readonly Random _random;

    private bool _hasStarted;
    private bool _isCompleted;
    private int _position = -1;
    /// <summary>
    /// Kept across cycles and across repeated SelectFirst calls, so PreventBoundaryRepeat still
    /// knows the last track after a restart.
    /// </summary>
    private int _lastTrackIndex = -1;

    public AudioTrackPlaylistState(
        int trackCount,
        AudioTrackOrder order,
        bool loopPlaylist,
        int randomSeed)
    {
        if (trackCount <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(trackCount),
                trackCount,
                "Track cue должен содержать хотя бы один клип.");
        }

        ValidateOrder(order);

        _cycle = new int[trackCount];
        _order = order;
        _loopPlaylist = loopPlaylist;
        _random = new Random(randomSeed);
    }

    public int TrackCount => _cycle.Length;
    public bool IsCompleted => _isCompleted;

    public int CurrentTrackIndex =>
        _hasStarted && !_isCompleted && _position >= 0 ? _cycle[_position] : -1;

    public int SelectFirst()
    {
        BuildCycle();
        _position = 0;
        _hasStarted = true;
        _isCompleted = false;

        return CommitCurrent();
    }

    public bool TrySelectNext(out int trackIndex)
    {
        if (!_hasStarted)
        {
            throw new InvalidOperationException(
                "AudioTrackPlaylistState ещё не начал воспроизведение.");
        }

        if (_isCompleted)
        {
            trackIndex = -1;
            return false;
        }

        var nextPosition = _position + 1;
        if (nextPosition < _cycle.Length)
        {
            _position = nextPosition;
            trackIndex = CommitCurrent();
            return true;
        }

        // Without looping, completion sticks: later calls return false with -1 until SelectFirst
        // is called again.
        if (!_loopPlaylist)
        {
            _position = -1;
            _isCompleted = true;
            trackIndex = -1;
            return false;
        }

        // With Sequential order the new cycle starts at 0 again; with one track that track simply
        // repeats.
        BuildCycle();
        _position = 0;
        trackIndex = CommitCurrent();
        return true;
    }

    private void BuildCycle()
    {
        for (var index = 0; index < _cycle.Length; index++)
        {
            _cycle[index] = index;
        }

        if (_order != AudioTrackOrder.Shuffle)
        {
            return;
        }

        ShuffleCycle();
        PreventBoundaryRepeat();
    }

    private void ShuffleCycle()
    {
        // Fisher–Yates shuffle: each position swaps with a uniformly chosen position at or below
        // it.
        for (var index = _cycle.Length - 1; index > 0; index--)
        {
            var swapIndex = _random.Next(index + 1);
            (_cycle[index], _cycle[swapIndex]) = (_cycle[swapIndex], _cycle[index]);
        }
    }

    private void PreventBoundaryRepeat()
    {
        if (_cycle.Length <= 1 || _lastTrackIndex < 0 || _cycle[0] != _lastTrackIndex)
        {
            return;
        }

        // Swaps the first entry with one of positions 1 to n-1; because the cycle holds each index
        // once, the new first entry differs from the last track. For n 3, cycle [2,0,1] and last
        // track 2, the result is [0,2,1] or [1,0,2].
        var replacementPosition = 1 + _random.Next(_cycle.Length - 1);
        (_cycle[0], _cycle[replacementPosition]) = (_cycle[replacementPosition], _cycle[0]);
    }

    private int CommitCurrent()
    {
        var trackIndex = _cycle[_position];
        _lastTrackIndex = trackIndex;
        return trackIndex;
    }

    private static void ValidateOrder(AudioTrackOrder order)
    {
        // Also rejects undefined values cast from integers.
        if (order is not (AudioTrackOrder.Sequential or AudioTrackOrder.Shuffle))
        {
            throw new ArgumentOutOfRangeException(
                nameof(order),
                order,
                "Неизвестный порядок track cue.");
        }
    }
}
