// Stand-in for the phone and its renderer: Xamarin.Forms platform services, the main loop, pages
// laid out at 360x640 (640x360 once rotated), Appearing/Disappearing as the shown page changes,
// alerts, action sheets and the file picker answered by the user, pushes delivered and opened,
// and the screen printed as text with the interactive elements numbered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OneSignalSDK.Xamarin;
using OneSignalSDK.Xamarin.Core;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsPlatform
{
    public class Phone : IPlatformServices
    {
        class Prompt
        {
            public string Text;
            public List<(string Label, Action Answer)> Choices = new List<(string, Action)>();
            public Action Dismiss;
        }

        class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        public static Phone Current { get; private set; }
        public static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(300);

        readonly MainLoop m_Loop = new MainLoop();
        readonly List<Prompt> m_Prompts = new List<Prompt>();
        readonly List<object> m_Targets = new List<object>();
        readonly ManualResetEventSlim m_Closed = new ManualResetEventSlim();
        Page m_Shown;
        bool m_Landscape, m_Working, m_Sleeping;
        Notification m_LastShown;

        public bool IsClosed => m_Closed.IsSet;

        public Phone()
        {
            Current = this;
            OneSignal.Restart();
            Device.PlatformServices = this;
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            Xamarin.Essentials.MainThread.Context = m_Loop;
            Xamarin.Essentials.FilePicker.PathProvider = PickFile;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) =>
            {
                var prompt = new Prompt { Text = $"ALERT: {args.Title} {args.Message}".TrimEnd(), Dismiss = () => args.SetResult(false) };
                if (args.Accept != null) prompt.Choices.Add((args.Accept, () => args.SetResult(true)));
                if (args.Cancel != null) prompt.Choices.Add((args.Cancel, () => args.SetResult(false)));
                m_Prompts.Add(prompt);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) =>
            {
                var prompt = new Prompt { Text = "MENU: " + args.Title, Dismiss = () => args.SetResult(args.Cancel) };
                foreach (var button in args.Buttons.Concat(new[] { args.Destruction, args.Cancel }).Where(b => b != null))
                    prompt.Choices.Add((button, () => args.SetResult(button)));
                m_Prompts.Add(prompt);
            });
            m_Loop.AfterEach = Refresh;
            m_Loop.Start();
        }

        public Application App => Application.Current;

        /// <summary>Creates the app on the main loop, sends Start and shows its first page.</summary>
        public void Start(Func<Application> createApp)
        {
            Invoke(() => createApp().SendStart());
        }

        public void Invoke(Action action) => m_Loop.Send(_ => action(), null);

        public T Invoke<T>(Func<T> func, bool look = false)
        {
            T result = default(T);
            m_Loop.Send(_ => result = func(), look ? MainLoop.Look : null);
            return result;
        }

        /// <summary>The app closes: the loop ends and the program may stop.</summary>
        public void Quit()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            m_Loop.Stop();
            m_Closed.Set();
        }

        #region Pages
        Page CurrentPage
        {
            get
            {
                var root = App?.MainPage;
                var modal = root?.Navigation.ModalStack.LastOrDefault();
                var page = modal ?? root;
                return page is NavigationPage nav ? nav.CurrentPage : page;
            }
        }

        void Refresh()
        {
            var page = CurrentPage;
            if (page == m_Shown || page == null)
                return;
            m_Shown?.SendDisappearing();
            m_Shown = page;
            page.IsPlatformEnabled = true;
            Layout();
            page.SendAppearing();
        }

        void Layout()
        {
            if (App?.MainPage != null)
                App.MainPage.IsPlatformEnabled = true;
            m_Shown?.Layout(m_Landscape ? new Rectangle(0, 0, 640, 360) : new Rectangle(0, 0, 360, 640));
        }
        #endregion

        #region Commands
        /// <summary>Runs one command on the main loop, waits until the app settles and gives the screen.</summary>
        public string Do(string command)
        {
            Invoke(() => Execute(command));
            return Screen();
        }

        /// <summary>The screen once the loop has been idle a moment and no spinner runs.</summary>
        public string Screen()
        {
            var until = DateTime.Now.AddSeconds(10);
            string text;
            while (true)
            {
                text = Invoke(Render, true);
                if (IsClosed || (m_Loop.IsIdle(Quiet) && !m_Working && m_TimersDue == 0) || DateTime.Now > until)
                    return text;
                Thread.Sleep(50);
            }
        }

        /// <summary>Waits until the screen holds the text; fails with the screen.</summary>
        public string WaitFor(string text, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                var screen = Screen();
                if (screen.Contains(text))
                    return screen;
                if (DateTime.Now > until || IsClosed)
                    throw new TimeoutException($"'{text}' did not appear on:\n{screen}");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Commands, one a line: tap|click|toggle N (or N), N TEXT (types), choose K, file [PATH],
        /// back, rotate, sleep, resume, notify TYPE ID MESSAGE, open, quit.
        /// </summary>
        void Execute(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            var rest = words.Length > 1 ? words[1] : "";
            switch (words[0].ToLowerInvariant())
            {
                case "tap": case "click": case "toggle": Tap(Number(rest)); break;
                case "choose": Choose(Number(rest)); break;
                case "file": AnswerFile(rest.Trim()); break;
                case "back": Back(); break;
                case "rotate": m_Landscape = !m_Landscape; Layout(); break;
                case "sleep": m_Sleeping = true; App.SendSleep(); break;
                case "resume": m_Sleeping = false; App.SendResume(); break;
                case "notify": Notify(rest); break;
                case "open": OpenNotification(); break;
                case "quit": Quit(); break;
                default:
                    if (!int.TryParse(words[0], out int n))
                        throw new ArgumentException("Unknown command: " + line);
                    if (words.Length == 1) Tap(n);
                    else Type(n, rest);
                    break;
            }
        }

        static int Number(string text) => int.TryParse(text.Trim(), out int n) ? n : -1;

        object Target(int n)
        {
            Render();
            if (m_Prompts.Count > 0)
                throw new InvalidOperationException("Answer the dialog first (choose K)");
            if (n < 1 || n > m_Targets.Count)
                throw new ArgumentException("No element " + n);
            return m_Targets[n - 1];
        }

        void Tap(int n)
        {
            switch (Target(n))
            {
                case Button button: if (button.IsEnabled) button.SendClicked(); break;
                case Switch sw: sw.IsToggled = !sw.IsToggled; break;
                case View view:
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        tap.SendTapped(view);
                    break;
            }
        }

        void Type(int n, string text)
        {
            if (Target(n) is InputView input)
                input.Text = text;
            else
                throw new ArgumentException($"Element {n} takes no text");
        }

        void Choose(int k)
        {
            var prompt = m_Prompts.FirstOrDefault() ?? throw new InvalidOperationException("No dialog");
            if (k < 1 || k > prompt.Choices.Count)
                throw new ArgumentException("No choice " + k);
            m_Prompts.Remove(prompt);
            prompt.Choices[k - 1].Answer();
        }

        void Back()
        {
            var prompt = m_Prompts.FirstOrDefault();
            if (prompt != null)
            {
                m_Prompts.Remove(prompt);
                prompt.Dismiss();
            }
            else if (App.MainPage.Navigation.ModalStack.Count > 0)
                App.MainPage.Navigation.PopModalAsync();
            else if (!App.MainPage.SendBackButtonPressed())
                Quit();
        }

        Task<string> PickFile(Xamarin.Essentials.PickOptions options)
        {
            var result = new TaskCompletionSource<string>();
            var prompt = new Prompt { Text = $"FILE PICKER ({options?.PickerTitle}): file PATH, or file to cancel", Dismiss = () => result.TrySetResult(null) };
            prompt.Choices.Add(("cancel", () => result.TrySetResult(null)));
            m_Prompts.Add(prompt);
            m_FileAnswer = path => { m_Prompts.Remove(prompt); result.TrySetResult(path); };
            return result.Task;
        }

        Action<string> m_FileAnswer;

        void AnswerFile(string path)
        {
            var answer = m_FileAnswer ?? throw new InvalidOperationException("No file picker");
            m_FileAnswer = null;
            answer(string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path));
        }

        void Notify(string text)
        {
            var words = text.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2)
                throw new ArgumentException("notify TYPE ID MESSAGE");
            var message = words.Length > 2 ? words[2] : "";
            var notification = new Notification { title = "Poker Squares", body = message };
            notification.additionalData["NotifyBodyType"] = words[0];
            notification.additionalData["Id"] = words[1];
            notification.additionalData["Message"] = message;
            var shown = OneSignal.Default.Deliver(notification, !m_Sleeping);
            if (shown != null)
                m_LastShown = shown;
        }

        void OpenNotification()
        {
            var notification = m_LastShown ?? throw new InvalidOperationException("No notification shown");
            m_LastShown = null;
            OneSignal.Default.Open(notification);
            if (m_Sleeping)
            {
                m_Sleeping = false;
                App.SendResume();
            }
        }
        #endregion

        #region Screen
        string Render()
        {
            m_Targets.Clear();
            m_Working = false;
            var sb = new StringBuilder();
            var page = CurrentPage;
            sb.AppendLine($"== {page?.GetType().Name}{(string.IsNullOrEmpty(page?.Title) ? "" : ": " + page.Title)}{(m_Landscape ? " (landscape)" : "")}{(m_Sleeping ? " (asleep)" : "")} ==");
            if (page != null)
                Walk(page, sb);
            foreach (var notification in OneSignal.Default.Shown)
                sb.AppendLine($"NOTIFICATION: {notification.title}: {notification.body} (open)");
            var prompt = m_Prompts.FirstOrDefault();
            if (prompt != null)
            {
                sb.AppendLine(prompt.Text);
                for (int i = 0; i < prompt.Choices.Count; i++)
                    sb.AppendLine($"  choose {i + 1}: {prompt.Choices[i].Label}");
            }
            return sb.ToString();
        }

        string Number(object target)
        {
            m_Targets.Add(target);
            return $"[{m_Targets.Count}] ";
        }

        static bool Tappable(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        static string ImageName(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file: return file.File;
                case UriImageSource uri: return uri.Uri?.Segments.LastOrDefault() ?? "(image)";
                case null: return null;
                default: return "(picture)";
            }
        }

        /// <summary>The one-line text of a simple element; null for one that shows nothing.</summary>
        string Cell(Element element)
        {
            switch (element)
            {
                case Label label:
                    var text = label.Text ?? label.FormattedText?.ToString();
                    return text != null && Tappable(label) ? Number(label) + text : text;
                case Image image:
                    var name = ImageName(image.Source);
                    return name != null && Tappable(image) ? Number(image) + name : name;
                default: return null;
            }
        }

        static IEnumerable<Element> Children(Element element) => ((IElementController)element).LogicalChildren;

        void Walk(Element element, StringBuilder sb)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            switch (element)
            {
                case Label _:
                case Image _:
                    var text = Cell(element);
                    if (!string.IsNullOrWhiteSpace(text)) sb.AppendLine(text);
                    return;
                case Entry entry:
                    sb.AppendLine($"{Number(entry)}{entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}");
                    return;
                case Editor editor:
                    sb.AppendLine($"{Number(editor)}{editor.Placeholder}: {editor.Text}");
                    return;
                case Button button:
                    sb.AppendLine($"{Number(button)}<{button.Text}>{(button.IsEnabled ? "" : " (disabled)")}");
                    return;
                case Switch sw:
                    sb.AppendLine($"{Number(sw)}switch {(sw.IsToggled ? "on" : "off")}");
                    return;
                case ActivityIndicator spinner:
                    if (spinner.IsRunning) { m_Working = true; sb.AppendLine("(working...)"); }
                    return;
                case WebView _:
                    sb.AppendLine("[ad]");
                    return;
                case ListView list:
                    foreach (var item in list.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())
                        if (list.ItemTemplate?.CreateContent() is ViewCell cell)
                        {
                            cell.View.BindingContext = item;
                            Walk(cell.View, sb);
                        }
                    return;
                case Layout layout when layout is View view && Tappable(view):
                    sb.AppendLine(Number(view) + string.Join(" | ", Texts(layout)));
                    return;
                case Grid grid when grid.Children.All(c => c is Label || c is Image || c is BoxView):
                    foreach (var row in grid.Children.Where(c => c.IsVisible).GroupBy(Grid.GetRow).OrderBy(r => r.Key))
                    {
                        var cells = row.OrderBy(Grid.GetColumn).Select(Cell).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
                        if (cells.Any()) sb.AppendLine(string.Join(" ", cells));
                    }
                    return;
            }
            if (element is View other && !(element is Layout) && !(element is ScrollView) && !(element is ContentView) && !(element is BoxView))
            {
                sb.AppendLine($"[{other.GetType().Name}]");
                return;
            }
            foreach (var child in Children(element))
                Walk(child, sb);
        }

        IEnumerable<string> Texts(Element element)
        {
            foreach (var child in Children(element))
            {
                if (child is VisualElement visual && !visual.IsVisible)
                    continue;
                var text = child is Image image ? ImageName(image.Source) : (child as Label)?.Text;
                if (!string.IsNullOrWhiteSpace(text))
                    yield return text;
                foreach (var inner in Texts(child))
                    yield return inner;
            }
        }
        #endregion

        #region Console
        readonly object m_PrintLock = new object();

        /// <summary>
        /// The program's own run: commands from input, the screen printed whenever it changes once
        /// the loop is idle; ends when the app closes or the input does.
        /// </summary>
        public void RunConsole(TextReader input, TextWriter output)
        {
            string last = null;
            void Print()
            {
                if (IsClosed) return;
                var screen = Screen();
                if (screen != last) output.Write(screen);
                last = screen;
            }
            var printer = new Thread(() =>
            {
                while (!IsClosed)
                {
                    Thread.Sleep(200);
                    lock (m_PrintLock) if (m_Loop.IsIdle(Quiet)) Print();
                }
            }) { IsBackground = true };
            lock (m_PrintLock) Print();
            printer.Start();
            string line;
            while (!IsClosed && (line = input.ReadLine()) != null)
            {
                lock (m_PrintLock)
                {
                    output.WriteLine("> " + line);
                    try { Invoke(() => Execute(line)); }
                    catch (Exception ex) { output.WriteLine("! " + ex.Message); }
                    last = null;
                    Print();
                }
            }
            if (!IsClosed)
                Quit();
        }
        #endregion

        #region IPlatformServices
        public bool IsInvokeRequired => Thread.CurrentThread != m_Loop.Thread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// This is always Light here, whatever the system is set to; on Android, Xamarin.Forms
        /// reports the device's dark or light setting, so code that reacts to a dark theme never
        /// runs under this stub.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => m_Loop.Post(_ => action(), null);

        /// <summary>Timers not yet fired once: the screen is not settled until they have.</summary>
        int m_TimersDue;

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            bool first = true;
            Interlocked.Increment(ref m_TimersDue);
            timer = new Timer(_ => m_Loop.Post(__ =>
            {
                if (first) { first = false; Interlocked.Decrement(ref m_TimersDue); }
                if (!callback()) timer.Dispose();
            }, null), null, interval, interval);
        }

        class LoopTicker : Ticker
        {
            Timer m_Timer;
            /// <summary>
            /// Ticks come from a thread-pool timer every 16 ms, each posted onto the main loop. On
            /// Android, Xamarin.Forms drives the ticker from the system's animation frames instead,
            /// so animation timing here only roughly matches a device.
            /// </summary>
            protected override void EnableTimer() => m_Timer = new Timer(_ => Current.BeginInvokeOnMainThread(() => SendSignals()), null, 16, 16);
            protected override void DisableTimer() => m_Timer?.Dispose();
        }

        public Ticker CreateTicker() => new LoopTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public string GetHash(string input) => GetMD5Hash(input);

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: case NamedSize.Body: return 16;
                case NamedSize.Large: case NamedSize.Header: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 18;
                default: return 14;
            }
        }

        /// <summary>
        /// Every name gives Color.Default here. The Android platform instead resolves the named
        /// Android system colors it knows, such as the accent color, and gives Color.Default only
        /// for names it does not know.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>A rough size for a native control: its text at about 8 px a letter, or its request.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var text = (view as Label)?.Text ?? (view as Button)?.Text ?? "";
            double width = view.WidthRequest >= 0 ? view.WidthRequest : Math.Max(20, text.Length * 8);
            double height = view.HeightRequest >= 0 ? view.HeightRequest : (view is InputView ? 40 : 20);
            if (!double.IsInfinity(widthConstraint) && width > widthConstraint)
            {
                height *= Math.Ceiling(width / Math.Max(1, widthConstraint));
                width = widthConstraint;
            }
            return new SizeRequest(new Size(width, height));
        }

        static readonly HttpClient s_Http = new HttpClient();
        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await s_Http.GetAsync(uri, cancellationToken);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync() : null;
        }

        /// <summary>The app's own storage (the image cache): a folder under the temp folder.</summary>
        class Storage : IIsolatedStorageFile
        {
            static readonly string Root = Path.Combine(Path.GetTempPath(), "pokersquares-phone");
            static string Full(string path) => Path.Combine(Root, path);
            public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new Storage();
        /// <summary>The links the app opened in the browser.</summary>
        public List<Uri> Opened { get; } = new List<Uri>();

        /// <summary>
        /// This only records the link and prints it, and nothing is opened. On Android,
        /// Xamarin.Forms starts an activity that shows the link in a browser, which takes the app
        /// to the background.
        /// </summary>
        public void OpenUriAction(Uri uri)
        {
            Opened.Add(uri);
            Console.WriteLine("(opens " + uri + ")");
        }
        public void QuitApplication() => Quit();
        #endregion
    }
}

namespace Android.Runtime
{
    /// <summary>Stand-in for Xamarin.Android's resource id table, which the head's Resource classes update.</summary>
    public static class ResourceIdManager
    {
        /// <summary>
        /// The body is empty here. Xamarin.Android's version finds the app's resource designer
        /// class and updates the library resource ids from it, so ids in the Resource classes keep
        /// whatever values they were built with.
        /// </summary>
        public static void UpdateIdValues() { }
    }
}
