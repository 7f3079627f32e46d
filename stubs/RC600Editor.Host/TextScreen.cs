// Stand-in for the platform MAUI runs on: draws the shown views as text lines and finds the view a user acts on.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace RC600Editor.Host;

/// <summary>A row of a list: the item, and the view its template made for it.</summary>
public sealed record Row(Element List, int Index, object? Item, Element Content);

/// <summary>One element on the screen, with the line it prints as.</summary>
public sealed class Node(Element view, string kind, string? text, int depth, Row? row)
{
    public Element View { get; } = view;
    public string Kind { get; } = kind;
    public string? Id { get; } = string.IsNullOrEmpty(view.AutomationId) ? view.StyleId : view.AutomationId;
    public string? Text { get; set; } = text;
    public string? Extra { get; set; }
    public int Depth { get; } = depth;
    public Row? Row { get; } = row;
    public bool Printed { get; set; } = true;

    public override string ToString() => new string(' ', 2 * Depth) + (Kind == "row" ? $"[{Row!.Index}] {Text}" : Kind + (Id is null ? "" : " #" + Id)
        + (Text is null ? "" : " " + TextScreen.Quote(Text))) + (Extra is null ? "" : " " + Extra);
}

/// <summary>Walks a page's visual tree into nodes. List rows are made from each list's item template, as a platform would.</summary>
public sealed class TextScreen
{
    readonly ConditionalWeakTable<Element, List<Row>> rowCache = new();

    public static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n") + "\"";

    public List<Node> Walk(Element root)
    {
        var nodes = new List<Node>();
        Walk(root, 0, null, nodes);
        return nodes;
    }

    void Walk(Element e, int depth, Row? row, List<Node> nodes)
    {
        if (e is VisualElement { IsVisible: false }) return;
        Node Add(string kind, string? text, string? extra = null)
        {
            var n = new Node(e, kind, text, depth, row) { Extra = extra };
            if (e is VisualElement { IsEnabled: false }) n.Extra = (extra + " (disabled)").Trim();
            nodes.Add(n);
            return n;
        }
        switch (e)
        {
            case Label l:
                Add("label", l.FormattedText?.ToString() ?? l.Text ?? "", HasTap(l) ? "(tap)" : null).Printed = row is null;
                return;
            case Button b: Add("button", b.Text ?? ""); return;
            case ImageButton: Add("imagebutton", null); return;
            case Entry x: Add("entry", x.Text ?? "", Placeholder(x)); return;
            case Editor x: Add("editor", x.Text ?? "", Placeholder(x)); return;
            case CheckBox c: Add("check", null, c.IsChecked ? "[x]" : "[ ]"); return;
            case Switch s: Add("switch", null, s.IsToggled ? "[x]" : "[ ]"); return;
            case ActivityIndicator a:
                if (a.IsRunning) Add("busy", null);
                return;
            case Picker p:
                var items = p.Items.Cast<string>().ToList();
                Add("picker", p.SelectedIndex >= 0 && p.SelectedIndex < items.Count ? items[p.SelectedIndex] : "",
                    $"title={Quote(p.Title ?? "")} options: {string.Join(" | ", items.Take(12))}{(items.Count > 12 ? " ..." : "")}");
                return;
            case ItemsView:
            case Layout when BindableLayout.GetItemsSource(e) is not null:
                var rows = Rows(e);
                Add("list", null, $"({rows.Count} rows)");
                foreach (var r in rows) WalkRow(r, depth + 1, nodes);
                return;
        }
        // A view that draws itself makes its children when laid out: lay it out at its requested size, as a platform would.
        if (e is Syncfusion.Maui.Core.SfView { Width: < 0 } drawn)
        {
            ((IView)drawn).Measure(drawn.WidthRequest > 0 ? drawn.WidthRequest : 800, drawn.HeightRequest > 0 ? drawn.HeightRequest : 600);
            ((IView)drawn).Arrange(new Rect(0, 0, drawn.DesiredSize.Width, drawn.DesiredSize.Height));
        }
        if (e is View tappable && HasTap(tappable) && !string.IsNullOrEmpty(tappable.AutomationId)) Add("tappable", null);
        // A view whose content is taller than its area shows part of it: `scroll ID DY` moves it.
        if (e is ScrollView { Height: > 0, Content.Height: var full } scroller && full > scroller.Height)
            nodes.Add(new Node(Scrollable(scroller), "scroll", null, depth, row) { Extra = $"({scroller.ScrollY:0} of {full - scroller.Height:0})" });
        // Children print in the order they are laid out, top to bottom, where they are laid out.
        var children = ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>().ToList();
        if (children.All(c => c is VisualElement { Width: >= 0 })) children = children.OrderBy(c => ((VisualElement)c).Y).ToList();
        foreach (var child in children) Walk(child, depth, row, nodes);
    }

