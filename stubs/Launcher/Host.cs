// The Android host's part (Android is not available here): it starts the app's MainActivity as
// Android does, runs the one main thread (StandIns.MainLooper), gives shown elements their renderers
// and the shown pages their Appearing/Disappearing as the Forms Android platform does, shows the
// screen as text and turns typed commands into the touches a user makes.
//
// Commands, one a line:
//   tap <text>             an alert button, toolbar item, button, list row (any text in the row), table
//                          cell, web link (by link text), segment, switch (toggles) or tab
//   tap <url>              follows a link to this http(s) address in the shown web view, as if the page
//                          held it (for pages the host can't load, e.g. the club web site)
//   type <name>: <text>    entry, editor or search bar by placeholder or label (a search bar then searches)
//   pick <name>: <item>    picker by title or label (a date picker takes yyyy-mm-dd)
//   answer <button>        answer the open alert
//   back                   the back key
//   menu | menu close      open or close the filter flyout
//   pan <lat>,<lng>        drag the map until it is centred there
//   pin <label>            tap the map pin (its info window opens)
//   info <label>           tap the pin's open info window
//   refresh                pull the list down to refresh it
//   scroll                 scroll the list down to its last row (each row comes into view in turn)
//   action <name> <row>    a row's context action, e.g. action Delete Soho Kitchen
//   push <title>|<body>    a push message arrives
//   screen | help | quit
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Switch = Xamarin.Forms.Switch;

namespace StandIns.Launcher
{
    public class Host
    {
        public const string Help =
            "tap <text> | type <name>: <text> | pick <name>: <item> | answer <button> | back | menu | menu close\n" +
            "pan <lat>,<lng> | pin <label> | info <label> | refresh | scroll | action <name> <row text> | push <title>|<body>\n" +
            "screen | help | quit";

        const int SettleMs = 300;
        const int MaxMs = 30000;

        readonly HttpRequests m_http = new HttpRequests();
        readonly List<AlertArguments> m_alerts = new List<AlertArguments>();
        readonly List<string> m_events = new List<string>();
        List<Page> m_shown = new List<Page>();
        Jalnevo.Droid.MainActivity m_activity;
        int m_urisSeen;
        string m_lastLabel;

        /// <summary>Exceptions the app's code threw on the main thread or in the push service.</summary>
        public List<Exception> Errors { get; } = new List<Exception>();

        /// <summary>Screens of main pages that the app replaced before an action had settled (e.g. a
        /// welcome page with its progress), oldest first; the launcher prints and clears them.</summary>
        public List<string> Passed { get; } = new List<string>();
        Page m_lastMain;

