/*
 * Adds a Blink extension that fades a view's opacity from 1 to 0 and back in 300 ms cycles. The
 * cycles repeat until the requested duration, in milliseconds, has passed since the call.
 */
using System.Diagnostics;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Services.UI
{
    public static class AnimationService
    {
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

            // Each blink has its own stopwatch, so blinks that overlap each end on time.
            var stopwatch = Stopwatch.StartNew();
            // Repeat is checked only at the end of each cycle, so only whole cycles run: a 1000 ms
            // duration ends after the fourth cycle, near 1200 ms.
            animation.Commit(element, "BlinkingVisualElement", 16, 300, null, null, () => Repeat(stopwatch, duration));
        }

        private static bool Repeat(Stopwatch stopwatch, int duration)
        {
            if (stopwatch.ElapsedMilliseconds < duration)
                return true;

            stopwatch.Stop();
            return false;
        }

    }
}