    void WalkRow(Row r, int depth, List<Node> nodes)
    {
        var rowNode = new Node(r.Content, "row", null, depth, r);
        nodes.Add(rowNode);
        int start = nodes.Count;
        Walk(r.Content, depth + 1, r, nodes);
        var own = nodes.Skip(start).Where(n => n.Row == r).ToList();
        var texts = own.Where(n => n.Kind == "label" && n.Text != "").Select(n => n.Text!).ToList();
        // A row of buttons alone (an item with no text of its own) reads as its buttons.
        if (texts.Count == 0) texts = own.Where(n => n.Kind == "button" && n.Text != "").Select(n => n.Text!).ToList();
        rowNode.Text = texts.Count > 0 ? string.Join(" | ", texts) : r.Item?.ToString() ?? "";
        // The row's tappable areas show on its line, as (tap #id).
        var taps = own.Where(n => n.Kind == "tappable").Select(n => { n.Printed = false; return "#" + n.Id; }).Distinct().ToList();
        rowNode.Extra = string.Join(" ", new[] { IsSelected(r) ? "(selected)" : null, taps.Count > 0 ? $"(tap {string.Join(" ", taps)})" : null }.OfType<string>());
        if (rowNode.Extra == "") rowNode.Extra = null;
    }

    /// <summary>The element a user names a scroll view by: itself, else the nearest element above it with an id.</summary>
    static Element Scrollable(ScrollView view)
    {
        for (Element? e = view; e is not null and not Page; e = e.Parent)
            if (!string.IsNullOrEmpty(e.AutomationId) || !string.IsNullOrEmpty(e.StyleId)) return e;
        return view;
    }

    public static string Print(IEnumerable<Node> nodes) => string.Join("\n", nodes.Where(n => n.Printed));

    static string? Placeholder(InputView v) => string.IsNullOrEmpty(v.Placeholder) ? null : "placeholder=" + Quote(v.Placeholder);

    public static bool HasTap(View v) => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

    static bool IsSelected(Row r) => r.List is SelectableItemsView s && r.Item is not null
        && (s.SelectionMode == SelectionMode.Multiple ? s.SelectedItems?.Contains(r.Item) == true : Equals(s.SelectedItem, r.Item));

    /// <summary>The rows of a list. A CollectionView makes no row views without a platform, so each item gets its template's view here.</summary>
    List<Row> Rows(Element list)
    {
        if (list is Layout layout)
            return layout.Children.OfType<Element>().Select((c, i) => new Row(list, i, c.BindingContext, c)).ToList();
        var view = (ItemsView)list;
        bool grouped = view is GroupableItemsView { IsGrouped: true };
        var items = (view.ItemsSource?.Cast<object?>() ?? []).SelectMany(i => grouped && i is IEnumerable g and not string ? g.Cast<object?>() : [i]).ToList();
        var old = rowCache.TryGetValue(list, out var cached) ? cached : [];
        var rows = new List<Row>();
        foreach (var item in items)
        {
            var reuse = old.FirstOrDefault(r => ReferenceEquals(r.Item, item) && !rows.Any(n => n.Content == r.Content));
            rows.Add(new Row(list, rows.Count, item, reuse?.Content ?? MakeRow(list, view.ItemTemplate, item)));
        }
        foreach (var gone in old.Where(o => !rows.Any(r => r.Content == o.Content))) gone.Content.Parent = null;
        rowCache.AddOrUpdate(list, rows);
        return rows;
    }

    static Element MakeRow(Element list, DataTemplate? template, object? item)
    {
        Element row;
        try
        {
            var t = template is DataTemplateSelector s ? s.SelectTemplate(item, list) : template;
            row = t?.CreateContent() as Element ?? new Label { Text = item?.ToString() };
        }
        catch (Exception e) { row = new Label { Text = $"(row template failed: {e.Message})" }; }
        row.Parent = list;
        row.BindingContext = item;
        return row;
    }

    static readonly Regex RowSpec = new(@"^(?<list>[^\[\]/\s]*)\[(?<index>\d+)\](?:/(?<rest>.+))?$");

    /// <summary>Finds what a user names: an AutomationId (or x:Name), else an exact text, else a row holding the text;
    /// LIST[n] names row n of a list (LIST may be empty for the first list), LIST[n]/X names X within that row.</summary>
    public static Node? Find(IReadOnlyList<Node> nodes, string spec, out string? error)
    {
        error = null;
        spec = spec.Trim();
        if (RowSpec.Match(spec) is { Success: true } m)
        {
            var list = nodes.FirstOrDefault(n => n.Kind == "list" && (m.Groups["list"].Value == "" || n.Id == m.Groups["list"].Value));
            int index = int.Parse(m.Groups["index"].Value);
            var row = list is null ? null : nodes.FirstOrDefault(n => n.Kind == "row" && n.Row!.List == list.View && n.Row.Index == index);
            if (row is null) { error = $"no row {spec}"; return null; }
            if (!m.Groups["rest"].Success) return row;
            var found = Match(nodes.Where(n => n.Row == row.Row && n.Kind != "row").ToList(), m.Groups["rest"].Value);
            if (found is null) error = $"no '{m.Groups["rest"].Value}' in row {spec}";
            return found;
        }
        var node = Match(nodes, spec);
        if (node is null) error = $"nothing on the screen is named or reads '{spec}'";
        return node;
    }

    static Node? Match(IReadOnlyList<Node> nodes, string s) =>
        nodes.FirstOrDefault(n => n.Id == s) ?? nodes.FirstOrDefault(n => n.Kind != "row" && n.Text == s)
        ?? nodes.FirstOrDefault(n => n.Kind == "row" && n.Text!.Contains(s, StringComparison.OrdinalIgnoreCase));
}
