// Stand-in for the phone: starts MainActivity on the Android stand-in, reads its screen as text and drives it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Acr.UserDialogs;
using Android.Content;
using Android.OS;
using Dorvetec.Driver.App.Droid;
using Dorvetec.Driver.App.Services.Tracking;
using Lottie.Forms;
using Plugin.SimpleAudioPlayer;
using ProgressRingControl.Forms.Plugin;
using SignaturePad.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace Dorvetec.Driver.Launcher
{
    /// <summary>One element on the screen: its number, its text and what a tap reaches.</summary>
    public class ScreenElement
    {
        public int Number { get; set; }

        public string Text { get; set; }

        public Element Element { get; set; }

        internal Action Row { get; set; }

        public override string ToString() => $"{Number,3}. {Text}";
    }

    public sealed class Phone : IDisposable
    {
        Looper looper;
        MainActivity activity;
        TextWriter oldOut, oldError;
        int toastsSeen, soundsSeen, actionsSeen, crashesSeen, errorsSeen, eventsSeen;

        /// <summary>Exceptions that escaped to the UI loop (a crash on a phone).</summary>
        public List<Exception> Crashes { get; } = new List<Exception>();

        /// <summary>The elements of the last screen read.</summary>
        public IReadOnlyList<ScreenElement> Elements { get; private set; } = new List<ScreenElement>();

        /// <summary>The screen as text: page, numbered elements, the open dialog and the loading text.</summary>
        public string Screen => Run(Read);

        /// <summary>
        /// Starts the app as Android does: app data in appDataDir (null: the default folder), the console (logcat) to
        /// logcat.txt there, then MainActivity.OnCreate on a new UI loop.
        /// </summary>
        public void Start(string appDataDir = null)
        {
            if (appDataDir != null)
            {
                Environment.SetEnvironmentVariable("APP_DATA_DIRECTORY", appDataDir);
            }
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            // The console is appended to logcat.txt, so lines from earlier runs stay in the file,
            // whereas a real phone keeps logcat in a bounded system buffer.
            var logcat = new StreamWriter(new FileStream(Path.Combine(FileSystem.AppDataDirectory, "logcat.txt"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            (oldOut, oldError) = (Console.Out, Console.Error);
            Console.SetOut(TextWriter.Synchronized(logcat));
            Console.SetError(Console.Out);
            foreach (var list in new[] { UserDialogs.Toasts, CrossSimpleAudioPlayer.Played, DeviceHost.Log })
            {
                lock (list)
                {
                    list.Clear();
                }
            }
            Application.Current = null;
            looper = Looper.PrepareMainLooper();
            looper.UncaughtException += e =>
            {
                lock (Crashes)
                {
                    Crashes.Add(e);
                }
            };
            Run(() =>
            {
                activity = new MainActivity();
                activity.PerformCreate(null);
            });
        }

        public void Run(Action action) => looper.Send(_ => action(), null);

        public T Run<T>(Func<T> func)
        {
            var result = default(T);
            Run(() => { result = func(); });
            return result;
        }

        public bool WaitFor(string textOnScreen, int ms) => WaitFor(() => Read().Contains(textOnScreen), ms);

        /// <summary>Checks the condition on the UI loop until it holds (true) or ms pass (false).</summary>
        public bool WaitFor(Func<bool> condition, int ms)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!Run(condition))
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Taps element n (Button, Switch, tap gesture, list row, toolbar item); false when nothing reacts. taps 2: a double tap.</summary>
        public bool Tap(int n, int taps = 1) => Run(() =>
        {
            var e = Find(n);
            switch (e.Element)
            {
                case var _ when e.Row != null:
                    e.Row();
                    return true;
                case Button b when b.IsEnabled:
                    b.SendPressed();
                    b.SendReleased();
                    b.SendClicked();
                    return true;
                case ImageButton b when b.IsEnabled:
                    b.SendPressed();
                    b.SendReleased();
                    b.SendClicked();
                    return true;
                case Switch s when s.IsEnabled:
                    s.IsToggled = !s.IsToggled;
                    return true;
                case ToolbarItem t when t.IsEnabled:
                    ((IMenuItemController)t).Activate();
                    return true;
                case View v when v.IsEnabled:
                    var gestures = v.GestureRecognizers.OfType<TapGestureRecognizer>().Where(g => g.NumberOfTapsRequired == taps).ToList();
                    gestures.ForEach(g => g.SendTapped(v));
                    return gestures.Count > 0;
            }
            return false;
        });

        public bool Tap(string text) => Run(() => Tap(Find(text)));

        /// <summary>A long press on button n: Pressed, held for 1.2 s, Released.</summary>
        public bool Hold(int n)
        {
            if (Run(() => Find(n).Element) is not Button { IsEnabled: true } b)
            {
                return false;
            }
            Run(b.SendPressed);
            Thread.Sleep(1200);
            Run(b.SendReleased);
            return true;
        }

        /// <summary>Types into entry or editor n and completes it (Enter), picks the item named text on picker n, or draws text points on signature pad n.</summary>
        public bool Type(int n, string text) => Run(() =>
        {
            switch (Find(n).Element)
            {
                case Entry entry:
                    // The whole text arrives as one change and Completed follows at once, whereas
                    // typing on a phone changes Text one key at a time and Completed waits for
                    // Enter.
                    entry.Text = text;
                    entry.SendCompleted();
                    return true;
                case Editor editor:
                    editor.Text = text;
                    // Completed is sent right away here; on a phone an Editor raises it when it
                    // loses focus, because Enter there adds a new line.
                    editor.SendCompleted();
                    return true;
                case Picker picker when picker.Items.Contains(text):
                    // The item is chosen without the picker's list ever opening, so the app sees
                    // none of the Focused or Unfocused events a tap on a phone would raise.
                    picker.SelectedIndex = picker.Items.IndexOf(text);
                    return true;
                case SignaturePadView pad when int.TryParse(text, out var count):
                    // Sets the whole drawing at once as count points on one zigzag line, (1,10),
                    // (2,0), (3,10) and so on, whereas a real pad builds its strokes from touches.
                    pad.Points = Enumerable.Range(1, count).Select(i => new Point(i, i % 2 * 10));
                    return true;
            }
            return false;
        });

        /// <summary>A barcode: to the visible camera scanner view, else as the DataWedge broadcast of the built-in scanner.</summary>
        public void Scan(string code) => Run(() =>
        {
            Read();
            if (Elements.Select(e => e.Element).OfType<ZXingScannerView>().FirstOrDefault() is { } camera)
            {
                // The result has no raw bytes or result points, and its format is always CODE_128
                // whatever the code, whereas a camera scan reports the symbology it actually read.
                camera.RaiseScanResult(new Result(code, null, null, BarcodeFormat.CODE_128));
            }
            else
            {
                // Only the data string is sent, whereas a real DataWedge broadcast also names the
                // symbology and the source in other extras.
                activity.SendBroadcast(new Intent("android.intent.action.TALVEBEX_SCAN").PutExtra("com.symbol.datawedge.data_string", code));
            }
        });

        /// <summary>Answers the open dialog with its choice n (from 1), and text for a prompt.</summary>
        public bool Pick(int n, string text = null) => Run(() =>
        {
            var dialog = UserDialogs.Pending;
            if (dialog == null || n < 1 || n > dialog.Choices.Length)
            {
                return false;
            }
            dialog.Answer(dialog.Choices[n - 1], text);
            return true;
        });

        /// <summary>Pull to refresh on the first visible list or refresh view that allows it.</summary>
        public bool Refresh() => Run(() =>
        {
            foreach (var e in Visible(activity.ShownPage))
            {
                if (e is ListView { IsPullToRefreshEnabled: true, RefreshAllowed: true, IsEnabled: true } list)
                {
                    list.BeginRefresh();
                    return true;
                }
                if (e is RefreshView { IsEnabled: true } view)
                {
                    view.IsRefreshing = true;
                    return true;
                }
            }
            return false;
        });

        /// <summary>
        /// Only latitude and longitude are given, whereas a phone's fixes also carry accuracy and
        /// usually altitude and speed; the position also jumps at once instead of arriving as a
        /// stream of updates.
        /// </summary>
        public void Gps(double latitude, double longitude) => DeviceHost.Position = new Location(latitude, longitude);

        /// <summary>The hardware back button.</summary>
        public void Back() => Run(activity.OnBackPressed);

        /// <summary>Toasts, sounds, device actions, crashes and AppCenter's errors and events since the last call, one line each.</summary>
        public List<string> TakeNews()
        {
            var news = new List<string>();
            Take(UserDialogs.Toasts, ref toastsSeen, "toast: ", news);
            Take(CrossSimpleAudioPlayer.Played, ref soundsSeen, "sound: ", news);
            Take(DeviceHost.Log, ref actionsSeen, "device: ", news);
            Take(Crashes, ref crashesSeen, "crash: ", news);
            Take(Microsoft.AppCenter.Crashes.Crashes.Errors, ref errorsSeen, "appcenter: error ", news,
                r => $"{r.Exception.GetType().Name}: {r.Exception.Message} ({r.Attachments?.Length ?? 0} attachments)");
            Take(Microsoft.AppCenter.Analytics.Analytics.Events, ref eventsSeen, "appcenter: event ", news, e => e.Name);
            return news;
        }

        public void Dispose()
        {
            if (looper == null)
            {
                return;
            }
            DependencyService.Get<IBackgroundServiceHelper>()?.Stop();
            try
            {
                Run(activity.PerformDestroy);
            }
            catch (InvalidOperationException)
            {
            }
            looper.Quit();
            while (UserDialogs.Pending is { } dialog)
            {
                dialog.Answer(dialog.Choices[^1]);
            }
            UserDialogs.Instance.HideLoading();
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            looper = null;
        }

        static void Take<T>(List<T> list, ref int seen, string prefix, List<string> news, Func<T, string> text = null)
        {
            lock (list)
            {
                news.AddRange(list.Skip(seen).Select(s => prefix + (text?.Invoke(s) ?? s.ToString())));
                seen = list.Count;
            }
        }

        ScreenElement Find(int n)
        {
            Read();
            return n >= 1 && n <= Elements.Count ? Elements[n - 1] : throw new ArgumentOutOfRangeException(nameof(n), $"No element {n} on the screen.");
        }

        int Find(string text) => Run(() =>
        {
            Read();
            return Elements.FirstOrDefault(e => e.Text.Contains(text))?.Number ?? throw new ArgumentException($"'{text}' is not on the screen.");
        });

        static IEnumerable<Element> Visible(Element e) =>
            e is null or VisualElement { IsVisible: false } ? Enumerable.Empty<Element>() : e.LogicalChildren.SelectMany(Visible).Prepend(e);

        string Read()
        {
            var page = activity?.ShownPage;
            var items = new List<ScreenElement>();
            var text = new StringBuilder($"== {page?.Title} [{page?.GetType().Name}]{(activity?.IsFinishing == true ? " (closed)" : "")} ==\n");
            if (page != null)
            {
                foreach (var tool in page.ToolbarItems)
                {
                    Add(items, tool, "toolbar: " + tool.Text);
                }
                Walk(NavigationPage.GetTitleView(page), items, null);
                Walk(page, items, null);
            }
            Elements = items;
            items.ForEach(e => text.AppendLine(e.ToString()));
            if (UserDialogs.Pending is { } dialog)
            {
                text.AppendLine($"-- {dialog.Kind}: {Clean(dialog.Title)} {Clean(dialog.Message)}");
                for (var i = 0; i < dialog.Choices.Length; i++)
                {
                    text.AppendLine($"   ({i + 1}) {dialog.Choices[i]}");
                }
            }
            if (UserDialogs.Loading != null)
            {
                text.AppendLine("-- loading: " + UserDialogs.Loading);
            }
            return text.ToString();
        }

        /// <summary>Lists the element and what it holds; labels go into words when a row or tappable view collects them.</summary>
        void Walk(Element element, List<ScreenElement> items, List<string> words)
        {
            if (element is null or VisualElement { IsVisible: false })
            {
                return;
            }
            var text = element switch
            {
                Label label => Clean(label.FormattedText == null ? label.Text : string.Concat(label.FormattedText.Spans.Select(s => s.Text))),
                Entry { IsPassword: true } entry => $"[{Clean(entry.Placeholder)}: {new string('*', entry.Text?.Length ?? 0)}]",
                InputView input => $"[{Clean((input as Entry)?.Placeholder ?? (input as Editor)?.Placeholder)}: {Clean(input.Text)}]",
                Button button => $"<{Clean(button.Text) ?? Source(button.ImageSource)}>" + (button.IsEnabled ? "" : " (disabled)"),
                ImageButton button => $"<{Source(button.Source)}>",
                Switch s => "switch " + (s.IsToggled ? "on" : "off"),
                Picker picker => $"picker {Clean(picker.Title)}: {picker.SelectedItem}",
                ZXingScannerView camera => "camera scanner" + (camera.IsScanning ? " (scanning)" : ""),
                SignaturePadView pad => "signature pad" + (pad.IsBlank ? "" : " (signed)"),
                ProgressRing ring => $"progress ring {ring.AnimatedProgress:0%}",
                AnimationView animation => "animation " + animation.Animation,
                _ => null
            };
            if (element is Label && words != null)
            {
                words.Add(text);
                return;
            }
            if (text != null)
            {
                Add(items, element, text);
                return;
            }
            if (element is ListView list)
            {
                Rows(list, items);
                return;
            }
            if (element is ItemsView view)
            {
                foreach (var item in view.ItemsSource ?? Array.Empty<object>())
                {
                    var template = view.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, view) : view.ItemTemplate;
                    var content = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                    content.BindingContext = item;
                    // A tap sets SelectedItem even when SelectionMode is Multiple, whereas a tap
                    // on a phone adds the item to SelectedItems or removes it.
                    Row(items, content, "item: ", view is SelectableItemsView { SelectionMode: not SelectionMode.None } s ? () => s.SelectedItem = item : null);
                }
                return;
            }
            if (element is View tappable && tappable.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            {
                var inner = new List<string>();
                var tap = Add(items, element, null);
                element.LogicalChildren.ToList().ForEach(child => Walk(child, items, inner));
                tap.Text = "tap: " + (inner.Count > 0 ? string.Join(" ", inner) : Source((element as Image ?? element.LogicalChildren.OfType<Image>().FirstOrDefault())?.Source));
                words?.AddRange(inner);
                return;
            }
            foreach (var child in element.LogicalChildren.ToList())
            {
                Walk(child, items, words);
            }
        }

        void Rows(ListView list, List<ScreenElement> items)
        {
            var templated = (ITemplatedItemsList<Cell>)list.TemplatedItems;
            if (!list.IsGroupingEnabled)
            {
                for (var i = 0; i < templated.Count; i++)
                {
                    var (index, cell) = (i, templated[i]);
                    Row(items, cell, "row: ", () => list.NotifyRowTapped(index, cell));
                }
                return;
            }
            for (var g = 0; g < templated.Count; g++)
            {
                var group = templated.GetGroup(g);
                Row(items, group.HeaderContent, "group: ", null);
                for (var i = 0; i < group.Count; i++)
                {
                    var (groupIndex, index, cell) = (g, i, group[i]);
                    Row(items, cell, "row: ", () => list.NotifyRowTapped(groupIndex, index, cell));
                }
            }
        }

        /// <summary>One line with the row's labels; its buttons, entries and switches follow as their own elements.</summary>
        void Row(List<ScreenElement> items, Element cell, string prefix, Action tap)
        {
            var words = new List<string>();
            var row = Add(items, cell, null);
            row.Row = tap;
            switch (cell)
            {
                case ViewCell viewCell:
                    Walk(viewCell.View, items, words);
                    break;
                case TextCell textCell:
                    words.Add(Clean(textCell.Text));
                    words.Add(Clean(textCell.Detail));
                    break;
                default:
                    Walk(cell, items, words);
                    break;
            }
            row.Text = prefix + string.Join(" | ", words.Where(w => !string.IsNullOrEmpty(w)));
        }

        static ScreenElement Add(List<ScreenElement> items, Element element, string text)
        {
            var item = new ScreenElement { Number = items.Count + 1, Element = element, Text = text };
            items.Add(item);
            return item;
        }

        static string Source(ImageSource source) => source switch
        {
            FileImageSource file => "image " + file.File,
            UriImageSource uri => "image " + uri.Uri,
            FontImageSource font => Clean(font.Glyph),
            null => "",
            _ => "image"
        };

        /// <summary>One line; icon-font glyphs (private use) shown as [icon XXXX].</summary>
        static string Clean(string s) => s == null ? null : string.Concat(s.Replace('\n', ' ').EnumerateRunes()
            .Select(r => Rune.GetUnicodeCategory(r) == UnicodeCategory.PrivateUse ? $"[icon {r.Value:X}]" : r.ToString()));
    }
}
