using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace CoreData.Desktop.Forms
{
    /// <summary>
    /// Animates the tray icon through the frames of a clip. A thread-pool timer drives it, so it
    /// can be started from any thread; the tray marshals icon changes itself.
    /// </summary>
    public class SysTray
    {
        private readonly ITray _tray;
        private readonly object _sync = new object();
        private readonly List<Icon> _frames = new List<Icon>();
        private Timer _timer;
        private Icon _originalIcon;
        private int _frame;
        private DateTime _stopAt;

        public SysTray(ITray tray)
        {
            _tray = tray;
        }

        public bool IsAnimating
        {
            get
            {
                lock (_sync)
                {
                    return _timer != null;
                }
            }
        }

        /// <summary>
        /// The clip is a strip of square frames side by side, each as high as the strip.
        /// </summary>
        public void SetAnimationClip(Bitmap clip)
        {
            lock (_sync)
            {
                _frames.Clear();
                var size = clip.Height;
                for (var x = 0; x + size <= clip.Width; x += size)
                {
                    using (var frame = clip.Clone(new Rectangle(x, 0, size, size), clip.PixelFormat))
                    {
                        _frames.Add(Icon.FromHandle(frame.GetHicon()));
                    }
                }
            }
        }

        /// <summary>
        /// Shows the next frame every interval ms until duration ms have passed, then restores the
        /// icon the tray had.
        /// </summary>
        public void StartAnimation(int interval, int duration)
        {
            lock (_sync)
            {
                if (_timer != null || _frames.Count == 0)
                {
                    return;
                }

                _originalIcon = _tray.Icon;
                _frame = 0;
                _stopAt = DateTime.UtcNow.AddMilliseconds(duration);
                _timer = new Timer(_ => NextFrame(), null, 0, interval);
            }
        }

        public void StopAnimation()
        {
            lock (_sync)
            {
                if (_timer == null)
                {
                    return;
                }

                _timer.Dispose();
                _timer = null;
                _tray.Icon = _originalIcon;
            }
        }

        private void NextFrame()
        {
            lock (_sync)
            {
                if (_timer == null)
                {
                    return;
                }

                if (DateTime.UtcNow >= _stopAt)
                {
                    StopAnimation();
                    return;
                }

                _tray.Icon = _frames[_frame];
                _frame = (_frame + 1) % _frames.Count;
            }
        }
    }
}
