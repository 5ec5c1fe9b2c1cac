/*
 * RoundSession holds the current round phase along with defaults for round count, draft time and
 * weapon. Each transition method simply assigns a phase without checking the one before, so any
 * phase can follow any other. Validate walks a fresh instance through lobby, countdown, playing,
 * draft, results and stop, and throws on the first mismatch.
 */
using System;

namespace GameModeRounds
{
    /// <summary>
    /// Inactive is the default, so a fresh RoundSession is inactive. It travels as one byte.
    /// </summary>
    internal enum RoundPhase : byte { Inactive, Lobby, GameReady, Countdown, Playing, UpgradeDraft, Results }

    internal sealed class RoundSession
    {
        internal const int DefaultRoundCount = 5;
        internal const int DefaultDraftSeconds = 20;
        internal const string DefaultWeapon = "Pistol";

        /// <summary>
        /// Only the methods below can change the phase; a new instance starts at Inactive.
        /// </summary>
        internal RoundPhase Phase { get; private set; }
        internal bool IsActive => Phase != RoundPhase.Inactive;

        internal void EnterLobby() => Phase = RoundPhase.Lobby;
        internal void BeginCountdown() => Phase = RoundPhase.Countdown;
        internal void BeginPlaying() => Phase = RoundPhase.Playing;
        internal void BeginUpgradeDraft() => Phase = RoundPhase.UpgradeDraft;
        internal void ShowResults() => Phase = RoundPhase.Results;
        /// <summary>
        /// Sets any phase directly, including Inactive or GameReady, which have no dedicated method
        /// besides Stop.
        /// </summary>
        internal void ApplyPhase(RoundPhase phase) => Phase = phase;
        internal void Stop() => Phase = RoundPhase.Inactive;

        /// <summary>
        /// Works on a new instance, so it never touches a live session; GameReady is not visited by
        /// these checks.
        /// </summary>
        internal static void Validate()
        {
            var session = new RoundSession();
            session.EnterLobby();
            if (session.Phase != RoundPhase.Lobby)
                throw new InvalidOperationException("GameMode: Rounds session validation failed.");
            session.BeginCountdown();
            if (session.Phase != RoundPhase.Countdown)
                throw new InvalidOperationException("GameMode: Rounds countdown did not start.");
            session.BeginPlaying();
            if (session.Phase != RoundPhase.Playing)
                throw new InvalidOperationException("GameMode: Rounds session did not start.");
            session.BeginUpgradeDraft();
            if (session.Phase != RoundPhase.UpgradeDraft)
                throw new InvalidOperationException("GameMode: Rounds upgrade draft did not start.");
            session.ShowResults();
            if (session.Phase != RoundPhase.Results)
                throw new InvalidOperationException("GameMode: Rounds results did not start.");
            session.Stop();
            if (session.IsActive)
                throw new InvalidOperationException("GameMode: Rounds session did not stop.");
        }
    }
}
