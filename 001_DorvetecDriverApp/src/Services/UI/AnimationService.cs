using System.Diagnostics;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Services.UI
{
    /// <summary>
    /// Extension that makes an element fade out and back in, repeating until the given number of
    /// milliseconds has passed.
    /// </summary>
    public static class AnimationService
    {
        /// <summary>
        /// One stopwatch is shared by every blink, so blinks that overlap share the same elapsed
        /// time.
        /// </summary>
        private static readonly Stopwatch _stopwatch = new Stopwatch();
        public static void Blink(this VisualElement element, int duration)
        {
            var animation = new Animation();
            animation.Add(0, 0.5, new Animation(d =>
            {
                element.Opacity = d;
            }, 1, 0, Easing.Linear));

            animation.Add(0.5, 1, new Animation(d =>
            {
                element.Opacity = d;
            }, 0, 1, Easing.Linear));

            _stopwatch.Start();
            // Each cycle takes 300 ms at a 16 ms frame rate; Repeat decides whether another cycle
            // follows.
            animation.Commit(element, "BlinkingVisualElement", 16, 300, null, null, () => Repeat(duration));
        }

        private static bool Repeat(int duration)
        {
            if (_stopwatch.ElapsedMilliseconds < duration)
                return true;

            // Reset leaves the stopwatch at zero, ready for the next Blink.
            _stopwatch.Stop();
            _stopwatch.Reset();
            return false;
        }

    }
}
