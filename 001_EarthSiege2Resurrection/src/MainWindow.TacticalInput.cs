/*
 * Drives the briefing tactical map's timeline and held-arrow repeat from the WPF per-frame
 * Rendering event, and merges repaints into one background dispatcher call at a time.
 * StartTacticalClock installs a key handler that skips the timeline and a frame handler.
 * StopTacticalClock removes both handlers, cancels queued paints by bumping _mapPaintTicket and
 * releases any held arrow. PressTactical records the held action and shows its pressed sprite.
 * ReleaseTactical restores the sprite and can apply one final move.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EarthSiege2.Resurrection
{
    internal sealed partial class MainWindow
    {
        private void QueueTacticalPaint()
        {
            // Only one paint is queued at a time. The captured ticket lets a stop between queueing
            // and running cancel it.
            if (_mapPaintQueued)
            {
                return;
            }
            _mapPaintQueued = true;
            int ticket = _mapPaintTicket;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
            {
                if (ticket != _mapPaintTicket)
                {
                    return;
                }
                // The flag is cleared before the screen checks, so a later request can queue again
                // even when this one is skipped.
                _mapPaintQueued = false;
                if (_closing || _screen != "briefing" || _tacticalImage == null)
                {
                    return;
                }
                try
                {
                    RefreshTacticalMap();
                }
                catch (System.Exception error)
                {
                    // A failing repaint stops the clock, so the frame handler does not keep
                    // queueing the same failure.
                    StopTacticalClock();
                    RecordError(error);
                }
            }));
        }

        private void StopTacticalClock()
        {
            // Bumping the ticket makes any already queued paint return without drawing.
            _mapPaintTicket++;
            _mapPaintQueued = false;
            if (_mapRendering != null)
            {
                System.Windows.Media.CompositionTarget.Rendering -= _mapRendering;
            }
            _mapRendering = null;
            if (_mapKey != null)
            {
                PreviewKeyDown -= _mapKey;
            }
            _mapKey = null;
            ReleaseTactical(false);
        }

        private void StartTacticalClock()
        {
            // Stopping first removes handlers from a previous start, so they are never attached
            // twice.
            StopTacticalClock();
            // The stopwatch is created once and kept across restarts, so elapsed times only grow.
            if (_mapClock == null)
            {
                _mapClock = System.Diagnostics.Stopwatch.StartNew();
            }
            _mapRepeatClock = new TacticalRepeat(_mapClock.ElapsedMilliseconds);
            _mapKey = delegate(object sender, System.Windows.Input.KeyEventArgs e)
            {
                if (_videoLayer == null && _tactical != null && _tactical.Timeline != null && !_tactical.Timeline.Done)
                {
                    if (e.Key == System.Windows.Input.Key.Escape || e.Key == System.Windows.Input.Key.Space)
                    {
                        _tactical.Timeline.Skip();
                        e.Handled = true;
                    }
                }
            };
            PreviewKeyDown += _mapKey;
            _mapRendering = delegate(object sender, EventArgs e)
            {
                if (_closing || _screen != "briefing" || _tacticalImage == null)
                {
                    StopTacticalClock();
                    return;
                }
                try
                {
                    bool repaint = false;
                    if (_tactical.Timeline != null && !_tactical.Timeline.Done)
                    {
                        // The timeline is advanced with elapsed milliseconds shifted right by 4,
                        // that is in 16 ms units; 1000 ms gives 62.
                        _tactical.Timeline.Advance((uint)(_mapClock.ElapsedMilliseconds >> 4));
                        repaint = true;
                    }
                    if (_mapRepeatClock != null && _mapRepeatClock.Poll(_mapClock.ElapsedMilliseconds) && _mapHeld != null)
                    {
                        _mapRepeats++;
                        // Moves per repeat grow with the repeat count: 1 for repeats 1-2, 2 for
                        // 3-5, 3 for 6-8, then capped at 4 from repeat 9.
                        for (int count = 0; count < Math.Min(4, 1 + _mapRepeats / 3); count++)
                        {
                            _tactical.Move(_mapHeld);
                        }
                        repaint = true;
                    }
                    if (repaint)
                    {
                        QueueTacticalPaint();
                    }
                }
                catch (System.Exception error)
                {
                    StopTacticalClock();
                    RecordError(error);
                }
            };
            System.Windows.Media.CompositionTarget.Rendering += _mapRendering;
        }

        private void PressTactical(string action, Image image, int normal, int pressed)
        {
            // Starts a held move. The repeat counter resets, the arrow shows its pressed sprite,
            // and normal is kept as the frame to restore on release.
            _mapHeld = action;
            _mapPressedImage = image;
            _mapNormalFrame = normal;
            _mapRepeats = 0;
            image.Source = _tactical.SpriteImage(_tactical.Arrows[pressed]);
        }

        private void ReleaseTactical(bool apply)
        {
            // Does nothing when nothing is held. With apply, it makes one more move and repaints
            // at once. StopTacticalClock passes false, so stopping never moves the map.
            if (_mapHeld == null)
            {
                return;
            }
            string action = _mapHeld;
            _mapHeld = null;
            _mapRepeats = 0;
            if (_mapPressedImage != null && _tactical != null)
            {
                _mapPressedImage.Source = _tactical.SpriteImage(_tactical.Arrows[_mapNormalFrame]);
            }
            _mapPressedImage = null;
            if (apply && _tactical != null)
            {
                _tactical.Move(action);
                RefreshTacticalMap();
            }
        }
    }
}
