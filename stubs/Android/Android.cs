// Stand-in for Mono.Android: the Android API the Droid head uses (activity, broadcasts, intents) and the main looper.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.Content;
using Android.OS;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }

        public bool Exported { get; set; }
    }

    public class Activity : Context
    {
        public Views.Window Window { get; } = new Views.Window();

        public bool IsFinishing { get; private set; }

        public void Finish() => IsFinishing = true;

        public virtual void OnBackPressed() => Finish();

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnDestroy()
        {
        }

        /// <summary>The host's side: what Android calls to create and destroy the activity.</summary>
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        public void PerformDestroy() => OnDestroy();
    }
}

namespace Android.Content
{
    public class Context
    {
        /// <summary>
        /// Hands the intent to a new instance of every [BroadcastReceiver] whose [IntentFilter] lists its action, on the
        /// main thread, as Android finds them in the manifest.
        /// </summary>
        public virtual void SendBroadcast(Intent intent)
        {
            var receivers = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "Mono.Android"))
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(BroadcastReceiver)) && t.IsDefined(typeof(App.BroadcastReceiverAttribute))
                    && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)));
            foreach (var type in receivers)
            {
                Looper.MainLooper.Post(() => ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(this, intent));
            }
        }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class Intent
    {
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();

        public Intent(string action) => Action = action;

        public string Action { get; set; }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => extras.TryGetValue(name, out var value) ? value : null;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;

        public string[] Actions { get; }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    /// <summary>
    /// The main thread's message loop: posted work runs in order on one thread, whose SynchronizationContext it is,
    /// so awaits in UI code come back to it.
    /// </summary>
    public sealed class Looper : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        Looper()
        {
            thread = new Thread(Loop) { Name = "main", IsBackground = true };
        }

        public static Looper MainLooper { get; private set; }

        /// <summary>An exception that escaped posted work (on a phone the app would crash).</summary>
        public event Action<Exception> UncaughtException;

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        /// <summary>The host's side: starts a new main thread and its loop.</summary>
        public static Looper PrepareMainLooper()
        {
            MainLooper = new Looper();
            MainLooper.thread.Start();
            return MainLooper;
        }

        /// <summary>Queues the work; false (and dropped) once the looper has quit.</summary>
        public bool Post(Action action)
        {
            try
            {
                queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrentThread)
            {
                d(state);
                return;
            }
            ExceptionDispatchInfo error = null;
            using var done = new ManualResetEventSlim();
            if (!Post(() =>
            {
                try
                {
                    d(state);
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
                finally
                {
                    done.Set();
                }
            }))
            {
                throw new InvalidOperationException("The main looper has quit.");
            }
            done.Wait();
            error?.Throw();
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Quit() => queue.CompleteAdding();

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("FATAL EXCEPTION: main\n" + e);
                    UncaughtException?.Invoke(e);
                }
            }
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Android fills the Resource ids of the libraries here; the stand-in has no compiled resources.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Graphics
{
    public readonly struct Color
    {
        readonly int argb;

        public Color(byte r, byte g, byte b, byte a) => argb = a << 24 | r << 16 | g << 8 | b;

        public int ToArgb() => argb;
    }
}

namespace Android.Views
{
    public class Window
    {
        public int StatusBarColor { get; private set; }

        public int NavigationBarColor { get; private set; }

        public void SetStatusBarColor(Graphics.Color color) => StatusBarColor = color.ToArgb();

        public void SetNavigationBarColor(Graphics.Color color) => NavigationBarColor = color.ToArgb();
    }
}
