// Stand-in for the Lottie.Forms package: an animation view that holds its settings and draws nothing.
using Xamarin.Forms;

namespace Lottie.Forms
{
    public class AnimationView : View
    {
        /// <summary>The animation's file name.</summary>
        public string Animation { get; set; }

        public bool Loop { get; set; }

        public bool AutoPlay { get; set; }
    }
}
