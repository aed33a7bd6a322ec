// Stand-in for the ProgressRing.Forms.Plugin package: a progress bar whose Progress follows AnimatedProgress at once.
using Xamarin.Forms;

namespace ProgressRingControl.Forms.Plugin
{
    public class ProgressRing : ProgressBar
    {
        public static readonly BindableProperty AnimatedProgressProperty = BindableProperty.Create(nameof(AnimatedProgress), typeof(double), typeof(ProgressRing), 0.0,
            propertyChanged: (ring, oldValue, newValue) => ((ProgressRing)ring).Progress = (double)newValue);

        public double AnimatedProgress
        {
            get => (double)GetValue(AnimatedProgressProperty);
            set => SetValue(AnimatedProgressProperty, value);
        }

        public double RingThickness { get; set; }

        /// <summary>
        /// Unused: progress jumps at once, where the plugin animates over this length.
        /// </summary>
        public uint AnimationLength { get; set; }

        public Color RingProgressColor { get; set; }
    }
}
