/*
 * Averages frame durations over windows of at least half a second and publishes Fps and
 * Milliseconds when each window closes.
 */
namespace Stencil
{
    internal sealed class FrameStatistics
    {
        float _elapsed;
        int _frames;
        internal float Fps;
        internal float Milliseconds;

        internal bool Add(float seconds)
        {
            if (seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds))
            {
                return false;
            }

            _elapsed += seconds;
            _frames++;
            if (_elapsed < 0.5f)
            {
                return false;
            }

            // Example: 30 frames totalling 0.5 s give Fps 60 and Milliseconds about 16.7, and Add
            // returns true.
            Fps = _frames / _elapsed;
            Milliseconds = _elapsed * 1000f / _frames;
            _elapsed = 0f;
            _frames = 0;
            return true;
        }

        internal void Reset()
        {
            _elapsed = 0f;
            _frames = 0;
            Fps = Milliseconds = 0f;
        }
    }
}
