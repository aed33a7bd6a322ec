using System;
using System.Threading;
using Xamarin.Forms;
namespace Dorvetec.Driver.App.Components.Behaviours
{
    /// <summary>
    /// Raises ShortPressed when a press is released before Duration elapses, and LongPressed when
    /// the button is still held at that point.
    /// </summary>
    public class PressButtonBehavior : Behavior<Button>
    {
        public event EventHandler LongPressed;
        public event EventHandler ShortPressed;
        /// <summary>
        /// Long-press threshold in milliseconds; the timer fires once, because its period is
        /// Timeout.Infinite.
        /// </summary>
        const int Duration = 1000;
        Timer _timer;
        readonly object _syncObject = new object();
        object _sender;

        protected override void OnAttachedTo(Button button)
        {
            base.OnAttachedTo(button);

            // Copies the button's binding context so bindings set on the behavior resolve against
            // the same object.
            BindingContext = button.BindingContext;

            _sender = button;

            button.Pressed += Button_Pressed;
            button.Released += Button_Released;
        }

        protected override void OnDetachingFrom(Button button)
        {
            base.OnDetachingFrom(button);

            BindingContext = null;

            _sender = null;

            button.Pressed -= Button_Pressed;
            button.Released -= Button_Released;
        }

        void InitializeTimer()
        {
            lock (_syncObject)
            {
                _timer = new Timer(Timer_Elapsed, null, Duration, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Whichever of release or timer expiry runs first disposes the timer under the lock and
        /// returns true; the later call finds it null and returns false, so each press raises
        /// exactly one event.
        /// </summary>
        bool CancelTimer(bool ranToCompletion)
        {
            lock (_syncObject)
            {
                if (_timer == null)
                {
                    return false;
                }

                // A cancel that comes from release rather than expiry means the threshold was not
                // reached, so this counts as a short press.
                if (!ranToCompletion)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ShortPressed?.Invoke(_sender, EventArgs.Empty);
                    });
                }

                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _timer.Dispose();
                _timer = null;
                return true;
            }
        }

        void Button_Pressed(object sender, EventArgs e)
        {
            InitializeTimer();
        }

        void Button_Released(object sender, EventArgs e)
        {
            CancelTimer(false);
        }

        protected virtual void OnLongPressed()
        {
            LongPressed?.Invoke(_sender, EventArgs.Empty);
        }

        /// <summary>
        /// Runs on a thread-pool thread; the event is marshalled to the main thread before it
        /// reaches handlers.
        /// </summary>
        void Timer_Elapsed(object state)
        {
            // A release that came first has already raised ShortPressed; one that lands after
            // expiry finds no timer, so the press counts as long.
            if (!CancelTimer(true))
            {
                return;
            }

            Device.BeginInvokeOnMainThread(OnLongPressed);
        }
    }
}