        /// <summary>Sets the device, makes the calling thread the main thread, issues the push token,
        /// starts the activity as Android does and runs until the app is idle.</summary>
        public static Host Start((double Latitude, double Longitude)? position = null, bool locationPermission = true, bool tablet = false)
        {
            HostDevice.Position = position;
            HostDevice.LocationPermission = locationPermission;
            HostDevice.IsTablet = tablet;
            MainLooper.Prepare();
            var host = new Host();
            // Alerts are never drawn as a dialog here, as Android would. Each one sent through
            // Xamarin.SendAlert is queued in m_alerts, and only the first is shown until a command
            // sets its result.
            MessagingCenter.Subscribe<Page, AlertArguments>(host, "Xamarin.SendAlert", (page, args) => host.m_alerts.Add(args));
            // the push service issues the device its token and tells the app's messaging service
            host.MessagingService()?.OnNewToken(HostDevice.IssuePushToken());
            host.m_activity = new Jalnevo.Droid.MainActivity();
            try
            {
                host.m_activity.PerformCreate(null);
                host.m_activity.PerformStart();
            }
            catch (Exception e) { host.Report(e); }
            Application.Current.PropertyChanging += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage) && Application.Current.MainPage != host.m_lastMain)
                    host.Passed.Add(host.Screen());
            };
            host.Settle();
            return host;
        }

        /// <summary>Runs one command on the main thread, waits until the app is idle and returns what
        /// happened outside the app (errors, opened addresses) and the screen.</summary>
        public string Do(string command)
        {
            if (!MainLooper.IsMainThread)
                throw new InvalidOperationException("Do runs on the thread that called Start.");
            command = command.Trim();
            int sp = command.IndexOf(' ');
            string verb = (sp < 0 ? command : command.Substring(0, sp)).ToLowerInvariant();
            string arg = sp < 0 ? "" : command.Substring(sp + 1).Trim();
            string note = null;
            try
            {
                if (m_alerts.Count > 0 && (verb == "type" || verb == "pick" || verb == "menu" || verb == "pan" || verb == "pin"
                    || verb == "info" || verb == "refresh" || verb == "scroll" || verb == "action"))
                    throw new Refusal("an alert is open: answer it first");
                switch (verb)
                {
                    case "":
                    case "screen": break;
                    case "help": return Help;
                    case "quit": return "";
                    case "tap": Tap(arg); break;
                    case "type": Type(arg); break;
                    case "pick": Pick(arg); break;
                    case "answer":
                        if (m_alerts.Count == 0)
                            throw new Refusal("no alert is open");
                        Find(AlertItems().Where(i => i.Kind == null), arg, "the alert has no button").Tap();
                        break;
                    case "back": note = Back(); break;
                    case "menu":
                        var md = Chain().OfType<MasterDetailPage>().LastOrDefault() ?? throw new Refusal("this page has no menu");
                        md.IsPresented = arg != "close";
                        break;
                    case "pan":
                        var ll = arg.Split(',');
                        if (ll.Length != 2 || !double.TryParse(ll[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                            || !double.TryParse(ll[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
                            throw new Refusal("write it as pan <lat>,<lng>");
                        NativeMap().HostPanTo(new Android.Gms.Maps.Model.LatLng(lat, lng));
                        break;
                    case "pin":
                        var map = NativeMap();
                        map.HostTapMarker(FindMarker(map, arg));
                        break;
                    case "info":
                        map = NativeMap();
                        var marker = FindMarker(map, arg);
                        if (map.InfoWindowMarker != marker)
                            throw new Refusal("the info window of \"" + arg + "\" is not open: tap its pin first");
                        map.HostTapInfoWindow(marker);
                        break;
                    case "refresh":
                        var lv = Views(Chain()).Select(i => i.El).OfType<ListView>().FirstOrDefault(l => l.IsPullToRefreshEnabled && l.IsEnabled)
                            ?? throw new Refusal("no list here can be pulled to refresh");
                        lv.IsRefreshing = true;
                        ((IListViewController)lv).SendRefreshing();
                        break;
                    case "scroll":
                        var sl = Views(Chain()).Select(i => i.El).OfType<ListView>().FirstOrDefault() ?? throw new Refusal("no list is shown");
                        if (!sl.IsEnabled)
                            throw new Refusal("the list is disabled");
                        var rows = ((ITemplatedItemsView<Cell>)sl).TemplatedItems;
                        foreach (var cell in Enumerable.Range(0, rows.Count).Select(i => rows[i]).ToList())
                            sl.SendCellAppearing(cell);
                        break;
                    case "action": Action(arg); break;
                    case "push": Push(arg); break;
                    default: throw new Refusal("unknown command \"" + verb + "\" (try help)");
                }
            }
            catch (Refusal r) { note = r.Message; }
            catch (Exception e) { Report(e); }
            Settle();
            var sb = new StringBuilder();
            lock (HostDevice.OpenedUris)
                for (; m_urisSeen < HostDevice.OpenedUris.Count; m_urisSeen++)
                    m_events.Add("[opened] " + HostDevice.OpenedUris[m_urisSeen]);
            foreach (var ev in m_events)
                sb.AppendLine(ev);
            m_events.Clear();
            if (note != null)
                sb.AppendLine("[host] " + note);
            m_lastMain = Application.Current?.MainPage;
            return sb.Append(Screen()).ToString();
        }

        /// <summary>The screen as text, one item a line.</summary>
        public string Screen()
        {
            var chain = Chain();
            if (chain.Count == 0)
                return "[host] no page is shown";
            var title = chain.AsEnumerable().Reverse().Select(p => p.Title).FirstOrDefault(t => !string.IsNullOrEmpty(t));
            var lines = new List<string> { "[page] " + title };
            foreach (var it in ToolbarItems(chain).Concat(Views(chain)).Concat(Tabs(chain)).Concat(AlertItems()).Concat(Notifications()))
                if (it.Kind != null)
                    lines.Add("[" + it.Kind + "] " + it.Text);
            return string.Join("\n", lines);
        }

        // ---- the main thread ----

        /// <summary>Runs the main thread until nothing has come for SettleMs and no HTTP request is
        /// open; true if anything ran.</summary>
        bool Pump()
        {
            var sw = Stopwatch.StartNew();
            bool ran = false;
            while (sw.ElapsedMilliseconds < MaxMs)
            {
                try
                {
                    if (MainLooper.RunOne(SettleMs))
                    {
                        ran = true;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    // An exception from the app's code is recorded and the loop goes on, whereas
                    // on Android an unhandled exception on the main thread ends the app.
                    Report(e);
                    ran = true;
                    continue;
                }
                // Idle also requires every counted HTTP request to have ended, up to MaxMs in all.
                // A command therefore returns only after the app's network answers have arrived, a
                // wait that a device does not make.
                if (Volatile.Read(ref m_http.Open) <= 0)
                    break;
            }
            return ran;
        }

        /// <summary>Pumps, then gives the shown pages their renderers and Appearing, as the platform
        /// does when a page is shown, until that starts no more work.</summary>
        void Settle()
        {
            Pump();
            for (int i = 0; i < 5; i++)
            {
                var app = Application.Current;
                if (app?.MainPage != null)
                {
                    Renderers.AttachAll(app.MainPage, m_activity);
                    foreach (var modal in app.MainPage.Navigation.ModalStack.ToList())
                        Renderers.AttachAll(modal, m_activity);
                }
                UpdateShown();
                if (!Pump())
                    break;
            }
        }

        void UpdateShown()
        {
            var now = new List<Page>();
            var app = Application.Current;
            if (app?.MainPage != null)
            {
                var modals = app.MainPage.Navigation.ModalStack;
                AddShown(modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage, now);
            }
            try
            {
                foreach (var p in m_shown.Where(p => !now.Contains(p)).Reverse().ToList())
                    p.SendDisappearing();
                m_shown = now;
                // each shown page fills the screen below the bars (in dp), as its renderer lays it out
                foreach (var p in now)
                    p.Layout(HostDevice.IsTablet ? new Rectangle(0, 0, 800, 1160) : new Rectangle(0, 0, 360, 560));
                // Every page gets the same fixed size here, 360 by 560 or 800 by 1160 on a tablet,
                // rather than the size of a real device's screen.
                foreach (var p in now)
                    p.SendAppearing();
            }
            catch (Exception e) { Report(e); }
        }

        // The flyout page's drawer holds both its pages, so both are shown.
        static void AddShown(Page p, List<Page> list)
        {
            if (p == null)
                return;
            list.Add(p);
            if (p is NavigationPage np)
                AddShown(np.CurrentPage, list);
            else if (p is TabbedPage tp)
                AddShown(tp.CurrentPage, list);
            else if (p is MasterDetailPage md)
            {
                AddShown(md.Master, list);
                AddShown(md.Detail, list);
            }
        }

        void Report(Exception e)
        {
            while ((e is AggregateException || e is TargetInvocationException) && e.InnerException != null)
                e = e.InnerException;
            Errors.Add(e);
            var frame = e.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            m_events.Add("[error] " + e.GetType().Name + ": " + e.Message + (frame != null ? " (" + frame + ")" : ""));
        }

        // ---- what is shown ----

        /// <summary>The shown pages, outermost first: the top modal page or the main page, then the
        /// current tab, the navigation page's current page, the flyout when presented.</summary>
        static List<Page> Chain()
        {
            var chain = new List<Page>();
            var main = Application.Current?.MainPage;
            if (main == null)
                return chain;
            var modals = main.Navigation.ModalStack;
            for (Page p = modals.Count > 0 ? modals[modals.Count - 1] : main; p != null;)
            {
                chain.Add(p);
                p = p is NavigationPage np ? np.CurrentPage
                    : p is TabbedPage tp ? tp.CurrentPage
                    : p is MasterDetailPage md ? (md.IsPresented ? md.Master : md.Detail)
                    : null;
            }
            return chain;
        }

        class Item
        {
            public Item(string kind, string text, Action tap = null, params string[] names)
            {
                Kind = kind;
                Text = text;
                Tap = tap;
                Names = names.Length > 0 ? names : new[] { text };
            }

            public string Kind, Text;
            public string[] Names;
            public Action Tap;
            public Element El;
            public Cell Cell;
        }

        class Refusal : Exception
        {
            public Refusal(string message) : base(message) { }
        }

        static string Clean(string s) => s == null ? "" : Regex.Replace(s, @"\s+", " ").Trim();

        static string FileOf(ImageSource src) => (src as FileImageSource)?.File ?? "image";

        static List<Item> ToolbarItems(List<Page> chain)
        {
            return chain.SelectMany(p => p.ToolbarItems).Distinct().Select(ti =>
            {
                var text = string.IsNullOrEmpty(ti.Text) ? "(" + FileOf(ti.IconImageSource) + ")" : ti.Text;
                return new Item("toolbar", text + (ti.IsEnabled ? "" : " (disabled)"), () =>
                {
                    if (!ti.IsEnabled)
                        throw new Refusal(text + " is disabled");
                    ((IMenuItemController)ti).Activate();
                }, text);
            }).ToList();
        }

        static List<Item> Tabs(List<Page> chain)
        {
            var items = new List<Item>();
            var tp = chain.OfType<TabbedPage>().LastOrDefault();
            if (tp != null)
                foreach (var child in tp.Children)
                    items.Add(new Item("tab", (child == tp.CurrentPage ? "*" : "") + child.Title, () => tp.CurrentPage = child, child.Title));
            return items;
        }

        List<Item> AlertItems()
        {
            var items = new List<Item>();
            if (m_alerts.Count == 0)
                return items;
            var a = m_alerts[0];
            var text = Clean(a.Title) + (string.IsNullOrEmpty(a.Message) ? "" : ": " + Clean(a.Message));
            items.Add(new Item("alert", text + (a.Accept != null ? " [" + a.Accept + "]" : "") + (a.Cancel != null ? " [" + a.Cancel + "]" : "")));
            if (a.Accept != null)
                items.Add(new Item(null, a.Accept, () => { m_alerts.Remove(a); a.SetResult(true); }));
            if (a.Cancel != null)
                items.Add(new Item(null, a.Cancel, () => { m_alerts.Remove(a); a.SetResult(false); }));
            return items;
        }

        static List<Item> Notifications()
        {
            lock (HostDevice.Notifications)
                return HostDevice.Notifications.Select(n => new Item("notification", n.Title + ": " + n.Text)).ToList();
        }

        List<Item> Views(List<Page> chain)
        {
            var items = new List<Item>();
            m_lastLabel = null;
            if (chain.Count > 0 && chain[chain.Count - 1] is ContentPage cp && cp.Content != null)
                Walk(cp.Content, items);
            return items;
        }

        void Walk(Element e, List<Item> items)
        {
            if (e is VisualElement ve && !ve.IsVisible)
                return;
            switch (e)
            {
                case Label l:
                    var lt = Clean(l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text);
                    if (lt != "")
                    {
                        items.Add(new Item("label", lt));
                        m_lastLabel = lt;
                    }
                    return;
                case Button b:
                    var bt = string.IsNullOrEmpty(b.Text) ? "(" + FileOf(b.ImageSource) + ")" : b.Text;
                    // A tap raises only Clicked; the Pressed and Released events that a touch on
                    // Android also raises never fire here.
                    items.Add(new Item("button", bt + (b.IsEnabled ? "" : " (disabled)"), () =>
                    {
                        if (!b.IsEnabled)
                            throw new Refusal(bt + " is disabled");
                        ((IButtonController)b).SendClicked();
                    }, bt) { El = b });
                    return;
                case Entry en:
                    Field(items, "entry", en, en.Placeholder, en.IsPassword ? new string('*', (en.Text ?? "").Length) : en.Text);
                    return;
                case Editor ed:
                    Field(items, "editor", ed, ed.Placeholder, ed.Text);
                    return;
                case SearchBar sb:
                    Field(items, "search", sb, sb.Placeholder, sb.Text);
                    return;
                case Switch sw:
                    Field(items, "switch", sw, null, sw.IsToggled ? "on" : "off").Tap = () => sw.IsToggled = !sw.IsToggled;
                    return;
                case Picker pk:
                    Field(items, "picker", pk, pk.Title, pk.SelectedIndex >= 0 && pk.SelectedIndex < pk.Items.Count ? pk.Items[pk.SelectedIndex] : "");
                    return;
                case DatePicker dp:
                    Field(items, "date", dp, null, dp.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    return;
                case ProgressBar pb:
                    items.Add(new Item("progress", (int)Math.Round(pb.Progress * 100) + "%"));
                    return;
                case Jalnevo.SegmentedControl sc:
                    for (int i = 0; i < sc.Children.Count; i++)
                    {
                        var text = sc.Children[i].Text;
                        items.Add(new Item("segment", (i == sc.SelectedSegment ? "*" : "") + text, () => TapSegment(sc, text), text));
                    }
                    return;
                case WebView wv:
                    WebItems(wv, items);
                    return;
                case Xamarin.Forms.Maps.Map map:
                    MapItems(map, items);
                    return;
                case ListView lv:
                    items.Add(new Item(lv.IsEnabled && !lv.IsRefreshing ? null : "list", lv.IsEnabled ? "(refreshing)" : "(disabled)") { El = lv });
                    var cells = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
                    for (int i = 0; i < cells.Count; i++)
                    {
                        var cell = cells[i];
                        int index = i;
                        var texts = CellTexts(cell);
                        var actions = cell.ContextActions.Count > 0 ? " (actions: " + string.Join(", ", cell.ContextActions.Select(m => m.Text)) + ")" : "";
                        items.Add(new Item("row", string.Join(" | ", texts) + actions, () =>
                        {
                            if (!lv.IsEnabled)
                                throw new Refusal("the list is disabled");
                            lv.NotifyRowTapped(index, cell);
                        }, texts.ToArray()) { El = lv, Cell = cell });
                    }
                    return;
                case TableView tv:
                    foreach (var section in tv.Root)
                    {
                        if (!string.IsNullOrEmpty(section.Title))
                            items.Add(new Item("section", section.Title));
                        foreach (var cell in section)
                            TableCell(tv, cell, items);
                    }
                    return;
            }
            foreach (var child in ((IElementController)e).LogicalChildren.ToList())
                Walk(child, items);
        }

        // An input found by its placeholder or title, or by the label just before it.
        Item Field(List<Item> items, string kind, Element el, string name, string value)
        {
            var label = m_lastLabel;
            m_lastLabel = null;
            var it = new Item(kind, (string.IsNullOrEmpty(name) ? label : name) + ": " + value, null, name, label) { El = el };
            items.Add(it);
            return it;
        }

        void TableCell(TableView tv, Cell cell, List<Item> items)
        {
            switch (cell)
            {
                case SwitchCell sc:
                    items.Add(new Item("switch", sc.Text + ": " + (sc.On ? "on" : "off"), () => sc.On = !sc.On, sc.Text));
                    break;
                case EntryCell ec:
                    items.Add(new Item("entry", ec.Label + ": " + ec.Text, null, ec.Label, ec.Placeholder) { El = ec });
                    break;
                case ViewCell vc:
                    var sub = new List<Item>();
                    if (vc.View != null)
                        Walk(vc.View, sub);
                    if (sub.Count > 0 && sub.All(i => i.Kind == "label"))
                        items.Add(new Item("cell", string.Join(" | ", sub.Select(i => i.Text)), () => ((ITableViewController)tv).Model.RowSelected(cell), sub.Select(i => i.Text).ToArray()));
                    else
                        items.AddRange(sub);
                    break;
                default:
                    var texts = CellTexts(cell);
                    items.Add(new Item("cell", string.Join(" | ", texts), () => ((ITableViewController)tv).Model.RowSelected(cell), texts.ToArray()));
                    break;
            }
        }

        List<string> CellTexts(Cell cell)
        {
            var texts = new List<string>();
            switch (cell)
            {
                case TextCell tc:
                    texts.Add(Clean(tc.Text));
                    texts.Add(Clean(tc.Detail));
                    break;
                case ViewCell vc when vc.View != null:
                    var sub = new List<Item>();
                    var saved = m_lastLabel;
                    Walk(vc.View, sub);
                    m_lastLabel = saved;
                    texts.AddRange(sub.Where(i => i.Kind == "label" || i.Kind == "button").Select(i => i.Text));
                    break;
            }
            return texts.Where(t => t != "").ToList();
        }

        static void WebItems(WebView wv, List<Item> items)
        {
            var native = Renderers.Get(wv)?.View as Android.Webkit.WebView;
            string html = native != null ? native.Data : (wv.Source as HtmlWebViewSource)?.Html;
            string url = native != null ? native.Url : (wv.Source as UrlWebViewSource)?.Url ?? (wv.Source as HtmlWebViewSource)?.BaseUrl;
            if (html == null)
            {
                items.Add(new Item("web", url ?? "(blank)") { El = wv });
                return;
            }
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            var title = Clean(HtmlEntity.DeEntitize(doc.DocumentNode.SelectSingleNode("//title")?.InnerText));
            items.Add(new Item("web", title != "" ? title : url ?? "(page)") { El = wv });
            foreach (var n in doc.DocumentNode.Descendants())
            {
                if (n.Name == "h1" || n.Name == "h2" || n.Name == "h3")
                {
                    var ht = Clean(HtmlEntity.DeEntitize(n.InnerText));
                    if (ht != "")
                        items.Add(new Item("heading", ht));
                }
                else if (n.Name == "a")
                {
                    var href = n.GetAttributeValue("href", "").Trim();
                    if (href == "" || href.StartsWith("#") || href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var target = url != null && Uri.TryCreate(url, UriKind.Absolute, out var baseUri) && Uri.TryCreate(baseUri, href, out var abs) ? abs.ToString() : href;
                    var text = Clean(HtmlEntity.DeEntitize(n.InnerText));
                    if (text == "")
                        text = Clean(n.GetAttributeValue("title", null) ?? n.SelectSingleNode(".//img")?.GetAttributeValue("alt", null) ?? href);
                    items.Add(new Item("link", text + " -> " + target, () =>
                    {
                        if (native == null)
                            throw new Refusal("the web view is not shown yet");
                        native.TapLink(target);
                    }, text));
                }
            }
        }

        static Android.Gms.Maps.GoogleMap NativeMapOf(Xamarin.Forms.Maps.Map map) => (Renderers.Get(map)?.View as Android.Gms.Maps.MapView)?.Map;

        static void MapItems(Xamarin.Forms.Maps.Map map, List<Item> items)
        {
            var region = map.VisibleRegion;
            items.Add(new Item("map", region == null ? "(not shown yet)"
                : string.Format(CultureInfo.InvariantCulture, "{0:0.#####},{1:0.#####} span {2:0.####}x{3:0.####} deg", region.Center.Latitude, region.Center.Longitude, region.LatitudeDegrees, region.LongitudeDegrees)) { El = map });
            var native = NativeMapOf(map);
            if (native == null)
                return;
            foreach (var m in native.Markers)
                items.Add(new Item("pin", m.Title));
            if (native.InfoWindowMarker != null)
                items.Add(new Item("info", native.InfoWindowMarker.Title + (string.IsNullOrEmpty(native.InfoWindowMarker.Snippet) ? "" : ": " + native.InfoWindowMarker.Snippet)));
        }

        // ---- the touches ----

        static Item Find(IEnumerable<Item> items, string want, string what)
        {
            var list = items.ToList();
            want = Clean(want);
            var hit = list.FirstOrDefault(i => i.Names.Any(n => n != null && string.Equals(Clean(n), want, StringComparison.OrdinalIgnoreCase)))
                ?? list.FirstOrDefault(i => want != "" && i.Names.Any(n => n != null && n.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0));
            return hit ?? throw new Refusal(what + " \"" + want + "\"");
        }

        void Tap(string text)
        {
            var chain = Chain();
            if (m_alerts.Count == 0 && text.Contains("://") && Uri.TryCreate(text, UriKind.Absolute, out _))
            {
                var wv = Views(chain).Select(i => i.El).OfType<WebView>().FirstOrDefault() ?? throw new Refusal("no web view is shown");
                var native = Renderers.Get(wv)?.View as Android.Webkit.WebView ?? throw new Refusal("the web view is not shown yet");
                native.TapLink(text);
                return;
            }
            var items = m_alerts.Count > 0 ? AlertItems().Where(i => i.Kind == null)
                : ToolbarItems(chain).Concat(Views(chain)).Concat(Tabs(chain)).Where(i => i.Tap != null);
            Find(items, text, m_alerts.Count > 0 ? "an alert is open; it has no button" : "nothing to tap called").Tap();
        }

        static (string, string) Split(string arg)
        {
            int c = arg.IndexOf(':');
            if (c < 0)
                throw new Refusal("write it as <name>: <text>");
            return (arg.Substring(0, c).Trim(), arg.Substring(c + 1).Trim());
        }

        void Type(string arg)
        {
            var (name, text) = Split(arg);
            var it = Find(Views(Chain()).Where(i => i.El is InputView || i.El is EntryCell), name, "no entry, editor or search bar called");
            // The text is set in one assignment, so TextChanged fires once rather than once per
            // key as with an Android keyboard. A search bar also gets its search button pressed,
            // which on a device is a separate touch.
            if (it.El is EntryCell ec)
                ec.Text = text;
            else
                ((InputView)it.El).Text = text;
            if (it.El is SearchBar sb)
                ((ISearchBarController)sb).OnSearchButtonPressed();
        }

        void Pick(string arg)
        {
            var (name, text) = Split(arg);
            var it = Find(Views(Chain()).Where(i => i.El is Picker || i.El is DatePicker), name, "no picker called");
            if (it.El is DatePicker dp)
            {
                if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    throw new Refusal("write the date as yyyy-mm-dd");
                dp.Date = date;
                return;
            }
            var pk = (Picker)it.El;
            var choice = Find(pk.Items.Select(s => new Item(null, s)), text, "the picker's items are " + string.Join(", ", pk.Items) + "; it has no item");
            pk.SelectedIndex = pk.Items.IndexOf(choice.Text);
        }

        void TapSegment(Jalnevo.SegmentedControl sc, string text)
        {
            var group = Renderers.Get(sc)?.View as Android.Widget.RadioGroup ?? throw new Refusal("the segments are not shown yet");
            for (int i = 0; i < group.ChildCount; i++)
                if (group.GetChildAt(i) is Android.Widget.RadioButton rb && rb.Text == text)
                {
                    rb.Tap();
                    return;
                }
            throw new Refusal("no segment \"" + text + "\"");
        }

        // The back key: an open alert is cancelled; otherwise the top page handles it, as Forms does.
        string Back()
        {
            if (m_alerts.Count > 0)
            {
                var a = m_alerts[0];
                m_alerts.Remove(a);
                a.SetResult(false);
                return null;
            }
            var main = Application.Current?.MainPage;
            var modals = main?.Navigation.ModalStack;
            var top = modals != null && modals.Count > 0 ? modals[modals.Count - 1] : main;
            if (top == null || !top.SendBackButtonPressed())
                return "back: nothing to go back to (Android would leave the app)";
            return null;
        }

        Android.Gms.Maps.GoogleMap NativeMap()
        {
            var map = Views(Chain()).Select(i => i.El).OfType<Xamarin.Forms.Maps.Map>().FirstOrDefault() ?? throw new Refusal("no map is shown");
            return NativeMapOf(map) ?? throw new Refusal("the map is not ready yet");
        }

        static Android.Gms.Maps.Model.Marker FindMarker(Android.Gms.Maps.GoogleMap map, string label)
        {
            var items = map.Markers.Select(m => new Item(null, m.Title)).ToList();
            var hit = Find(items, label, "no pin called");
            return map.Markers[items.IndexOf(hit)];
        }

        void Action(string arg)
        {
            int sp = arg.IndexOf(' ');
            if (sp < 0)
                throw new Refusal("write it as action <name> <row text>");
            var row = Find(Views(Chain()).Where(i => i.Kind == "row"), arg.Substring(sp + 1), "no row with");
            var mi = Find(row.Cell.ContextActions.Select(m => new Item(null, m.Text) { El = m }), arg.Substring(0, sp), "the row has no action");
            ((IMenuItemController)mi.El).Activate();
        }

        /// <summary>The push service delivers a message to the app's messaging service, on a worker
        /// thread as Android does.</summary>
        void Push(string arg)
        {
            var parts = arg.Split(new[] { '|' }, 2);
            string title = parts[0].Trim(), body = parts.Length > 1 ? parts[1].Trim() : "";
            var service = MessagingService() ?? throw new Refusal("the app has no messaging service");
            var message = new Firebase.Messaging.RemoteMessage(title == "" ? null : title, body == "" ? null : body);
            var task = Task.Run(() => service.OnMessageReceived(message));
            // The command waits for the handler to finish, pumping the main thread meanwhile, so
            // any work it posts there has run before the screen is read. Android does not wait on
            // the service this way.
            while (!task.IsCompleted)
                Pump();
            if (task.Exception != null)
                Report(task.Exception);
        }

        Firebase.Messaging.FirebaseMessagingService MessagingService()
        {
            var type = typeof(Jalnevo.Droid.MainActivity).Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<Android.App.ServiceAttribute>() != null
                && t.GetCustomAttributes<Android.App.IntentFilterAttribute>().Any(f => f.Actions.Contains("com.google.firebase.MESSAGING_EVENT")));
            return type == null ? null : (Firebase.Messaging.FirebaseMessagingService)Activator.CreateInstance(type);
        }

        /// <summary>Counts the app's open HTTP requests, so the host waits for their answers.</summary>
        class HttpRequests : EventListener
        {
            public int Open;

            protected override void OnEventSourceCreated(EventSource source)
            {
                if (source.Name == "System.Net.Http")
                    EnableEvents(source, EventLevel.Informational);
            }

            protected override void OnEventWritten(EventWrittenEventArgs e)
            {
                if (e.EventName == "RequestStart")
                    Interlocked.Increment(ref Open);
                else if (e.EventName == "RequestStop")
                    Interlocked.Decrement(ref Open);
            }
        }
    }
}
