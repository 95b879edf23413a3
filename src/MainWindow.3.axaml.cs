using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalmeVik.Core;
using Microsoft.EntityFrameworkCore;

namespace GalmeVik;

public partial class MainWindow : Window
{
    // One virtual message = one row encoded and sent, or one row decoded from a capture file.
    private sealed class LogEntry
    {
        public string TestName = "";
        public string Direction = "";   // Sent | Received
        public string Status = "";
        public string? Error;
        // Holds the encoded/decoded bytes so the protocol can render the hex and parsed views.
        public byte[] Payload = [];
    }

    // One nested message inside a composite parent, as the parsed view sees it.
    private sealed record ParsedRow(string Indent, int Mti, string Label, string Path, string Hex);

    // Mutation operators the test case editor offers — one tag and one template each.
    private static readonly string[] MutationTags = [
        "corruptLrc", "corruptMessageLength", "corruptBitmap", "corruptBitData",
        "dropField", "missingMandatory", "wrongFieldLength", "wrongFieldFormat", "corruptMac"];

    private static readonly string[] MutationTemplates = [
        "Corrupt LRC", "Corrupt message length", "Corrupt bitmap", "Corrupt bit data",
        "Drop field", "Missing mandatory field", "Wrong field length", "Wrong field format",
        "Corrupt MAC"];

    // Nested-message kinds for a new message child — the JSON spelling written onto the node.
    private static readonly string[] NestedKinds = [
        "iso8583", "brilatix", "brilatixDispatch", "atm_camera", "eva_opt_in",
        "tlv", "lorbetor", "raw"];

    // The two directions a test case node can be — used when creating from the root.
    private static readonly string[] TestDirectionKinds = ["testToIso", "testFromIso"];

    private readonly TestCaseTreeService _tree = new();
    private readonly DictionaryService _dic = new();

    // Every encode/decode done this session — a sent message and its reply are two rows (Sent, Received),
    // all matched by their common example path.
    private readonly List<LogEntry> _entries = [];

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;

        // DataGridNumericColumn clamps to double; bind straight to the decimal XAML props.
        NumIterations.ValueChanged += (_, _) => Iterations = NumIterations.Value ?? 1m;

