/*
 * Drives the simulator's main window. It builds the test-suite tree from the database and connects
 * as a TCP client or starts a server from the saved connection. For the selected test case it
 * either runs send iterations or arms it as a responder that answers incoming requests. Selection,
 * expansion and armed state are kept in fields, so the tree can be rebuilt at any time and still
 * show what was picked. Inbound bytes arrive on socket threads and are moved onto the UI thread in
 * OnMessageReceived. There they go to RespondToRequestAsync when a responder is armed, or are
 * parsed and checked as the reply to the last request. Log lines from any thread queue up and are
 * appended to the live log in batches.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalmeVik.Core;
using GalmeVik.Core.Crypto;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Core.Iso8583.Specs;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;
using GalmeVik.Engine.Converter;
using GalmeVik.Engine.Execution;
using GalmeVik.Logger;
using GalmeVik.Network.Client;
using GalmeVik.Network.Server;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using MsLogLevel = Microsoft.Extensions.Logging.LogLevel;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace GalmeVik
{
    public partial class MainWindow : Window
    {
        // How long a client-mode send waits for its response.
        private const int ResponseTimeoutMs = 10_000;

        // The rule above and below each message block in the live log.
        private const string LogBar = "  ════════════════════════════════════════════════";

        private readonly ILogger<MainWindow> _logger;
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// One engine serves every profile: Parse and Build take the SpecProfile on each call, so
        /// the same instance handles the active spec and any per-case spec.
        /// </summary>
        private readonly IsoMessageEngine _isoEngine;
        /// <summary>
        /// Used here to load the card profile linked to the answering rule, which supplies the
        /// issuer keys for an ARPC.
        /// </summary>
        private readonly TestCaseValueResolver _resolver;
        private readonly Converters _converters = new();

        // The active spec profile and its id in the Specs table.
        private SpecProfile _spec;
        private int? ActiveProfileId { get; set; }

        // Connection row Id 1 and the client or server built from it.
        private Connection? _DBconnection;
        /// <summary>
        /// Only one of the client and the server is in use at a time, chosen by the connection's
        /// Mode: "C" selects the client and any other value selects the server.
        /// </summary>
        private TcpIsoClient? _client;
        private TcpIsoServer? _server;
        /// <summary>
        /// Set once a client connects or a server starts listening, and cleared on disconnect.
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// One side window per window type, keyed by the type.
        /// </summary>
        private readonly Dictionary<Type, Window> _sideWindows = new();

        // Tree state that survives a reload of the tree.
        private int? _selectedTestCaseId;
        /// <summary>
        /// Suite ids whose case list is open, so a rebuilt tree reopens the same suites.
        /// </summary>
        private readonly HashSet<int> _expandedSuiteIds = new();
        /// <summary>
        /// These point at controls of the current tree. LoadTestSuitesAsync clears them because a
        /// rebuild discards those controls, and CreateSuiteNode sets them again through
        /// SelectTestButton.
        /// </summary>
        private Button? _selectedTestButton;
        private TextBlock? _selectedTestText;

        // Responder: the armed case, its suite's rules and how many requests are left.
        private TestCase? _armedResponder;
        /// <summary>
        /// Counts down once per answered request. At zero the responder disarms, so arming with 3
        /// answers three requests and then stops.
        /// </summary>
        private int _armedRemaining;
        /// <summary>
        /// All response-enabled cases of the armed case's suite, in the order that
        /// ResponderEngine.SelectRule tries them.
        /// </summary>
        private List<TestCase> _armedRules = new();
        /// <summary>
        /// The selected case's name when its response is enabled, otherwise null. It switches the
        /// Send label to Listen and picks the wording of the unarmed-request hint.
        /// </summary>
        private string? _selectedResponderName;

        // The last request that went out, for the response check and the reversal.
        private TaskCompletionSource<byte[]>? _pendingResponse;
        /// <summary>
        /// OnMessageReceived parses the response with this spec and falls back to _spec only when
        /// it is null, so a case run under another profile is read with its own layout.
        /// </summary>
        private SpecProfile? _lastRequestSpec;
        private List<ValidationRule> _lastRequestRules = new();
        private IsoMessage? _lastRequestMessage;
        private TestCase? _lastRequestTestCase;
        private CardProfileDto? _lastRequestCard;

        /// <summary>
        /// Exists only while a send run is in progress; its token is passed into
        /// RunIterationsAsync, and it is disposed and cleared when the run ends.
        /// </summary>
        private CancellationTokenSource? _runCts;
        /// <summary>
        /// Guards BtnSend_Click against a second run. It is changed through SetSendingState, which
        /// is also used while a responder is armed.
        /// </summary>
        private bool _isSending;

        // Spec profiles of test cases that use a profile other than the active one, by id.
        private readonly Dictionary<int, SpecProfile> _specCache = new();

        // The live log text. Loggers write from socket threads, so lines queue here and are
        // appended on the UI thread in batches.
        private readonly System.Text.StringBuilder _log = new();
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _pendingLogLines = new();
        /// <summary>
        /// Holds 1 while a flush is posted and not yet started, so a burst of lines from socket
        /// threads costs a single dispatcher post.
        /// </summary>
        private int _logFlushPosted;

        /// <summary>Raised for a request the server handles outside the responder.</summary>
        private event Action<string, IsoMessage>? OnIsoRequestReceived;

        /// <summary>
        /// The spec and its profile id arrive from the caller, which has already chosen and loaded
        /// the active profile. The logger factory is shared with the engine, the resolver and each
        /// client created later.
        /// </summary>
        public MainWindow(SpecProfile spec, int? profileId, ILoggerFactory loggerFactory)
        {
            InitializeComponent();

            _spec = spec;
            ActiveProfileId = profileId;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<MainWindow>();
            _isoEngine = new IsoMessageEngine(loggerFactory.CreateLogger<IsoMessageEngine>());
            _resolver = new TestCaseValueResolver(loggerFactory.CreateLogger<TestCaseValueResolver>());

            ActiveSpecLabel.Text = spec.Name;
            VersionLabel.Text = AppInfo.NameAndVersion;

            // The lines written before this window opened (startup, spec sync) come first, then
            // every new line as it is written. The listener is dropped with the window.
            foreach (var line in LogSink.Logs.SnapshotAndListen(OnLogLineAdded))
            {
                // The backlog is only queued here and drained by the direct FlushLogLines call
                // below. That call runs on the constructing UI thread, so no post is needed for
                // it.
                _pendingLogLines.Enqueue(line);
            }
            FlushLogLines();
            // Without this unsubscribe, the sink would keep calling into a closed window and keep
            // it reachable.
            Closed += (_, _) => LogSink.Logs.LineAdded -= OnLogLineAdded;

            // These lines go through the same logger and sink, so they land in the live log right
            // after the backlog.
            InitializeLogs();

            // The toggle shows the saved choice; setting it raises the Changed handler, which
            // saves the same value back and redraws the button.
            BtnParsedDetail.IsChecked = SettingsStore.LogParsedDetail;
            ApplyParsedDetailButtonState();

            // Ctrl+Enter sends, as the Send tooltip says. Tunnelling sees it before a focused
            // control such as the iterations box handles Enter.
            AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);

            // Fire-and-forget: the constructor cannot await, and LoadTestSuitesAsync catches and
            // logs its own errors.
            _ = LoadTestSuitesAsync();
        }

        private void OnWindowKeyDown(object? sender, KeyEventArgs e)
        {
            // Plain Enter without Control is ignored here, so it still reaches the focused
            // control.
            if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // The key is consumed even when Send is disabled, so a Ctrl+Enter never falls
                // through to the focused control.
                e.Handled = true;
                if (BtnSend.IsEnabled)
                {
                    // Calls the click handler directly, so the same re-entry, selection and
                    // connection checks apply as for a mouse click.
                    BtnSend_Click(BtnSend, new RoutedEventArgs(Button.ClickEvent));
                }
            }
        }

        // Called on the writing thread: queue the line and post one flush for the whole batch.
        private void OnLogLineAdded(string line)
        {
            _pendingLogLines.Enqueue(line);
            // Only the caller that flips the flag from 0 to 1 posts. For example, three lines
            // arriving together produce one post that appends all three.
            if (Interlocked.Exchange(ref _logFlushPosted, 1) == 0)
            {
                Dispatcher.UIThread.Post(FlushLogLines);
            }
        }

        private void FlushLogLines()
        {
            // The flag is reset before draining. A line that is queued after this point either
            // gets drained in this pass or posts a fresh flush, so no line is left waiting.
            Interlocked.Exchange(ref _logFlushPosted, 0);
            while (_pendingLogLines.TryDequeue(out var line))
            {
                _log.AppendLine(line);
            }

            // The whole accumulated log is reassigned on every flush, because the text block shows
            // the builder's full contents.
            LogTextBlock.Text = _log.ToString();
            // Scrolled after the layout pass, once the extent includes the new lines.
            Dispatcher.UIThread.Post(() => LogScrollViewer.ScrollToEnd(), DispatcherPriority.Background);
        }

        /// <summary>
        /// Binds a property to a theme resource, so it follows a theme switch.
        /// </summary>
        private static void BindTheme(Control control, AvaloniaProperty property, string key)
        {
            // A binding is used instead of a fixed brush, so the value changes when the resource
            // does. SelectTestButton relies on this to restore and highlight rows in both themes.
            control.Bind(property, control.GetResourceObservable(key));
        }

        private static Geometry? IconGeometry(string key)
        {
            // Returns null when there is no running application, when the key is missing, or when
            // the resource is not a Geometry.
            return Application.Current?.TryGetResource(key, null, out var resource) == true
                ? resource as Geometry
                : null;
        }

        /// <summary>
        /// Highlights the row of the selected test case and returns the previous one to normal.
        /// </summary>
        private void SelectTestButton(Button button, TextBlock text)
        {
            // The previous row is reset only when it is a different control, so clicking the
            // selected row again leaves its highlight in place.
            if (_selectedTestButton != null && _selectedTestButton != button)
            {
                // Assigning a plain brush replaces the earlier BgMuted binding on the background.
                _selectedTestButton.Background = Brushes.Transparent;
            }
            if (_selectedTestText != null && _selectedTestText != text)
            {
                BindTheme(_selectedTestText, TextBlock.ForegroundProperty, "Muted");
                _selectedTestText.FontWeight = FontWeight.Normal;
            }

            BindTheme(button, Button.BackgroundProperty, "BgMuted");
            BindTheme(text, TextBlock.ForegroundProperty, "TextStrong");
            text.FontWeight = FontWeight.SemiBold;

            // Kept so that the next selection can return exactly these controls to normal.
            _selectedTestButton = button;
            _selectedTestText = text;
        }

        /// <summary>
        /// The row of a test case: its name, and the message turnaround it runs - the request
        /// MTI and the reply MTI, with the reversal when one follows.
        /// </summary>
        private Control BuildTestCaseRow(TestCase testCase, TextBlock text, out string turnaround)
        {
            // A blank MTI is shown as "(any)", the same label ArmResponder logs for a rule without
            // an MTI.
            string request = string.IsNullOrWhiteSpace(testCase.Mti) ? "(any)" : testCase.Mti;
            string flow;
            if (testCase.ResponseEnabled)
            {
                // A responder case waits for the request and answers with its response MTI, or
                // with the request's next message function when it has none.
                flow = $"{request} ← {ResponderEngine.ResolveMti(testCase.ResponseMti, testCase.Mti)}";
            }
            else
            {
                // ISO 8583 answers a request with the next message function: 0200 → 0210.
                flow = $"{request} → {ResponderEngine.ResolveMti(null, testCase.Mti)}";
            }
            if (testCase.ReversalEnabled)
            {
                // For example, a ReversalMti of 0400 appends " · 0400", giving "0200 → 0210 ·
                // 0400".
                flow += $" · {testCase.ReversalMti}";
            }

            // The turnaround is returned as well as drawn, so the caller can reuse it as the row's
            // tooltip and accessible name, for example "Purchase: 0200 → 0210".
            turnaround = $"{testCase.Name}: {flow}";

            var flowText = new TextBlock
            {
                Text = flow,
                FontSize = 11,
                FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            BindTheme(flowText, TextBlock.ForegroundProperty, "Subtle");

            // The name takes the star column and the flow text takes Auto, so a long name is
            // trimmed with an ellipsis rather than pushing the flow out of view.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(text, 0);
            Grid.SetColumn(flowText, 1);
            row.Children.Add(text);
            row.Children.Add(flowText);
            return row;
        }

        /// <summary>The right-click menu of a suite.</summary>
        private ContextMenu BuildSuiteContextMenu(GalmeVik.Data.Models.TestSuites suite)
        {
            var menu = new ContextMenu();
            // Each action is a Func<Task> so that SuiteMenuItem can await it and log any failure.
            menu.Items.Add(SuiteMenuItem("Run suite", () => RunSelectedSuiteAsync(suite)));
            menu.Items.Add(SuiteMenuItem("Edit suite", () => OpenSuiteEditorAsync(suite.Id)));
            menu.Items.Add(SuiteMenuItem("New suite", () => OpenSuiteEditorAsync(null)));
            menu.Items.Add(new Separator());
            menu.Items.Add(SuiteMenuItem("Delete suite", () => DeleteSuiteAsync(suite)));
            return menu;
        }

        private MenuItem SuiteMenuItem(string header, Func<Task> action)
        {
            var item = new MenuItem { Header = header };
            // The handler is async void, so the try/catch keeps an exception from one action from
            // escaping into the dispatcher; it is logged under the item's header.
            item.Click += async (_, _) =>
            {
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "The suite menu's '{Header}' failed.", header);
                }
            };
            return item;
        }

        // The tree panel's own menu, so a suite can be made while the tree is still empty.
        private async void MnuNewSuite_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                await OpenSuiteEditorAsync(null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not open the suite editor.");
            }
        }

        /// <summary>
        /// Opens the suite editor for a new suite (no id) or an existing one; the tree is reloaded
        /// when it saved.
        /// </summary>
        private async Task OpenSuiteEditorAsync(int? suiteId)
        {
            // A null suite id opens the editor for a new suite. The active profile id is passed
            // along.
            var editor = new GalmeVik.Views.TestSuiteEditorWindow(suiteId, ActiveProfileId);
            await editor.ShowDialog(this);
            // A cancelled dialog leaves the tree as it is.
            if (!editor.IsSaved) return;

            _logger.LogInformation(suiteId == null ? "Created test suite: {Name}" : "Saved test suite: {Name}",
                editor.SavedSuite?.Name);
            await LoadTestSuitesAsync();
        }

        /// <summary>
        /// Deletes a suite and its test cases once the user confirms.
        /// </summary>
        private async Task DeleteSuiteAsync(GalmeVik.Data.Models.TestSuites suite)
        {
            try
            {
                List<int> caseIds;
                using (var db = new AppDbContext())
                {
                    // The ids are read before asking, both to show the case count in the prompt
                    // and to tell afterwards whether the selected case went with the suite.
                    caseIds = await db.TestCases.Where(tc => tc.TestSuiteId == suite.Id).Select(tc => tc.Id).ToListAsync();
                }

                if (!await GalmeVik.Views.Dialogs.ConfirmAsync(this, "Delete suite",
                        $"Delete the suite '{suite.Name}' and its {caseIds.Count} test case(s)?"))
                {
                    return;
                }

                // A fresh context is opened for the delete, because the first one is disposed
                // before the confirmation dialog waits on the user.
                using (var db = new AppDbContext())
                {
                    await new TestSuiteRepository(db).DeleteAsync(suite.Id);
                }
                _logger.LogInformation("Deleted test suite: {Name}", suite.Name);

                // The selected case went with its suite.
                if (_selectedTestCaseId is int selected && caseIds.Contains(selected))
                {
                    _selectedTestCaseId = null;
                    // Without a selection, Send falls back to its plain label and the listen hint
                    // is cleared.
                    await RefreshSendButtonForSelectionAsync();
                }
                await LoadTestSuitesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not delete the suite '{Name}'.", suite.Name);
            }
        }

        /// <summary>
        /// Opens a test case in the editor; the tree is reloaded when it was saved or deleted.
        /// </summary>
        private async void OpenTestCaseEditor(int testCaseId)
        {
            // The flag keeps repeated double-taps from stacking several modal editors for the same
            // or another case.
            if (_testCaseEditorOpen) return;
            _testCaseEditorOpen = true;

            try
            {
                // The editor receives the active spec and profile id along with the case id.
                var editor = new GalmeVik.Views.TestCaseEditorWindow(_spec, ActiveProfileId, testCaseId);
                await editor.ShowDialog(this);

                if (editor.IsSaved || editor.IsDeleted)
                {
                    _logger.LogInformation(editor.IsDeleted
                        ? $"Deleted test case: {editor.TestCaseName}"
                        : $"Saved test case: {editor.TestCaseName}");
                    await LoadTestSuitesAsync();
                    // The label follows a response switched on or off in the editor.
                    await RefreshSendButtonForSelectionAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not open the test case editor.");
            }
            finally
            {
                // Cleared in finally so that a failed editor does not block later attempts to open
                // one.
                _testCaseEditorOpen = false;
            }
        }

        /// <summary>
        /// Rebuilds the tree from the active profile's suites.
        /// </summary>
        private async Task LoadTestSuitesAsync()
        {
            try
            {
                List<GalmeVik.Data.Models.TestSuites> suites;
                using (var db = new AppDbContext())
                {
                    // Only suites of the active profile are loaded. Each one is read with its
                    // TestCases, which CreateSuiteNode counts and lists.
                    suites = await new TestSuiteRepository(db).GetBySpecAsync(ActiveProfileId);
                }

                TreeContainer.Children.Clear();
                // The old rows are discarded with the tree, so the references are dropped before
                // the nodes are rebuilt and re-select through _selectedTestCaseId.
                _selectedTestButton = null;
                _selectedTestText = null;
                foreach (var suite in suites)
                {
                    TreeContainer.Children.Add(CreateSuiteNode(suite, _expandedSuiteIds.Contains(suite.Id)));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load test suites");
            }
        }

        /// <summary>
        /// Builds one suite node: a header button that toggles its case list, and one button per
        /// case in SortOrder. Expansion and selection are restored from window state, so the node
        /// matches what was open and picked before the rebuild.
        /// </summary>
        private StackPanel CreateSuiteNode(GalmeVik.Data.Models.TestSuites suite, bool isExpanded)
        {
            var container = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 4)
            };

            // Suite header
            var headerButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(12, 8),
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                ContextMenu = BuildSuiteContextMenu(suite)
            };

            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };

            var chevron = new TextBlock
            {
                Text = isExpanded ? "▼" : "▶",
                FontSize = 12
            };
            BindTheme(chevron, TextBlock.ForegroundProperty, "Muted");

            var title = new TextBlock
            {
                Text = suite.Name,
                FontWeight = FontWeight.Medium
            };
            BindTheme(title, TextBlock.ForegroundProperty, "Slate");

            headerPanel.Children.Add(chevron);
            headerPanel.Children.Add(title);

            headerButton.Content = headerPanel;

            // Test cases container
            var testCasesPanel = new StackPanel
            {
                Margin = new Thickness(24, 4, 0, 0),
                IsVisible = isExpanded
            };

            // Toggle suite
            headerButton.Click += (s, e) =>
            {
                // The panel's own visibility is the toggle state, and the chevron and
                // _expandedSuiteIds follow it.
                var visible = !testCasesPanel.IsVisible;
                testCasesPanel.IsVisible = visible;

                chevron.Text = visible ? "▼" : "▶";

                if (visible)
                {
                    _expandedSuiteIds.Add(suite.Id);
                }
                else
                {
                    _expandedSuiteIds.Remove(suite.Id);
                }
            };

            // An empty suite shows a placeholder, so an expanded header does not open onto a blank
            // area.
            if (suite.TestCases.Count == 0)
            {
                var emptyText = new TextBlock
                {
                    Text = "(no test cases)",
                    FontSize = 12,
                    FontStyle = FontStyle.Italic,
                    Margin = new Thickness(12, 4)
                };
                BindTheme(emptyText, TextBlock.ForegroundProperty, "Subtle");
                testCasesPanel.Children.Add(emptyText);
            }

            // Cases are listed by SortOrder, the same order that LoadResponderRules uses for
            // matching.
            foreach (var testCase in suite.TestCases.OrderBy(tc => tc.SortOrder))
            {
                var testText = new TextBlock
                {
                    Text = testCase.Name,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                BindTheme(testText, TextBlock.ForegroundProperty, "Muted");

                // Native button → tap, Enter and Space, with keyboard focus and an accessible name.
                var testButton = new Button
                {
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(12, 8),
                    Margin = new Thickness(0, 2),
                    CornerRadius = new CornerRadius(8),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = BuildTestCaseRow(testCase, testText, out var turnaround)
                };
                ToolTip.SetTip(testButton, turnaround);
                AutomationProperties.SetName(testButton, turnaround);

                // Copied into locals so that each click handler uses its own case.
                var testName = testCase.Name;
                var testCaseId = testCase.Id;

                testButton.Click += (s, e) =>
                {
                    // Selecting a case makes Send compose its wire message.
                    _selectedTestCaseId = testCaseId;
                    // A profile switch leaves Send disabled until a case is picked.
                    BtnSend.IsEnabled = !_isSending;

                    SelectTestButton(testButton, testText);
                    _logger.LogInformation($"Selected test case: {testName}");
                    // Fire-and-forget: the label update reads the case from the database, and the
                    // click handler does not wait for it.
                    _ = RefreshSendButtonForSelectionAsync();
                };

                // A double-tap opens the editor. The first tap of it has already selected the case
                // through Click.
                testButton.DoubleTapped += (s, e) => OpenTestCaseEditor(testCaseId);

                testCasesPanel.Children.Add(testButton);

                // Restore selection visual state after a re-render.
                if (testCaseId == _selectedTestCaseId)
                {
                    // This is how a highlight survives a rebuild: the row whose id matches the
                    // remembered selection is styled again.
                    SelectTestButton(testButton, testText);
                }
            }

            container.Children.Add(headerButton);
            container.Children.Add(testCasesPanel);

            return container;
        }

        private void InitializeLogs()
        {
            _logger.LogInformation("Application started");
            _logger.LogInformation("ISO8583 Simulator initialized");
            _logger.LogInformation("Ready to connect...");
        }

        /// <summary>
        /// Handles every payload the client raises. When a responder is armed the payload is
        /// treated as a request to answer; otherwise it is treated as the response to the last sent
        /// request.
        /// </summary>
        private void OnMessageReceived(byte[] payload)
        {
            // Raised on the client's receive thread; the log and state below belong to the window.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // The method re-posts itself and returns before the try block, so the finally
                // below runs only once, on the UI-thread call.
                Dispatcher.UIThread.Post(() => OnMessageReceived(payload));
                return;
            }

            try
            {
                // An empty payload is logged and nothing is parsed, but the finally still hands it
                // to a waiting send.
                if (payload == null || payload.Length == 0)
                {
                    _logger.LogError("Payload is empty");
                    return;
                }

                // Responder mode answers the request on the UI thread.
                if (_armedResponder != null)
                {
                    // The client path passes no client id, so RespondToRequestAsync replies
                    // through _client.
                    Dispatcher.UIThread.Post(() => RespondToRequestAsync(payload, null));
                    return;
                }

                var spec = _lastRequestSpec ?? _spec;

                if (_isoEngine != null && spec != null)
                {
                    try
                    {
                        var parsed = _isoEngine.Parse(payload, spec);

                        LogMessageBlock("<<", "Received response", payload, parsed, spec);
                        // The parsed response is checked against the rules kept from the last
                        // request.
                        LogResponseValidation(parsed);
                        return;
                    }
                    catch (Exception exe)
                    {
                        _logger.LogWarning(exe, "Could not parse received response.");
                    }
                }

                // Reached when parsing failed or no spec is available, so the bytes are still
                // shown.
                LogRawMessage("<<", payload);
            }
            finally
            {
                // The field is read once into a local, and only an incomplete task is set, so a
                // late or duplicate payload does not complete an awaited response twice.
                var pending = _pendingResponse;
                if (pending != null && !pending.Task.IsCompleted)
                {
                    pending.TrySetResult(payload);
                }
            }
        }

        private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // After this call _DBconnection decides the path: null logs "Connection not found",
            // "C" connects a client, and anything else starts a server.
            LoadConnectionSettings();

            if (_DBconnection != null)
            {
                if (_DBconnection.Mode == "C")
                {
                    // A blank host or a port of 0 or less stops here, before any socket is
                    // created.
                    if (string.IsNullOrWhiteSpace(_DBconnection.Host) ||
                        _DBconnection.Port <= 0)
                    {
                        _logger.LogError("Invalid connection settings.");
                        return;
                    }

                    // Any earlier client is disposed first, so its receive events do not keep
                    // arriving next to the new one's.
                    if (_client != null)
                    {
                        await _client.DisposeAsync();
                        _client = null;
                    }

                    _logger.LogInformation(
                        $"Connecting to {_DBconnection.Host}:{_DBconnection.Port}...");

                    // Each message on the wire is framed as the saved connection says, over TLS when
                    // it is switched on.
                    _client = new TcpIsoClient(ConnectionView.CreateFramer(_DBconnection.Frame), _loggerFactory.CreateLogger<TcpIsoClient>())
                    {
                        Host = _DBconnection.Host!,
                        Port = _DBconnection.Port,
                        UseTls = _DBconnection.UseSsl,
                        TrustedCertificatePath = _DBconnection.SslPath,
                        AutoReconnect = _DBconnection.AutoConnect,
                        ConnectTimeoutMs = _DBconnection.Timeout,
                        ReconnectDelayMs = _DBconnection.ReconnectDelay
                    };

                    // The state handler only logs changes; the status label is set by this method
                    // and by disconnect.
                    _client.StateChanged += state => { _logger.LogInformation($"State → {state}"); };

                    // The handler is attached before ConnectAsync, so a message that arrives right
                    // after connecting is already handled.
                    _client.MessageReceived += OnMessageReceived;


                    try
                    {
                        await _client.ConnectAsync();

                        // Set only after ConnectAsync returns. A failed connect leaves
                        // _isConnected unchanged and re-enables Connect.
                        _isConnected = true;

                        BtnConnect.IsEnabled = false;
                        BtnDisconnect.IsEnabled = true;

                        // UPDATE UI STATUS
                        StatusIndicator.Fill = new SolidColorBrush(Color.Parse("#22C55E"));
                        StatusText.Text = "Connected";
                        StatusText.Foreground = new SolidColorBrush(Color.Parse("#22C55E"));

                        _logger.LogInformation("Connected successfully");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Connection failed");

                        BtnConnect.IsEnabled = true;
                        BtnDisconnect.IsEnabled = false;
                    }
                }
                else
                {
                    try
                    {
                        // The server is marked running only after InitServer completes; on failure
                        // the catch re-enables Connect.
                        await InitServer();

                        _logger.LogInformation("Server started, waiting for clients...");

                        // Server is "connected" once listening
                        _isConnected = true;

                        BtnConnect.IsEnabled = false;
                        BtnDisconnect.IsEnabled = true;

                        // UPDATE UI STATUS
                        StatusIndicator.Fill = new SolidColorBrush(Color.Parse("#22C55E"));
                        StatusText.Text = "Server Running";
                        StatusText.Foreground = new SolidColorBrush(Color.Parse("#22C55E"));


                        // Attached on the first successful server start only, so repeated starts
                        // do not log a request once per start.
                        OnIsoRequestReceived ??= (clientId, msg) => { _logger.LogInformation("Handled externally → MTI " + msg.Mti); };



                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to start server");

                        BtnConnect.IsEnabled = true;
                        BtnDisconnect.IsEnabled = false;
                    }
                }
            }
            else
            {
                _logger.LogError($"Connection not found.");
            }
        }

        private async void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            // The buttons flip to disconnected first, before the mode is checked.
            _isConnected = false;
            BtnConnect.IsEnabled = true;
            BtnDisconnect.IsEnabled = false;

            if (_DBconnection!.Mode == "C")
            {
                if (_client == null)
                {
                    _logger.LogWarning("Client is not initialized");
                    return;
                }

                try
                {
                    // Turned off before disconnecting, so the client does not try to reconnect to
                    // the socket being closed.
                    _client.AutoReconnect = false;

                    _logger.LogInformation("Disconnecting client...");

                    await _client.DisconnectAsync();

                    await _client.DisposeAsync();
                    // Cleared after disposal, which tells BtnConnect_Click and
                    // RespondToRequestAsync that no client is available.
                    _client = null;

                    _isConnected = false;

                    BtnConnect.IsEnabled = true;
                    BtnDisconnect.IsEnabled = false;

                    // UPDATE UI STATUS
                    StatusIndicator.Fill = new SolidColorBrush(Color.Parse("#EF4444"));
                    StatusText.Text = "Disconnected";
                    StatusText.Foreground = new SolidColorBrush(Color.Parse("#F87171"));

                    _logger.LogInformation("Client disconnected successfully");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error while disconnecting client");
                }
            }
            else
            {
                if (_server == null)
                {
                    _logger.LogWarning("Server is not initialized");
                    return;
                }

                // A server that is no longer listening is reported as stopped, and the status
                // lines below are skipped.
                if (!_server.IsListening)
                {
                    _logger.LogWarning("Server already stopped");
                    return;
                }

                // Only the listener is stopped; _server stays assigned.
                await _server.StopAsync();

                _logger.LogInformation("Server stopped from UI");
            }
            // UPDATE STATUS (shared)
            StatusIndicator.Fill = new SolidColorBrush(Color.Parse("#EF4444"));
            StatusText.Text = "Disconnected";
            StatusText.Foreground = new SolidColorBrush(Color.Parse("#F87171"));

        }

        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            // This stops a second click, or a Ctrl+Enter, while a send run or an armed responder
            // is active.
            if (_isSending)
            {
                return; // do not re-enter while a run is in flight
            }

            if (_selectedTestCaseId is null)
            {
                _logger.LogWarning("Select a test case in the tree first - Send builds the message from the selected case.");
                return;
            }

            // Checks the connection for the chosen mode and returns that mode for the send loop.
            if (!EnsureConnectionReady(out var mode))
            {
                return;
            }

            // A missing value counts as 1, and anything under 1 is raised to 1, so an entry of 0
            // still sends once.
            int iterations = (int)(NumIterations.Value ?? 1);
            if (iterations < 1)
            {
                iterations = 1;
            }

            // A case with its response enabled listens instead of sending.
            var testCase = await LoadSelectedTestCaseAsync();
            // A second click that came in while the case loaded finds the first run already going.
            if (_isSending)
            {
                return;
            }
            // A response-enabled case is armed with the iteration count as the number of requests
            // to answer, and nothing is sent.
            if (testCase != null && testCase.ResponseEnabled)
            {
                ArmResponder(testCase, iterations);
                return;
            }

            // A new source is made for each run, so Stop cancels only the run that is in progress.
            _runCts = new CancellationTokenSource();
            SetSendingState(true);

            try
            {
                await RunIterationsAsync(mode, iterations, _runCts.Token);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Send failed");
            }
            finally
            {
                // The finally always restores the buttons and disposes the token source, whether
                // the run completes, fails or is cancelled.
                SetSendingState(false);
                _runCts.Dispose();
                _runCts = null;
            }
        }

        private void LogUnarmedRequestHint()
        {
            // Chooses between naming the ready responder case and the general instruction.
            var name = _selectedResponderName;

            if (name != null)
            {
                _logger.LogWarning("Nothing is listening, so no reply was sent. '{Name}' has a response ready - press Listen to answer.", name);
            }
            else
            {
                _logger.LogWarning("Nothing is listening, so no reply was sent. Select a test case with an active response, then press Listen.");
            }
        }

        // Whether the selected test case has responder capabilities toggled on, and
        // what the call to action should say — Send Message, or Listen for a Request.
        private async Task RefreshSendButtonForSelectionAsync()
        {
            // The case is read from the database rather than from the tree, so a response switched
            // on or off in the editor shows up straight away.
            TestCase? selected = await LoadSelectedTestCaseAsync();

            _selectedResponderName = (selected != null && selected.ResponseEnabled) ? selected.Name : null;

            bool listening = _selectedResponderName != null;

            SendButtonLabel.Text = listening ? "Listen for Request" : "Send Message";
            BtnSend.SetValue(ToolTip.TipProperty, listening
                ? "Wait for an incoming request and reply with this test case's response"
                : "Select a test case, then send (Ctrl+Enter)");
        }

        private async Task<TestCase?> LoadSelectedTestCaseAsync()
        {
            // Returns null when nothing is selected. FindAsync also returns null when the selected
            // case no longer exists.
            if (!_selectedTestCaseId.HasValue)
            {
                return null;
            }

            // A short-lived context per call, the same pattern as the rest of the window's
            // database access.
            using var db = new AppDbContext();
            return await db.TestCases.FindAsync(_selectedTestCaseId.Value);
        }

        // Arm as a responder. With more than one response-enabled case in the
        // suite, each request is answered by the first rule that matches it.
        private void ArmResponder(TestCase testCase, int count)
        {
            // The count and rules are set before SetSendingState, so a request that arrives
            // straight after arming finds them ready.
            _armedResponder = testCase;
            _armedRemaining = count;
            _armedRules = LoadResponderRules(testCase);
            SetSendingState(true);

            // With one rule or fewer there is nothing to choose between, so only the case name is
            // logged.
            if (_armedRules.Count <= 1)
            {
                _logger.LogInformation(
                    "Listening as acquirer with '{Name}'. Waiting for {Count} request(s); Stop cancels.",
                    testCase.Name, count);
            }
            else
            {
                _logger.LogInformation(
                    "Listening as acquirer with {Rules} rule(s) from the suite. Waiting for {Count} request(s); Stop cancels.",
                    _armedRules.Count, count);
                foreach (TestCase rule in _armedRules)
                {
                    _logger.LogInformation("  rule: {Mti} {Name}",
                        string.IsNullOrWhiteSpace(rule.Mti) ? "(any)" : rule.Mti, rule.Name);
                }
                _logger.LogInformation("  no match falls back to '{Fallback}'.", testCase.Name);
            }
        }

        // Every response-enabled case of the suite, lowest sort order first.
        // If they cannot be loaded, the selected case is the only rule.
        private List<TestCase> LoadResponderRules(TestCase testCase)
        {
            try
            {
                using var db = new AppDbContext();
                // The selected case is itself response-enabled, so it is normally one of the rules
                // it returns.
                return db.TestCases
                    .Where(tc => tc.TestSuiteId == testCase.TestSuiteId && tc.ResponseEnabled)
                    .OrderBy(tc => tc.SortOrder)
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not load the suite's other responder cases.");
                // Falls back to the selected case alone, so arming still works if the query fails.
                return new List<TestCase> { testCase };
            }
        }

        private void DisarmResponder(string reason)
        {
            // Returns at once when nothing is armed, so calling it twice, or with no responder,
            // logs nothing and leaves the sending state alone.
            if (_armedResponder == null)
            {
                return;
            }

            _logger.LogInformation("Stopped listening: {Reason}", reason);

            _armedResponder = null;
            // Reset to an empty list rather than null, so code that counts the rules still sees a
            // list.
            _armedRules = new List<TestCase>();
            _armedRemaining = 0;
            SetSendingState(false);
        }

        // Answer one inbound request with the response of the rule it matches.
        private async Task RespondToRequestAsync(byte[] payload, string? clientId)
        {
            // The armed case is copied once, so a disarm that happens during an await does not
            // change which case this request falls back to.
            TestCase? testCase = _armedResponder;
            if (testCase is null)
            {
                return;
            }

            // The request is parsed with the armed case's own spec when ResolveSpec finds one, and
            // with the window's active spec otherwise.
            SpecProfile inboundSpec = ResolveSpec(testCase.SpecId) ?? _spec!;

            try
            {
                var request = _isoEngine!.Parse(payload, inboundSpec);
                LogMessageBlock("<<", "Incoming request", payload, request, inboundSpec);

                var (match, evaluations) = ResponderEngine.SelectRule(_armedRules, request);
                // A matching rule answers; without a match the armed case answers as the fallback.
                TestCase answering = match?.Rule ?? testCase;

                if (match != null)
                {
                    _logger.LogInformation("Rule '{Name}' answers this request ({Conditions} condition(s) matched).",
                        answering.Name, match.Conditions);
                }
                else if (_armedRules.Count > 1)
                {
                    _logger.LogWarning("No rule matched this request; answering with '{Fallback}'.", testCase.Name);
                    foreach (var evaluation in evaluations)
                    {
                        _logger.LogWarning("  {Reason}", evaluation.Describe());
                    }
                }
                else
                {
                    // With a single rule, the one evaluation's differences are logged field by
                    // field; no evaluation counts as no differences.
                    var differences = evaluations.FirstOrDefault()?.Differences ?? new List<ResponderEngine.Mismatch>();
                    if (differences.Count == 0)
                    {
                        _logger.LogInformation("Request matches the expected fields.");
                    }
                    else
                    {
                        _logger.LogWarning("Request differs from '{Name}' on {Count} field(s):", answering.Name, differences.Count);
                        foreach (var mismatch in differences)
                        {
                            _logger.LogWarning("  {Mismatch}", mismatch);
                        }
                    }
                }

                var card = await _resolver.LoadLinkedCardAsync(answering.LinkedCardProfileId);
                // Issuer keys are built only when the linked card has an AC key. A blank PAN
                // sequence number becomes "00", and any ArpcMethod other than "Method2" uses
                // Method1.
                var keys = card == null || string.IsNullOrWhiteSpace(card.AcKey)
                    ? null
                    : new ResponderEngine.IssuerKeys(
                        card.AcKey,
                        card.Pan,
                        string.IsNullOrWhiteSpace(card.PanSeqNo) ? "00" : card.PanSeqNo,
                        card.ArpcMethod == "Method2" ? ArpcBuilder.Method.Method2 : ArpcBuilder.Method.Method1,
                        card.Csu);

                // The response body comes from the answering rule's saved field values and MTI,
                // filled in against the parsed request. The keys and card are used for the ARPC.
                var build = ResponderEngine.BuildResponse(answering.ResponseFieldValuesJson, answering.ResponseMti, request, keys, card);
                var response = build.Message;
                var arpc = build.Arpc;

                if (arpc != null)
                {
                    _logger.LogInformation("ARPC generated: scheme={Scheme} CVN={Cvn} ARC={Arc} ARPC={Arpc} tag91={Tag91}",
                        arpc.Scheme, arpc.Cvn, arpc.Arc, arpc.Arpc, arpc.IssuerAuthenticationData);
                    // A mismatch is only a warning; as the message says, the ARPC is still built
                    // from the ARQC the card sent.
                    if (arpc.ArqcVerified)
                    {
                        _logger.LogInformation("ARQC verified: the card's 9F26 matches.");
                    }
                    else
                    {
                        _logger.LogWarning("ARQC MISMATCH: card sent {Received}, expected {Expected}. The ARPC was still generated from the received value.",
                            arpc.ReceivedArqc, arpc.ExpectedArqc);
                    }
                }
                else if (build.ArpcSkippedReason is string skippedReason)
                {
                    _logger.LogWarning("No ARPC: {Reason}", skippedReason);
                }

                var wire = _isoEngine.Build(response, inboundSpec);
                LogMessageBlock(">>", $"Response for '{answering.Name}'", wire, response, inboundSpec);

                // A server request carries its client id and is answered on that connection. A
                // null id goes back through the client.
                if (clientId != null && _server != null)
                {
                    await _server.SendAsync(clientId, wire);
                }
                else if (_client != null)
                {
                    await _client.SendAsync(wire);
                }
                else
                {
                    _logger.LogError("Nothing to reply on - the connection is gone.");
                    // Without a link to reply on, the responder disarms instead of waiting for
                    // more requests.
                    DisarmResponder("connection lost");
                    return;
                }

                // Only a reply that was sent counts. For example, a count of 2 logs "1 request(s)
                // still to answer" after the first reply and disarms after the second.
                _armedRemaining--;
                if (_armedRemaining <= 0)
                {
                    DisarmResponder("all requests answered");
                }
                else
                {
                    _logger.LogInformation("{Remaining} request(s) still to answer.", _armedRemaining);
                }
            }
            catch (Exception ex)
            {
                // Any parse, build or send failure ends the listening session, rather than leaving
                // it armed with a count that is no longer accurate.
                _logger.LogError(ex, "Failed to answer the request.");
                DisarmResponder("error while responding");
            }
        }
    }
}
