/*
 * Moves the current media session's playback position, either to a given second or to the next
 * synced lyric line, and changes local state only after the session accepts the seek. On success,
 * both methods store the new position and a fresh Stopwatch timestamp as the timeline anchor, then
 * refresh the seek bar.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using App.Services;
using NAudio.CoreAudioApi;
using tabletka.Models;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Windows.Media.Control;

namespace tabletka.Modules.Media
{
    public partial class MediaModule : IIslandModule, IDisposable
    {
        public async Task<bool> SeekToPositionAsync(double positionSeconds)
        {
            try
            {
                var session = _currentSession;
                if (session == null || positionSeconds < 0) return false;

                // The position is clamped only when a duration of more than one second is known;
                // otherwise it passes through unchanged. For example, 250 s on a 200 s track
                // becomes 200 s.
                double safePosSeconds = _trackDuration.TotalSeconds > 1.0 ? Math.Clamp(positionSeconds, 0, _trackDuration.TotalSeconds) : positionSeconds;
                long ticks = TimeSpan.FromSeconds(safePosSeconds).Ticks;
                bool ok = await session.TryChangePlaybackPositionAsync(ticks);
                if (ok)
                {
                    _trackPosition = TimeSpan.FromSeconds(safePosSeconds);
                    _timelineAnchorTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                    // The seek bar refresh is queued on the application dispatcher, and it is
                    // skipped when there is no current Application.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshSeekBar));
                }
                return ok;
            }
            catch
            {
                // An exception from the session call is reported as a failed seek, the same as a
                // rejection.
                return false;
            }
        }

        public async Task SeekToLyricLineAsync()
        {
            var session = _currentSession;
            if (session == null || _currentLyrics == null || !_currentLyrics.HasSyncedLyrics) return;

            int nextIdx = _lastLyricIdx + 1;
            if (nextIdx < 0 || nextIdx >= _currentLyrics.SyncedLines.Count) return;

            TimeSpan jump = _currentLyrics.SyncedLines[nextIdx].Time;
            // The local state and UI move only once the player has taken the seek, so a rejected
            // or failed seek leaves the display where playback still is.
            bool ok = false;
            try { ok = await session.TryChangePlaybackPositionAsync(jump.Ticks); } catch { }
            if (!ok) return;
            _trackPosition = jump;
            _timelineAnchorTicks = System.Diagnostics.Stopwatch.GetTimestamp();
            UpdateSeekBarUi();
            UpdateLyricsSyncUi(force: true);
        }

        private enum LyricsDisplayMode
        {
            Off = 0,
            Plain = 1,
            Live = 2
        }
    }
}