        Opened += async (_, _) =>
        {
            Log("GalmeVik starting…");
            await InitTree();
            RefreshLog();
        };
    }


    // ========================== TEST TREE ==========================
    private async Task InitTree()
    {
        Log($"Opening test cases store at {_tree.DbPath}");
        await _tree.EnsureDatabaseAsync();

        await using var ctx = _tree.CreateContext();
        var count = await ctx.TreeNodes.CountAsync();
        Log(count == 0 ? "Test case store is empty" : $"{count} loaded");

        BuildTree("Test Cases");

        // The running counts and last-run chips key off whatever text the node carries, so they
        // show up as soon as a runner marks one passed or failed.
        Tree.RenderSideBadge = n => n.Kind.EndsWith("Test") ? TestRunStats.Badge(n.Text) : null;
        // Badges are set before expanding so the first rows drawn already show them.
        await ExpandTopLevel();
    }

    private async void BuildTree(string title)
    {
        try
        {
            var all = await _tree.GetAllAsync();
            var byId = all.ToDictionary(n => n.Id);
            // Children are cleared before re-linking so a rebuild never duplicates children left
            // on reused node objects. A node whose ParentId has no match in the set is left out of
            // every Children list.
            foreach (var n in all) n.Children.Clear();
            foreach (var n in all)
                if (n.ParentId is { } p && byId.TryGetValue(p, out var parent)) parent.Children.Add(n);

            foreach (var n in all) WireSpecPick(n);

            // Only nodes whose Kind ends in "Test" become roots, whatever their ParentId. Position
            // then Id gives a stable order when positions tie or repeat.
            var top = all.Where(n => n.Kind.EndsWith("Test")).OrderBy(n => n.Position).ThenBy(n => n.Id).ToList();
            // With no test nodes the tree shows a placeholder instead of an empty list. Any load
            // failure below shows an error placeholder the same way, so the tree is never left
            // bound to stale data.
            Tree.ItemsSource = top.Count > 0 ? new AvaloniaList<TestNode>(top) : Tree.EmptyState($"No {title} yet");
        }
        catch (Exception ex)
        {
            Log("Failed to load " + title + ": " + ex.Message);
            Tree.ItemsSource = Tree.EmptyState("Error loading " + title);
        }
    }

    /// <summary>
    /// When a node branches into its child's name, clicking the name resolves that child under the current example
    /// and picks it — so the child edits and views under that one example (recurses up the chain).
    /// </summary>
    private void WireSpecPick(TestNode node)
    {
        if (node.Payload is not System.Text.Json.Nodes.JsonObject obj ||
            !obj.ContainsKey("variants") || !obj.ContainsKey("activeChild")) return;

        var a = obj["activeChild"];
        // An activeChild that is present but not a string means the child is already resolved, so
        // no click handler is wired. A missing activeChild passes this check with a null name.
        if (a is not null && a.GetValueKind() != System.Text.Json.JsonValueKind.String) return;   // resolved already

        var childName = a?.GetValue<string>();
        // The child's kind is looked up in variants under "<name>.kind". ToJsonString keeps a
        // string's quotes, so they are trimmed off before the compare.
        var childKind = obj["variants"]?[childName + ".kind"]?.ToJsonString().Trim().Trim('"');
        // Only these four child kinds get the click-to-pick behaviour. Any other kind, or a
        // missing one, leaves the node's text click untouched.
        if (childKind is not ("paddedToIso" or "checkMac" or "lrcToIso" or "passthrough")) return;

        node.OnTextClick = hit =>
        {
            var (_, _, dir) = _specs.Resolve(hit);
            // If no child matches the design slot and direction, the clicked node itself is what
            // gets picked.
            var picked = _specs.FindChild(hit, obj["designSlot"]?.ToString(), dir) ?? hit;

            // Build a separate tree from this node down (its parent kept on the picked child), select
            // the picked child in it, and present it as its own document — never the design tree.
            var panel = new TestCaseTreePanel();
            panel.BuildFromRoot(node);
            var sub = panel.Tree;

            var content = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            content.Children.Add(new Border
            {
                Classes = { "center" },
                Padding = new Avalonia.Thickness(10, 6),
                Child = new TextBlock
                {
                    Text = "Design child · unset the picker below (prompt at run-time) to vary it per test "
                         + "case — resolved from the parent; no new spec",
                    Foreground = (Avalonia.Media.IBrush?)Application.Current!
                        .FindResource(picked.IsEnabled == false ? "Slate" : "InkText")!,
                    FontStyle = Avalonia.Media.FontStyle.Italic,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                }
            });
            Grid.SetRow(sub, 1);
            content.Children.Add(sub);

            // The tab keeps the picked child's Id rather than the clicked node's, so edits in the
            // tab target that child.
            Tabs.Add(new DocTab { Title = node.Text, Tree = sub, Content = content,
                TestCaseId = picked.Id });
            panel.SelectAndExpand(picked);
        };
    }

    private async Task ExpandTopLevel()
    {
        // Yielding lets the ItemsSource set by BuildTree take effect before expanding. BuildTree
        // is async void and is not awaited, though, so the tree may still be loading when this
        // runs.
        await Task.Yield();
        Tree.ExpandAtDepth(0);
    }


    // ========================== SELECTION & MUTATION TREE ==========================
    private async void BtnRefresh_Click(object? sender, RoutedEventArgs e)
    {
        BuildTree("Test Cases");
        await ExpandTopLevel();
        RefreshLog();
    }

    // Selection lives beside the chosen test — hidden exactly when the node is a send
    // or a response-wait. Request-side producers carry no wire contract at all:
    // every knob on them is decode noise, and the two real members share `Mti` with
    // themselves and with each other.
    private static readonly HashSet<string> SelectionExclusionTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "brilatix.dispatchMessage", "atm_camera.imageResponse", "eva_opt_in.notificationMessage",
    };

    private async void BtnSelection_Click(object? sender, RoutedEventArgs e)
    {
        if (Tree.SelectedItem is not TestNode node)
        {
            SetInfo("Select a test to edit selection settings", Color("ErrorText")); return;
        }
        // The tag is read only for test nodes. Other kinds get an empty tag and are rejected just
        // below anyway.
        var tag = node.Kind.EndsWith("Test") ? Payload.Get(node.Payload, "tag") : "";
        if (!node.Kind.EndsWith("Test") || SelectionExclusionTags.Contains(tag))
        {
            SetInfo("Selection applies to non-send non-wait tests only", Color("ErrorText")); return;
        }

        await using var selCtx = _tree.CreateContext();
        var selAll = await selCtx.TreeNodes.ToListAsync();
        var selDics = await selCtx.Dictionaries.Include(d => d.Values).ToListAsync();

        var mti = Payload.Get(node.Payload, "Mti");
        var direction = node.Kind == "testToIso" ? "toIso" : "fromIso";
        // The bus is resolved against a full snapshot of the tree, so the capability lookup sees
        // every node and dictionary.
        var (busId, busName) = DownstreamTo(node, selAll, direction);

        var capability = SpecService.MtiSpec(busId, busName, selAll, selDics, direction);
        var options = new List<SelectionPanel.Option>();
        if (capability is not null)
        {
            // Label = the other producers typed on the capability, joined.
            var choices = capability.Producers.ToDictionary(
                p => p.Key,
                p => string.Join(", ", p.Values.Select(v => SelectionPanel.ProducerTag(v.Name)).Distinct()),
                StringComparer.OrdinalIgnoreCase);
            options.AddRange(SelectionPanel.Derive(direction, mti, choices, out _));
        }

        // The no-selection option is always appended, so First below cannot throw. A derived
        // option with the same label, ignoring case, would make ToDictionary throw.
        options.Add(new SelectionPanel.Option { Label = SelectionPanel.NoSelectionLabel });
        var default0 = options.First(o => string.Equals(o.Label, SelectionPanel.NoSelectionLabel, StringComparison.OrdinalIgnoreCase));
        var cur = direction == "toIso" ? Payload.Get(node.Payload, "selectedRequest") : Payload.Get(node.Payload, "selectedResponse");
        var byLabel = options.ToDictionary(o => o.Label, StringComparer.OrdinalIgnoreCase);
        // A saved selection whose label no longer matches any option falls back to no selection
        // instead of failing.
        var current = !string.IsNullOrEmpty(cur) && byLabel.TryGetValue(cur, out var match) ? match : default0;
        var context = string.IsNullOrEmpty(mti) ? "" : $"Message ({mti})";
        var payload = await SelectionPanel.PickAsync(this, options, current, context);

        // The pick is stored under selectedRequest for testToIso and under selectedResponse for
        // every other test kind, so both can coexist on one node.
        node.Payload = Payload.Set(node.Payload, direction == "toIso" ? "selectedRequest" : "selectedResponse", payload);
        node.UpdatedAt = DateTime.UtcNow;
        await using var ctx = _tree.CreateContext();
        ctx.TreeNodes.Update(node);
        await ctx.SaveChangesAsync();

        if (payload.Kind == "tlv") SetInfo("Open each TLV node's own selection to edit it", Color("WarningText"));
        else if (payload.Kind == "none") SetInfo("Direction cleared", Color("SuccessText"));
        else SetInfo(@$"Saved · {payload.Label}", Color("SuccessText"));

        Tree.InvalidateTree();
    }

    // Which bus a fromIso leaf's ISO response field belongs to is not knowable from the
    // leaf alone — only its named results are — so ask the producer whose own results are
    // answered by one of them. Falls back to the nearest selection (nested messages).
    private (string? id, string? name) DownstreamTo(TestNode node, List<TestNode> all, string direction)
    {
        // busName wins when it is non-empty; otherwise the rule field names the reference.
        static string Ref(TestNode n) => Payload.Get(n.Payload, "busName") != ""
            ? Payload.Get(n.Payload, "busName") : Payload.Get(n.Payload, "rule");
        var nearest = TestGraph.DownstreamBus(node, all);
        // Only fromIso does the ownership search. Every other direction uses the nearest
        // downstream bus.
        if (direction != "fromIso") return (nearest, Ref(node));

        var results = all.Where(n => n.Kind == "fromModel.response").ToList();
        if (results.Count == 0) return (nearest, Ref(node));

        foreach (var n in all.Where(n => n.Kind.EndsWith("Test")))
        {
            if (Ref(n) == "") continue;
            var owns = TestGraph.ResultNamesOf(n)
                .Any(r => results.Any(x => x.Text == r && x.ParentId == n.Id));
            if (owns) return (n.Id, Ref(n));
        }
        return (nearest, Ref(node));
    }

    // ========================== TEST CASE EDITOR ==========================
    private async void BtnEditTest_Click(object? sender, RoutedEventArgs e)
    {
        if (Tree.SelectedItem is not TestNode node)
        {
            SetInfo("Select a test case to edit", Color("ErrorText")); return;
        }

        // Which mutation tags each produced field currently carries lives off to the side on
        // the node, so the combo boxes read it from there.
        Dictionary<string, string> tags;
        using (var mCtx = _tree.CreateContext())
        {
            var mAll = await mCtx.TreeNodes.ToListAsync();
            tags = TestGraph.FieldTags(node, mAll);
        }
        var editMtis = new List<string> { "—" };
        editMtis.AddRange(MutationTags.Select(SelectionPanel.TagLabel));
        var editFields = new List<(string Name, string Tag)> { (SelectionPanel.AllFieldsLabel, "") };
        editFields.AddRange(tags.Keys.OrderBy(n => n).Select(n => (n, tags[n])));

        var dlg = new ResponseProfileDialog();
        var dirLabel = node.Kind == "testToIso" ? "Outbound — To ISO" : "Inbound — From ISO";
        dlg.LoadTestCase(node.Text, node.Milliseconds ?? 0m, Payload.Get(node.Payload, "tag"), dirLabel,
            editFields, editMtis);

        var accepted = await dlg.ShowDialog<int>(this);
        if (accepted != 1) return;

        var inputs = dlg.BuildInputs();
        node.Text = inputs.Name;
        // The pause is held between 0 and one hour, which is 3,600,000 ms. For example, an entry
        // of 5,000,000 is stored as 3,600,000.
        node.Milliseconds = Math.Clamp(inputs.PauseMilliseconds, 0m, 3_600_000m);
        node.UpdatedAt = DateTime.UtcNow;
        var tag = Payload.Get(node.Payload, "tag");
        // With no tag there is no serializer key, so the scenario is left as it was and not
        // rewritten.
        node.Payload = (tag == "")
            ? node.Payload
            : Payload.Set(node.Payload, "scenario", PayloadSerializer.Serialize(inputs.Scenario, tag));
        // Editing invalidates the last run's result, which drives the pass/fail badge.
        node.LastResult = null;

        await _tree.UpdateNodeNameAsync(node.Id, node.Text);

        // Persist the inline mutations as mutateOut children, one tag each.
        await using var ctx = _tree.CreateContext();
        var all = await ctx.TreeNodes.ToListAsync();
        await _tree.ClearMutationsAsync(node.Id, ctx);

        // The name template turns "tag" into the mutation tag. For example, corruptLrc becomes
        // "mutateOut corruptLrc". The prefix itself has no "tag" in it, so only the placeholder
        // changes.
        const string tagOf = "mutateOut tag";
        // The siblings are taken from the snapshot read before the clear, so they are the
        // mutations that existed before this edit.
        var siblings = all.Where(n => n.ParentId == node.Id && n.Kind == "mutateOut").ToList();
        var idx = 1;
        foreach (var pair in inputs.Selections)
        {
            // A row left at "—", or left empty, carries no mutation and is skipped.
            if (pair.TagName is "" or "—") continue;
            var muteTag = inputs.MutationTags[pair.TagName];
            var name = tagOf.Replace("tag", muteTag);
            // A mutation whose name matches an earlier sibling, ignoring case, is not added again.
            // This stops repeat rows for the same tag.
            if (siblings.Any(s => string.Equals(s.Text, name, StringComparison.OrdinalIgnoreCase))) continue;

            var muteNode = new TestNode
            {
                Kind = "mutateOut",
                Text = name,
                ParentId = node.Id,
                Position = idx++,
                Payload = Payload.Set(null, "tag", muteTag)
            };
            // A row aimed at all fields stores no "field" key; leaving the key out means the
            // mutation applies to every field.
            if (pair.FieldName is not ("" or SelectionPanel.AllFieldsLabel))
                muteNode.Payload = Payload.Set(muteNode.Payload, "field", pair.FieldName);
            ctx.TreeNodes.Add(muteNode);
        }
        await ctx.SaveChangesAsync();

        var selMti = dlg.MtiCombo.SelectedItem as string;
        var selField = dlg.SelectedFieldName;
        Tree.InvalidateTree();

        // Restore the focus the edit had: the mutation row the inputs run through when one
        // was picked, else the test itself. The tree presentation resets on every invalidate,
        // so focus is restored a beat later, once the fresh rows are bound.
        var focus = TestGraph.ChooseEditActiveNode(inputs.Selections,
            all.Where(n => n.ParentId == node.Id && n.Kind == "mutateOut").ToList(), node);
        // Every InvalidateTree resets the tree presentation, so selecting at once would land on
        // rows about to be replaced. The 120 ms delay lets the fresh rows bind, and Post brings
        // the select back onto the UI thread, because ContinueWith runs on a pool thread.
        _ = Task.Delay(120).ContinueWith(_ => Dispatcher.UIThread.Post(
            () => Tree.SelectById(focus.Id)));

        if (selMti != "—" && selMti != SelectionPanel.NoSelectionLabel && inputs.MutationTags.TryGetValue(
                selMti ?? "", out var optSelPayload) && optSelPayload != null &&
            Payload.Get(node.Payload, "selectedRequest") is { } selReq && TestGraph.SelectionIsSet(selReq))
        {
            await using var selCtx = _tree.CreateContext();
            SelectionPanel.ApplyMutation(selField, selPayload => selCtx.TreeNodes.ToListAsync().ContinueWith(_ =>
            {
                TestGraph.ApplyMutation(selNode => selNode.Payload = selPayload, selField, optSelPayload);
                return node;
            }).Result, optSelPayload);
        }
    }

    // ========================== NEW TEST CASE ==========================
    private async void BtnNewTest_Click(object? sender, RoutedEventArgs e)
    {
        var dlg = new ResponseProfileDialog();
        var accepted = await dlg.ShowDialog<int>(this);
        if (accepted != 1) return;

        var inputs = dlg.BuildInputs();
        var node = new TestNode
        {
            Text = inputs.Name,
            Milliseconds = Math.Clamp(inputs.PauseMilliseconds, 0m, 3_600_000m),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };

        // A new test has no parent, and a card send has no variants to carry the card switch —
        // so message name, direction and card design slot, in that order.
        var pkind = Tree.SelectedItem is TestNode parentNode ? TestCtx.KindOf(parentNode) : null;
        var direction = pkind != null && pkind.TestConstructor
            ? dlg.SelectedDirection ?? pkind.DefaultDirection : pkind?.DefaultDirection;
        var options = new Core.Payload.ScenarioOptions(direction, dlg.DesignSlot);

        // The scenario's type name, minus "Scenario", picks the node Kind. An unknown type falls
        // back to iso8583.
        var newTag = dlg.BuildInputs().Scenario.GetType().Name.Replace("Scenario", "");
        node.Kind = newTag switch
        {
            "MessageScenario" => "iso8583",
            "AtmCapture" => "atm_camera",
            "EvaOptIn" => "eva_opt_in",
            "LorbetorMessage" => "lorbetor",
            "TlvMessage" => "tlv",
            "FromIncoming" => "fromIncoming",
            "Capture" => "capture",
            "RainbowLorbetor" => "rainbowLorbetor",
            _ => "iso8583",
        };
        // The payload is serialized before the parent is picked, because ParentPicker writes the
        // parent onto this node.
        node.Payload = PayloadSerializer.Serialize(inputs.Scenario, newTag, options);

        // Parent wiring is explicit: the test carries its own `parent`, so "New Test" always
        // asks rather than landing wherever the tree cursor happened to be. From the root it
        // also picks the direction the test runs in — every spec child branches on it later.
        if (!await ParentPicker.EnsureAsync(this, _tree, node)) return;

        // Persist the inline mutations onto the new test's node.
        foreach (var opt in MutationOpts(inputs))
        {
            var muteTag = inputs.MutationTags[opt.TagName];
            var muteNode = new TestNode
            {
                Kind = "mutateOut",
                Text = "mutateOut " + muteTag,
                ParentId = node.Id,
                Position = 0,
            };
            if (dlg.SelectedFieldName is not (null or SelectionPanel.AllFieldsLabel))
                muteNode.Payload = Payload.Set(muteNode.Payload, "field", dlg.SelectedFieldName);
            node.Children.Add(muteNode);
        }
        await _tree.SeedTestCaseAsync(node);

        // A selection is saved separately only when the parent was written as a JSON object.
        if (node.Payload?.GetValueKind() == System.Text.Json.JsonValueKind.Object
            && node.Payload!["parent"]?.GetValueKind() == System.Text.Json.JsonValueKind.Object)
            await _tree.SaveSelectionAsync(node.Id, node.Payload!);
        var selCtx = _tree.CreateContext();
        var selAll = await selCtx.TreeNodes.ToListAsync();
        var selDics = await selCtx.Dictionaries.ToListAsync();
        await ConnectionWizard.OpenAsync(this, _tree, selCtx, selAll, selDics);

        Tree.InvalidateTree();
        Log($"Created test case \"{node.Text}\"");

        // Offer the rest of the design immediately — a test case is its branch, and the
        // root's New Test is the one place a whole branch comes into the world.
        var ctor = TestCtx.KindOf(node);
        if (ctor is { TestConstructor: true })
            await DesignWizard.OpenAsync(this, _tree, MergeDictionaries(_dic), onApproved: () =>
            { Tree.InvalidateTree(); Log($"Created test branch \"{node.Text}\""); },
                testId: node.Id, design: node.Text, source: "test", direction: direction);
    }

    private async void BtnPlay_Click(object? sender, RoutedEventArgs e)
    {
        if (Tree.SelectedItem is not TestNode node || !node.Kind.EndsWith("Test"))
        {
            SetInfo("Select a test case to play", Color("ErrorText")); return;
        }
        if (!await _conn.EnsureConnectedAsync()) return;

        var all = await _tree.GetAllAsync();
        // A test cannot play until it has a selection and a resolved card bus. Both checks stop
        // the run with a message, not an exception.
        if (TestCtx.SelectionFor(node) == null)
        { SetInfo("Set this test's selection first", Color("ErrorText")); return; }

        var (_, busName, _) = _specs.Resolve(node.Id);
        if (string.IsNullOrEmpty(busName))
        { SetInfo("Pick this child's card on the spec branch under the spec", Color("ErrorText")); return; }

        var oldTag = Payload.Get(node.Payload, "tag");
        node.Payload = TestGraph.RetagScenario(node.Payload, busName);
        node.UpdatedAt = DateTime.UtcNow;
        var newTag = Payload.Get(node.Payload, "tag");
        if (Tree.ActiveDocTree is { } sdt)
        {
            var rt = sdt.RootNodes.FirstOrDefault(r => r.Node.Id == node.Id);
            if (rt is { } sri)
            {
                // A changed tag changes which children show, so the row is collapsed and
                // re-expanded. Either way, the cached style is dropped so the row redraws.
                if (oldTag != newTag)
                { sdt.Collapse(sri); sdt.AutoExpandForNode(rt); sri.CachedStyle = null; sdt.InvalidateSubtree(sri); }
                else
                    sri.CachedStyle = null;
            }
        }
        else if (oldTag != newTag)
        {
            Tree.Collapse(Tree.SelectedItem);
            Tree.AutoExpandForNode(node);
            ((TreeRowItem)Tree.SelectedItem).CachedStyle = null;
            Tree.InvalidateSubtree((TreeRowItem)Tree.SelectedItem);
        }

        // When a document tree is open, the session runs the test; otherwise the local runner uses
        // the snapshot read above.
        if (Tree.ActiveDocTree != null && Tree.ActiveDocTrees is not []) { SetButtonsRunning(true); await _session.RunTestAsync(node); }
        else await RunTestCaseAsync(node, all);
    }

    private async void BtnExpandAll_Click(object? sender, RoutedEventArgs e) { Tree.ExpandAll(); await Task.CompletedTask; }
    private async void BtnCollapseAll_Click(object? sender, RoutedEventArgs e) { Tree.CollapseAll(); await Task.CompletedTask; }
}
