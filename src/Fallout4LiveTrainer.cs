/*
 * Runs a desktop window that sends one request at a time to a running game through a bridge
 * exchange, and reports each result in a status box or a message box. A button click takes a lease
 * from the shared ClientRequestPolicy on the UI thread. The work then runs on a worker thread, and
 * only a lease that is still current and inside its ten-second window may publish. A change first
 * passes RecoveryGate, is written to a journal record before it is sent, and that record is
 * archived only when the reply resolves it. Otherwise it stays listed under Recovery until its
 * result is looked up or acknowledged. The same file holds an offline catalogue browser, the lease
 * and conflict-scope classes, and self-checks that drive them with a fake clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GarvoVio {
/// <summary>
/// The desktop trainer window. It starts passive: a hidden start stays hidden, a background start
/// never takes activation, and nothing is sent to the game until a control asks for it.
/// </summary>
internal sealed class LiveTrainerForm : Form {
    /// <summary>
    /// Work run on the worker thread. It receives the game identity read there, an exchange bound
    /// to that game, and the lease that owns the request. The returned string is what Publish
    /// reports.
    /// </summary>
    internal delegate string GameWork(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, ClientOperationLease lease);
    /// <summary>
    /// Used as the scope key when the frame button starts a request, and as the request key inside
    /// SpawnFrame, so both name the same action.
    /// </summary>
    internal const string FrameKey = "Fallout4.esm|0002079e";
    private readonly StartupOptions options;
    private readonly OverlayHotkeyRegistration hotkey;
    private readonly TextBox status = new TextBox();
    private readonly TabControl sections = new TabControl();
    private readonly ComboBox items = new ComboBox(), families = new ComboBox(), pieces = new ComboBox();
    private readonly NumericUpDown quantity = new NumericUpDown();
    private readonly Label progression = new Label { AutoSize = true };
    private readonly ListBox recovery = new ListBox { Width = 820, Height = 300, HorizontalScrollbar = true };
    private readonly Button special, chartLevel;
    /// <summary>
    /// The only policy instance for the window, so at most one lease is current across every
    /// button, the overlay path and the deadline timer.
    /// </summary>
    private readonly ClientRequestPolicy policy = new ClientRequestPolicy(ClientRequestPolicy.MonotonicMilliseconds);
    /// <summary>
    /// Ticks on the UI thread every 100 ms. An expired lease is noticed on the next tick, not at
    /// its exact deadline.
    /// </summary>
    private readonly System.Windows.Forms.Timer deadlineTimer = new System.Windows.Forms.Timer { Interval = 100 };
    // Written by the worker that read them; ItemBridgeSupport locks its own entries.
    private volatile ItemBridgeSupport support;
    /// <summary>
    /// Set by the Read progression work on the worker thread and read by Publish on the UI thread,
    /// which enables the two progression changes once it is non-null.
    /// </summary>
    private volatile ProgressionSnapshot snapshot;
    /// <summary>
    /// initialShowSuppressed makes a hidden start swallow only the first show. closeRequested
    /// records a close that was deferred behind a running request. overlayShown is true only while
    /// the hotkey has the window over the game.
    /// </summary>
    private bool initialShowSuppressed, closeRequested, overlayShown;
    /// <summary>
    /// Captured when the overlay is shown. StartFromOverlay and the hide path use it to give focus
    /// back to that same game window.
    /// </summary>
    private OverlayTarget overlayTarget;
    internal LiveTrainerForm(StartupOptions startup) {
        options = startup;
        // Only parses the setting here. Registration needs a window handle and happens in
        // OnHandleCreated.
        hotkey = new OverlayHotkeyRegistration(OverlayHotkeySetting.Parse(options.OverlayHotkey));
        Text = "Fallout 4 Live Trainer";
        ClientSize = new Size(900, 680);
        MinimumSize = new Size(760, 560);
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(17, 25, 21);
        ForeColor = Color.FromArgb(224, 238, 224);
        var menu = new MenuStrip();
        var tools = new ToolStripMenuItem("Tools");
        tools.DropDownItems.Add("Choose game folder…", null, delegate { ChooseGameFolder(); });
        // The browser is a separate window owned by this one and needs no game connection.
        tools.DropDownItems.Add("Browse installed catalogue…", null, delegate { new OfflineCatalogBrowser().Show(this); });
        menu.Items.Add(tools);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(12) };
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 150F));
        sections.Dock = DockStyle.Fill;
        panel.Controls.Add(sections, 0, 0);
        status.Dock = DockStyle.Fill;
        status.Multiline = true;
        status.ReadOnly = true;
        status.ScrollBars = ScrollBars.Vertical;
        status.BackColor = BackColor;
        status.ForeColor = ForeColor;
        panel.Controls.Add(status, 0, 1);
        Controls.Add(panel);
        Controls.Add(menu);
        MainMenuStrip = menu;

        FlowLayoutPanel connection = Section("Connection");
        // Passes desktop as true, so the probe result also appears in a message box when the
        // window is not an overlay.
        connection.Controls.Add(GameButton("Check connection", delegate { Start("ping", "capabilities", CheckConnectionWork, true); }));

        FlowLayoutPanel itemSection = Section("Items");
        items.DropDownStyle = ComboBoxStyle.DropDownList;
        items.Width = 260;
        items.Items.AddRange(Catalog.Items);
        // Attached before SelectedIndex is first set, so that first selection already bounds the
        // quantity for the chosen item.
        items.SelectedIndexChanged += delegate { BoundQuantity(); };
        // Together with BoundQuantity, this keeps the amount within one and the catalogue maximum.
        // An item with no maximum is held at exactly one.
        quantity.Minimum = 1;
        itemSection.Controls.Add(items);
        itemSection.Controls.Add(quantity);
        itemSection.Controls.Add(GameButton("Read count", delegate {
            CatalogItem item = (CatalogItem)items.SelectedItem;
            // The field is copied into a local, ReadCount may replace it through the ref, and the
            // result is written back. The cache therefore survives a count made before any
            // connection check.
            Start("count", item.Key, delegate(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, ClientOperationLease lease) {
                ItemBridgeSupport cache = support;
                string result = ReadCount(game, exchange, item, ref cache);
                support = cache;
                return result;
            }, true);
        }));
        itemSection.Controls.Add(GameButton("Add", delegate {
            // Item and amount are read on the UI thread at click time. Changing the selection
            // while the request runs does not change what is sent.
            CatalogItem item = (CatalogItem)items.SelectedItem;
            int amount = (int)quantity.Value;
            // The support field is read inside the lambda, so the worker sees whatever the latest
            // connection check or count stored.
            Start("add", item.Key, (game, exchange, lease) => AddItem(game, exchange, policy, lease, item, amount, support), true);
        }));
        items.SelectedIndex = 0;
        if (options.SelectedItemKey != null) {
            int index = Array.FindIndex(Catalog.Items, item => item.Key == options.SelectedItemKey);
            // Setting the index first fires BoundQuantity, so the preset quantity is applied
            // against that item's maximum.
            if (index >= 0) { items.SelectedIndex = index; quantity.Value = options.SelectedQuantity.Value; }
            else Report("The selected catalogue key is not one of the trainer's items: " + options.SelectedItemKey);
        }

        FlowLayoutPanel armor = Section("Power armor");
        families.DropDownStyle = pieces.DropDownStyle = ComboBoxStyle.DropDownList;
        families.Width = 160;
        pieces.Width = 220;
        families.Items.AddRange(Catalog.ArmorSets);
        families.SelectedIndexChanged += delegate {
            // Each family change rebuilds the piece list and selects its first piece, so a piece
            // is always selected while the family list has a selection.
            pieces.Items.Clear();
            pieces.Items.AddRange(((CatalogSet)families.SelectedItem).Pieces);
            pieces.SelectedIndex = 0;
        };
        families.SelectedIndex = 0;
        if (options.SelectedArmorFamily != null) {
            families.SelectedIndex = Array.FindIndex(Catalog.ArmorSets, set => set.Name == options.SelectedArmorFamily);
            // The piece match ignores case. If several pieces match, the last one stays selected.
            foreach (CatalogItem piece in pieces.Items) {
                if (string.Equals(piece.Key, options.SelectedArmorPiece, StringComparison.OrdinalIgnoreCase)) pieces.SelectedItem = piece;
            }
        }
        armor.Controls.Add(families);
        armor.Controls.Add(pieces);
        armor.Controls.Add(GameButton("Restore piece", delegate {
            CatalogItem piece = (CatalogItem)pieces.SelectedItem;
            // A piece restore is an ordinary add of one unit, with the same support check and
            // journal as the Items tab.
            Start("add", piece.Key, (game, exchange, lease) => AddItem(game, exchange, policy, lease, piece, 1, support), true);
        }));
        armor.Controls.Add(GameButton("Spawn frame", delegate { Start("spawn_frame", FrameKey, (game, exchange, lease) => SpawnFrame(game, exchange, policy, lease), true); }));
        // The order 1, 0, 2 sets the button order to enable, restore, read. Each delegate keeps
        // its own copy of the mode.
        foreach (int mode in new[] { 1, 0, 2 }) {
            int fuelMode = mode;
            armor.Controls.Add(GameButton(mode == 1 ? "Enable fuel" : mode == 0 ? "Restore fuel" : "Read fuel", delegate {
                Start("fuel", "fuel", (game, exchange, lease) => Fuel(game, exchange, policy, lease, fuelMode), true);
            }));
        }

        FlowLayoutPanel health = Section("Health, ammo and carry");
        foreach (bool on in new[] { true, false }) {
            // Both buttons share the scope "godmode", so on and off conflict with each other under
            // ActionScope.
            bool enable = on;
            health.Controls.Add(GameButton(on ? "God mode on" : "God mode off", delegate {
                Start("godmode", "godmode", (game, exchange, lease) => GodMode(game, exchange, policy, lease, enable), true);
            }));
        }

        FlowLayoutPanel progress = Section("Progression");
        progress.Controls.Add(GameButton("Read progression", delegate {
            // Stores the parsed snapshot even before publishing. Publish then turns the two
            // progression buttons on and fills the label.
            Start("progression_status", "progression_status", delegate(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, ClientOperationLease lease) {
                ProgressionSnapshot read;
                string result = ReadProgression(exchange, out read);
                snapshot = read;
                return result;
            }, true);
        }));
        special = GameButton("SPECIAL to 10", delegate { Start("special_to10", "special_to10", (game, exchange, lease) => SpecialTo10(game, exchange, policy, lease), true); });
        chartLevel = GameButton("Reach chart level", delegate { Start("reach_chart_level", "reach_chart_level", (game, exchange, lease) => ReachChartLevel(game, exchange, policy, lease), true); });
        // Both changes are offered only once a progression snapshot has been read.
        special.Enabled = chartLevel.Enabled = false;
        progress.Controls.Add(special);
        progress.Controls.Add(chartLevel);
        progress.Controls.Add(GameButton("Master locks", delegate { Start("master_locks", "master_locks", (game, exchange, lease) => MasterLocks(game, exchange, policy, lease), true); }));
        // Breaks the flow after Master locks, so the progression label starts on its own line
        // below the buttons.
        progress.SetFlowBreak(progress.Controls[progress.Controls.Count - 1], true);
        progress.Controls.Add(progression);

        FlowLayoutPanel recoverySection = Section("Recovery");
        recoverySection.Controls.Add(recovery);
        recoverySection.Controls.Add(GameButton("Look up original result", delegate {
            var item = recovery.SelectedItem as RecoveryItem;
            // Information and warning rows carry no record, so a look-up is refused for them.
            if (item == null || item.Record == null) { Report("Choose a preserved record first."); return; }
            // The scope key is the record's request id, so two look-ups of the same record
            // conflict while different records do not.
            Start("result", item.Record.RequestId.ToString("D"), (game, exchange, lease) => LookUpOriginal(game, exchange, item.Record), true);
        }));
        recoverySection.Controls.Add(GameButton("Acknowledge after inspection", delegate { AcknowledgeSelected(); }));
        // Fills the Recovery list at start-up, so records kept from an earlier run are visible
        // before any request is made.
        ListRecords();

        // Later assignments win. With several options set, health beats power armor, which beats
        // recovery.
        if (options.RecoverLastResult) sections.SelectedTab = recoverySection.Parent as TabPage;
        if (options.PowerArmor) sections.SelectedTab = armor.Parent as TabPage;
        if (options.HealthAmmoCarry) sections.SelectedTab = health.Parent as TabPage;
        // A deadline is enforced on the UI thread even while the worker still waits on the game.
        deadlineTimer.Tick += delegate {
            // Returns the lease only on the tick that retires it. Later ticks get null until
            // another request expires.
            ClientOperationLease expired = policy.ExpireCurrent();
            if (expired == null) return;
            if (expired.DeadlineAction != null) expired.DeadlineAction();
            // After expiry no lease is current, so retrying a deferred close is judged with no
            // running request.
            if (closeRequested) Close();
        };
        deadlineTimer.Start();
        // The start-up check is not a desktop action, so its result stays in the status box.
        if (options.CheckConnection) Shown += delegate { Start("ping", "capabilities", CheckConnectionWork, false); };
        Report("Ready. No game request is sent until a control asks for one.");
    }

    private FlowLayoutPanel Section(string name) {
        // Each tab page holds one flow panel. Callers reach the page through the panel's Parent,
        // as the start-up tab choice does.
        var page = new TabPage(name) { BackColor = BackColor, ForeColor = ForeColor };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        page.Controls.Add(flow);
        sections.TabPages.Add(page);
        return flow;
    }

    private static Button GameButton(string text, EventHandler click) {
        // Black on the system control colour, so buttons stay readable on the dark form.
        var button = new Button { Text = text, AutoSize = true, ForeColor = Color.Black, BackColor = SystemColors.Control };
        button.Click += click;
        return button;
    }

    private string CheckConnectionWork(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, ClientOperationLease lease) {
        ItemBridgeSupport probed;
        // The probe stops once the window is disposed or the lease may no longer send, for example
        // after its deadline passes.
        string result = CheckConnection(game, exchange, () => IsDisposed || !policy.MaySend(lease), out probed);
        // A new probe always replaces the cached support, including support cached earlier by Read
        // count.
        support = probed;
        return result;
    }

    private void BoundQuantity() {
        // The bound is the installed catalogue's; without a catalogue row nothing can be added.
        quantity.Maximum = Math.Max(1, Catalog.MaximumFor(((CatalogItem)items.SelectedItem).Key));
    }

    /// <summary>
    /// One request at a time: the lease is taken here on the UI thread, the work runs on a worker
    /// that carries the lease for the transport budget, and only the owning lease may publish.
    /// </summary>
    private void Start(string verb, string key, GameWork work, bool desktop) {
        // Refuses rather than replacing. policy.Begin would end a current lease as timed out, and
        // the request still running under it would lose its publication.
        if (policy.Current != null) { Report("Another game request is still running; wait for its result."); return; }
        ClientOperationLease lease = policy.Begin(new ActionScope(verb, key));
        // Run by the deadline timer when this lease expires before its result is published.
        lease.DeadlineAction = delegate { Report("Failed to confirm within 10 seconds; result unconfirmed. Any change record is kept; do not repeat the change until its result is verified."); };
        // An overlay request must first hand focus back to the game. A desktop request goes
        // straight to a worker.
        if (overlayShown) StartFromOverlay(lease, work);
        else RunWorker(lease, work, desktop, null);
    }

    /// <summary>
    /// An overlay action first gives foreground back to the game and waits until that is
    /// confirmed and the action's keys are released; a refusal ends it with nothing sent.
    /// </summary>
    private void StartFromOverlay(ClientOperationLease lease, GameWork work) {
        OverlayTarget target = overlayTarget;
        // Read on the UI thread here, because Handle must not be touched from the timer lambdas on
        // another thread.
        IntPtr handle = Handle;
        OverlayFocusReturn request;
        string reason;
        // A refused focus return is published with desktop false, so the reason goes only to the
        // status box and the lease is finished.
        if (!OverlayPlatform.BeginFocusReturn(handle, target, () => policy.MaySend(lease), out request, out reason)) { Publish(lease, reason, false); return; }
        bool confirmed = false;
        // Polls every 50 ms. The confirmed flag persists across ticks, so focus is confirmed once
        // and later ticks only wait for released keys and a foreground game.
        var poll = new System.Windows.Forms.Timer { Interval = 50 };
        poll.Tick += delegate {
            if (!confirmed) {
                FocusReturnProgress progress = OverlayPlatform.PollFocusReturn(handle, request, policy.MaySend(lease), out reason);
                if (progress == FocusReturnProgress.Pending) return;
                if (progress == FocusReturnProgress.Refused) { poll.Dispose(); Publish(lease, reason, false); return; }
                confirmed = true;
            }
            // An ended lease is reported by the deadline timer.
            if (!policy.MaySend(lease)) { poll.Dispose(); return; }
            // Returning here leaves the timer running and retries on the next tick, for as long as
            // the lease may still send.
            if (!OverlayUiPolicy.CanStartWork(OverlayPlatform.AreActionInputsReleased(), OverlayPlatform.IsForegroundGame(target), true)) return;
            poll.Dispose();
            // On the worker, the ready step handshakes and checks that the game or overlay is
            // still in front before the work sends anything.
            RunWorker(lease, work, false, exchange => OverlayReadiness.RequireReady(() => Handshake(exchange),
                () => OverlayPlatform.IsForegroundGameOrOverlay(target, handle), Thread.Sleep));
        };
        poll.Start();
    }

    private void RunWorker(ClientOperationLease lease, GameWork work, bool desktop, Action<Func<BridgeRequest, BridgeReply>> ready) {
        var worker = new Thread(delegate() {
            // A thread-static value, so TransportBudget on this worker clamps each transport wait
            // to this lease's remaining time.
            ClientRequestPolicy.ThreadLease = lease;
            string message;
            try {
                // The game identity is read on the worker for every request, so each request works
                // against the game that is running at that moment.
                GameIdentity game = GameIdentity.Read();
                Func<BridgeRequest, BridgeReply> exchange = request => BridgeTransport.Execute(game, request);
                if (ready != null) ready(exchange);
                message = work(game, exchange, lease);
            } catch (Exception error) {
                // Any failure, including a failed handshake or readiness check, becomes the
                // published message, so the lease is still published or left to the deadline
                // timer.
                message = error.Message;
            }
            // Cleared before handing off. A background thread does not keep the lease on its
            // thread-static slot after the work ends.
            ClientRequestPolicy.ThreadLease = null;
            // Posted back to the UI thread. BeginInvoke throws InvalidOperationException once the
            // window handle is gone, and that case is dropped.
            try { BeginInvoke((Action)delegate { Publish(lease, message, desktop); }); }
            catch (InvalidOperationException) { }
        });
        // Background, so a request still running does not keep the process alive after the window
        // is gone.
        worker.IsBackground = true;
        worker.Start();
    }

    private void Publish(ClientOperationLease lease, string message, bool desktop) {
        // Nothing is reported for a lease that is no longer current or has expired. The deadline
        // timer has already reported that case.
        if (!policy.Publish(lease, delegate { Report(message); })) return;
        // Clears the current lease, so the next button click may start a request.
        policy.Finish(lease);
        special.Enabled = chartLevel.Enabled = snapshot != null;
        if (snapshot != null) progression.Text = Describe(snapshot);
        // Refreshed after every published request, because a change may have saved, retired or
        // archived a journal record.
        ListRecords();
        // The dialog appears only for desktop actions while no overlay is shown and no close is
        // pending.
        if (ClientUiPolicy.ResultVisible(desktop, false, overlayShown, closeRequested)) MessageBox.Show(this, message, Text);
        if (closeRequested) Close();
    }

    // ---- Game actions. Each takes the verified game and its exchange, so tests run them as they are.

    // Capabilities() and Metadata() admit the reply; neither is read before that.
    static BridgeReply Handshake(Func<BridgeRequest, BridgeReply> exchange) {
        // A read request. Mutate calls it again before every change to get the current load epoch.
        return exchange(new BridgeRequest("ping", "capabilities", "0", false));
    }

    internal static string CheckConnection(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, Func<bool> cancelled, out ItemBridgeSupport probed) {
        BridgeReply reply = Handshake(exchange);
        HashSet<string> capabilities = reply.Capabilities();
        Dictionary<string, string> metadata = reply.Metadata();
        // The metadata indexer throws KeyNotFoundException when "runtime" or "protocol" is
        // missing. RunWorker then publishes that message.
        string text = "Connected: runtime " + metadata["runtime"] + ", protocol " + metadata["protocol"] +
            ", load epoch " + LoadEpochPolicy.Parse(metadata) + ".\r\nCapabilities: " + string.Join(", ", capabilities) + ".";
        string reason;
        if (metadata.TryGetValue("catalogue_reason", out reason)) text += "\r\nCatalogue: " + reason;
        // The item probe is told whether the bridge lists a "count" capability, and stops early
        // when the cancel check turns true.
        probed = ItemBridgeSupport.Probe(game, capabilities.Contains("count"), exchange, cancelled);
        return text + "\r\n" + probed.Summary(game);
    }

    internal static string ReadCount(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, CatalogItem item, ref ItemBridgeSupport cache) {
        // A read request, so it is not journaled and not checked by RecoveryGate.
        BridgeReply reply = exchange(new BridgeRequest("count", item.Key, "0", false));
        cache = ItemBridgeSupport.Lazy(game, cache);
        // The reply is remembered even when its count is not verified.
        cache.Remember(item, reply);
        // For example, a verified reply with After 5 reads "<item name>: 5 in inventory.".
        return VerifiedResults.Count(reply) ? item.Name + ": " + reply.After + " in inventory."
            : item.Name + ": count not verified (" + reply.Status + "; " + reply.Detail + ").";
    }

    internal static string AddItem(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, ClientRequestPolicy policy, ClientOperationLease lease, CatalogItem item, int amount, ItemBridgeSupport cache) {
        string note = "";
        // Only items flagged for an updated bridge need the support check. Any other item goes
        // straight to Mutate.
        if (item.NeedsUpdatedBridge) {
            // The support check is repeated right before the change, whatever was cached.
            string blocked = cache == null ? "Check connection to verify ammo support for this game session." : cache.BlockReason(item, game);
            // The cached block reason is shown as a note but does not stop the add. The fresh
            // check below decides.
            if (blocked != null) note = blocked + " ";
            ItemBridgeStatus fresh = ItemBridgeStatus.VerifyFresh(item, exchange);
            // An unsupported item returns before Mutate, so no journal record is written and
            // nothing is sent.
            if (!fresh.Supported) return note + "Not added: " + fresh.Reason;
        }
        // Amount 3 gives the summary "Add 3 × <item name>". Success then needs the reply to verify
        // an add of exactly 3.
        return note + Mutate(game, exchange, policy, lease, "add", item.Key, amount, "Add " + amount + " × " + item.Name, reply => VerifiedResults.Add(reply, amount));
    }

    internal static string SpawnFrame(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, ClientRequestPolicy policy, ClientOperationLease lease) {
        return Mutate(game, exchange, policy, lease, "spawn_frame", FrameKey, 1, "Spawn a power armor frame", VerifiedResults.Frame);
    }

    /// <summary>
    /// Mode 1 enables unlimited fuel, 0 restores normal use, 2 only reads the current mode.
    /// </summary>
    internal static string Fuel(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, ClientRequestPolicy policy, ClientOperationLease lease, int mode) {
        // Modes 1 and 0 are journaled changes. Only mode 2 skips the journal, because it reads
        // without changing anything.
        if (mode != 2) return Mutate(game, exchange, policy, lease, "fuel", "fuel", mode, mode == 1 ? "Enable power armor fuel" : "Restore power armor fuel", reply => VerifiedResults.Fuel(reply, mode));
        BridgeReply read = exchange(new BridgeRequest("fuel", "fuel", "2", false));
        // An After value of 1 is reported as enabled, and any other verified value as normal.
        return VerifiedResults.Fuel(read, 2) ? "Power armor fuel is " + (read.After == 1 ? "enabled." : "normal.")
            : "Fuel state not verified (" + read.Status + "; " + read.Detail + ").";
    }

    internal static string GodMode(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, ClientRequestPolicy policy, ClientOperationLease lease, bool on) {
        // The amount sent is 1 for on and 0 for off. Verification only needs the game's
        // acknowledgement.
        return Mutate(game, exchange, policy, lease, "godmode", "godmode", on ? 1 : 0, on ? "Health, ammo and carry on" : "Health, ammo and carry off", VerifiedResults.GodModeAcknowledged);
    }

    /// <summary>
    /// The four Locksmith ranks are read first; the change is verified against that observation.
    /// </summary>
    internal static string MasterLocks(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, ClientRequestPolicy policy, ClientOperationLease lease) {
        int observed = 0;
        // Builds a bitmask with bit i set when perk i is owned. Owning only the first two gives
        // observed = 1 | 2 = 3.
        for (int bit = 0; bit < Catalog.LockPerks.Length; bit++) {
            BridgeReply owned = exchange(new BridgeRequest("hasperk", Catalog.LockPerks[bit], "0", false));
            // A perk that cannot be read throws before Mutate, so no record is written and no
            // change is sent.
            if (!owned.IsOk) throw new InvalidDataException("Lock perk could not be read: " + owned.Detail);
            if (owned.After == 1) observed |= 1 << bit;
        }
        return Mutate(game, exchange, policy, lease, "master_locks", "master_locks", 1, "Master locks", reply => VerifiedResults.MasterLocks(reply, observed));
    }

    internal static string ReadProgression(Func<BridgeRequest, BridgeReply> exchange, out ProgressionSnapshot read) {
        // The request key equals the verb. The parsed snapshot is handed back to the caller, which
        // stores it for Publish.
        read = ProgressionSnapshot.Parse(exchange(new BridgeRequest("progression_status", "progression_status", "0", false)));
        return Describe(read);
    }

    static string Describe(ProgressionSnapshot read) {
        string[] names = { "S", "P", "E", "C", "I", "A", "L" };
        var values = new List<string>();
        // Each entry is a letter with base and effective values, for example "S 5/6". At least
        // seven entries are read from both arrays.
        for (int i = 0; i < 7; i++) values.Add(names[i] + " " + read.Base[i] + "/" + read.Effective[i]);
        return "Level " + read.Level + "; SPECIAL base/effective " + string.Join(", ", values) + "; missing perk ranks " + read.Missing + ".";
    }

    internal static string SpecialTo10(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, ClientRequestPolicy policy, ClientOperationLease lease) {
        // Sent with amount 1. The verifier comes from ProgressionSnapshot, not VerifiedResults.
        return Mutate(game, exchange, policy, lease, "special_to10", "special_to10", 1, "SPECIAL to 10", ProgressionSnapshot.SpecialVerified);
    }

    internal static string ReachChartLevel(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, ClientRequestPolicy policy, ClientOperationLease lease) {
        // Sent with amount 50, and verified by ProgressionSnapshot.LevelVerified against that
        // target.
        return Mutate(game, exchange, policy, lease, "reach_chart_level", "reach_chart_level", 50, "Reach chart level 50", ProgressionSnapshot.LevelVerified);
    }

    /// <summary>
    /// Every change: a fresh handshake for the load epoch, a journal record saved before sending,
    /// then the record is archived only on proof (applied, proven not run, or never submitted)
    /// and otherwise kept for recovery.
    /// </summary>
    internal static string Mutate(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, ClientRequestPolicy policy, ClientOperationLease lease, string verb, string key, int amount, string summary, Func<BridgeReply, bool> verified) {
        // The gate runs before any handshake, so a refused change sends nothing to the game.
        string refused = RecoveryGate(game, verb, key);
        if (refused != null) return summary + ": refused. " + refused;
        // The epoch comes from a handshake made just before this change and is sent with the
        // request.
        ulong epoch = LoadEpochPolicy.Parse(Handshake(exchange).Metadata());
        // The invariant culture keeps the amount's digits the same whatever the user's locale is.
        var request = new BridgeRequest(Guid.NewGuid(), verb, key, amount.ToString(CultureInfo.InvariantCulture), true, epoch);
        var pending = new PendingResult { RequestId = request.Id, GamePid = game.Pid, GameStartTicks = game.StartTicks, Verb = verb, Key = key, Amount = amount, Summary = summary, LoadEpoch = epoch };
        // The record is saved before the lease check and before sending. A crash after this point
        // leaves it for Recovery.
        pending.SaveScoped();
        // The hash of the saved record file is passed to each not-submitted archive below.
        string hash = InstalledCatalogIndex.Hash(File.ReadAllBytes(pending.RecordPath));
        if (!policy.MaySend(lease)) {
            // A deadline that passes before sending proves nothing was submitted, so the record is
            // archived instead of kept.
            pending.ArchiveNotSubmitted("local_pre_transport", "The request deadline passed before sending.", hash);
            return summary + ": not sent; the request deadline passed first.";
        }
        BridgeReply reply;
        try {
            reply = exchange(request);
        } catch (BridgeNotSubmittedException error) {
            pending.ArchiveNotSubmitted("transport_before_write", error.Message, hash);
            return summary + ": not sent. " + error.Message;
        } catch (ResultUnknownException error) {
            // The outcome is unknown, so the record stays active and RecoveryGate may refuse later
            // changes.
            return summary + ": " + error.Message + " The change record is kept for recovery.";
        }
        // A lease that may no longer publish keeps the record even when the reply would resolve
        // it.
        if (!policy.MayPublish(lease) || !pending.Resolved(reply))
            return summary + ": result not verified (" + reply.Status + "; " + reply.Detail + "). The change record is kept; do not repeat this change until its result is verified.";
        // Archived before the verifier runs. A resolved reply that the verifier rejects is
        // reported as proven not executed.
        pending.ArchiveResolved(reply);
        return verified(reply) ? summary + ": done (before " + (reply.Before.HasValue ? reply.Before.ToString() : "-") + ", after " + (reply.After.HasValue ? reply.After.ToString() : "-") + ")."
            : summary + ": proven not executed (" + reply.Detail + ").";
    }

    // ---- Recovery of unconfirmed results.

    /// <summary>
    /// The preserved records: active ones (the legacy fixed slot and each per-request file) and
    /// prior ones (from game sessions that ended). A record that cannot be read is a warning that
    /// names it; nothing is moved then.
    /// </summary>
    internal sealed class RecoveryRecords {
        /// <summary>
        /// Active holds records of the current or unfinished session. Prior holds records that were
        /// retired from sessions that ended.
        /// </summary>
        internal readonly List<PendingResult> Active = new List<PendingResult>(), Prior = new List<PendingResult>();
        /// <summary>
        /// When set, the lists may hold only the records read before the failure, and callers must
        /// check it first.
        /// </summary>
        internal string Warning;
    }

    internal sealed class RecoveryItem {
        /// <summary>
        /// Null for the information and warning rows that ListRecords adds.
        /// </summary>
        internal PendingResult Record;
        /// <summary>
        /// Chooses which archive call Acknowledge makes.
        /// </summary>
        internal bool Prior;
        internal string Text;
        /// <summary>
        /// ListBox shows each entry through ToString, so this text is the visible row.
        /// </summary>
        public override string ToString() { return Text; }
    }

    internal static RecoveryRecords ReadRecords() {
        var records = new RecoveryRecords();
        string current = null;
        try {
            var active = new List<string>(PendingResult.ActiveFiles());
            // The legacy fixed slot goes first in each list, ahead of the per-request files.
            if (File.Exists(PendingResult.FilePath)) active.Insert(0, PendingResult.FilePath);
            var prior = new List<string>(PendingResult.AdditionalPriorFiles());
            if (File.Exists(PendingResult.PreviousFilePath)) prior.Insert(0, PendingResult.PreviousFilePath);
            foreach (string file in active) {
                // Tracks the file being read, so the warning names the record that failed.
                current = file;
                records.Active.Add(ReadRecord(file));
            }
            foreach (string file in prior) {
                current = file;
                records.Prior.Add(ReadRecord(file));
            }
        } catch (Exception error) {
            // Any failure, while listing or parsing, becomes a warning and nothing is moved.
            // RecoveryGate then refuses every change.
            records.Warning = "Recovery warning: " + (current ?? "the record listing") + ": " + error.Message + " Nothing was moved; every change is refused until this is dealt with by hand.";
        }
        return records;
    }

    static PendingResult ReadRecord(string file) {
        PendingResult record = PendingResult.Parse(File.ReadAllText(file));
        // Remembered so that later archive or retire calls work on the file this record came from.
        record.StoragePath = file;
        return record;
    }

    /// <summary>
    /// Runs before every change with the verified current game. Active records of ended sessions
    /// are retired first; then every preserved record must allow the change. Null means allowed.
    /// </summary>
    internal static string RecoveryGate(GameIdentity current, string verb, string key) {
        RecoveryRecords records = ReadRecords();
        // An unreadable record refuses every change, because its state cannot be checked.
        if (records.Warning != null) return records.Warning;
        // Iterates a copy, because retired records are moved from Active to Prior inside the loop.
        foreach (PendingResult active in records.Active.ToArray()) {
            bool ended = active.CanAcknowledge();
            if (!active.CanRetireTo(current, ended)) continue;
            // The first retirement takes the previous-session slot while it is free. Later ones go
            // to the additional prior files.
            if (!File.Exists(PendingResult.PreviousFilePath)) active.RetireToPreviousSession(current);
            else active.RetireToAdditionalPrior(current, ended);
            records.Active.Remove(active);
            records.Prior.Add(active);
        }
        bool activePending = records.Active.Count > 0;
        var priors = new List<PendingResult>(records.Prior);
        // A null entry makes AllowsMutation run once even with no prior records, so active records
        // alone can still refuse.
        if (priors.Count == 0) priors.Add(null);
        foreach (PendingResult prior in priors) {
            if (PendingResult.AllowsMutation(activePending, false, prior, current, prior != null && prior.CanAcknowledge(), verb, key)) continue;
            // When active records are pending, the first of them is named. Otherwise the refusing
            // prior record is named.
            PendingResult blocking = activePending ? records.Active[0] : prior;
            return "An earlier change is unconfirmed: " + blocking.Summary + ". Look up its result or acknowledge it in Recovery first.";
        }
        return null;
    }

    /// <summary>
    /// A read-only result lookup by the original request id, for a record of the current session.
    /// </summary>
    internal static string LookUpOriginal(GameIdentity game, Func<BridgeRequest, BridgeReply> exchange, PendingResult record) {
        // The process id and start ticks must both match. A restarted game has a new pair, even
        // with the same process id.
        if (record.GamePid != game.Pid || record.GameStartTicks != game.StartTicks)
            return record.Summary + ": its game session has ended, so its result cannot be looked up; acknowledge it after inspecting the game.";
        // A read-only request keyed by the original request id. It never repeats the change.
        BridgeReply reply = exchange(new BridgeRequest("result", record.RequestId.ToString("D"), "0", false));
        if (!record.Resolved(reply)) return record.Summary + ": result still unconfirmed (" + reply.Status + "; " + reply.Detail + "). The record is kept.";
        record.ArchiveResolved(reply);
        // An epoch-not-executed reply counts as proof only for a record that carried a load epoch.
        bool notRun = VerifiedResults.ProvenNotQueued(reply) || (record.LoadEpoch.HasValue && VerifiedResults.EpochNotExecuted(reply));
        return record.Summary + (notRun ? ": proven not executed (" + reply.Detail + ")." : ": was applied (before " + reply.Before + ", after " + reply.After + ").") + " The record is archived.";
    }

    internal static string Acknowledge(PendingResult record, bool prior) {
        // Only a record of an ended session may be acknowledged. A running session can still
        // answer a result look-up.
        if (!record.CanAcknowledge()) return record.Summary + ": its game session is still running; look up its result instead.";
        // Prior and active records are archived through different calls, since they are stored in
        // different places.
        if (prior) record.ArchivePriorAfterInspection();
        else record.ArchiveAfterInspection();
        return record.Summary + ": acknowledged after inspection and archived.";
    }

    private void ListRecords() {
        RecoveryRecords records = ReadRecords();
        recovery.Items.Clear();
        // The warning becomes the only row, with no record, so both Recovery buttons refuse it.
        if (records.Warning != null) { recovery.Items.Add(new RecoveryItem { Text = records.Warning }); Report(records.Warning); return; }
        foreach (PendingResult record in records.Active) recovery.Items.Add(Item(record, false));
        foreach (PendingResult record in records.Prior) recovery.Items.Add(Item(record, true));
        // The placeholder row has no record either, so the buttons refuse it.
        if (recovery.Items.Count == 0) recovery.Items.Add(new RecoveryItem { Text = "No unconfirmed results are preserved." });
    }

    static RecoveryItem Item(PendingResult record, bool prior) {
        return new RecoveryItem { Record = record, Prior = prior, Text = record.Summary + " · " + record.Verb + " " + record.Key + " × " + record.Amount +
            " · " + (record.CanAcknowledge() ? "earlier game session" : "same game session") };
    }

    private void AcknowledgeSelected() {
        var item = recovery.SelectedItem as RecoveryItem;
        if (item == null || item.Record == null) { Report("Choose a preserved record first."); return; }
        // Anything but Yes leaves the record untouched.
        if (MessageBox.Show(this, "Have you inspected the game to see whether \"" + item.Record.Summary + "\" was applied?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // Archive failures are reported, and the list is still re-read below.
        try { Report(Acknowledge(item.Record, item.Prior)); }
        catch (Exception error) { Report(error.Message); }
        ListRecords();
    }

    /// <summary>
    /// Appends a line to the status box; any thread may call it.
    /// </summary>
    internal void Report(string message) {
        // From another thread, the call re-posts itself to the UI thread without waiting.
        if (InvokeRequired) { BeginInvoke((Action<string>)Report, message); return; }
        status.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
    }

    internal void ShowNormalPanelFromShortcut() {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // Show goes through SetVisibleCore, so a hidden start that has already been suppressed
        // does not hide this later show.
        Show();
        // The verified game keeps foreground; the panel then only shows behind it.
        OverlayTarget target;
        string reason;
        bool gameForeground = OverlayPlatform.TryGetTarget(out target, out reason) && OverlayPlatform.IsForegroundGame(target);
        // The activation decision gets whether the game is not in front, so activation can be
        // withheld while the game has foreground.
        if (OverlayUiPolicy.MayActivate(true, !gameForeground)) Activate();
    }

    /// <summary>
    /// A background start or an overlay show never takes activation from the current window.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return options.Background || overlayShown; } }

    protected override void SetVisibleCore(bool value) {
        // Suppression applies to the first show of a hidden start, and the flag keeps later shows
        // from being suppressed.
        if (OverlayUiPolicy.SuppressInitialVisibility(options.StartHidden, value, initialShowSuppressed)) {
            initialShowSuppressed = true;
            // The handle is still needed for the hotkey and the second-start signal.
            if (!IsHandleCreated) CreateHandle();
            value = false;
        }
        bool changed = value != Visible;
        base.SetVisibleCore(value);
        // The status file is rewritten only when visibility actually changes and a handle exists.
        if (changed && IsHandleCreated) WriteRuntimeStatus();
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // user32 is not there off Windows; the hotkey then counts as not registered.
        try { hotkey.Attach(Handle); }
        catch (EntryPointNotFoundException) { }
        // Written once the handle exists, so the file reports whether the hotkey registered.
        WriteRuntimeStatus();
    }

    protected override void OnHandleDestroyed(EventArgs e) {
        hotkey.Detach();
        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message m) {
        // Only this window's hotkey id is consumed. Every other message goes to the base window
        // procedure.
        if (m.Msg == OverlayHotkeyRegistration.Message && m.WParam.ToInt32() == OverlayHotkeyRegistration.Id) {
            OverlayHotkeyPressed();
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// The hotkey shows the trainer over the verified game without taking focus, and hides it
    /// again with focus given back to the game.
    /// </summary>
    internal void OverlayHotkeyPressed() {
        string reason;
        if (overlayShown) {
            // The flag is cleared before Hide, so ShowWithoutActivation and the result dialog see
            // the window as a normal window again.
            overlayShown = false;
            Hide();
            if (!OverlayPlatform.GuardedTryReturnFocus(Handle, overlayTarget, out reason)) Report(reason);
            return;
        }
        OverlayTarget target;
        if (!OverlayPlatform.TryGetTarget(out target, out reason)) { Report("Overlay not shown: " + reason); return; }
        try {
            // Bounds are planned before any state changes, so a failure here leaves the overlay
            // hidden and unchanged.
            Rectangle bounds = OverlayPlatform.PlanBounds(target, OverlayPlatform.GetOverlayDpi(Handle));
            overlayTarget = target;
            // Set before Show, so ShowWithoutActivation returns true and showing the overlay does
            // not take focus from the game.
            overlayShown = true;
            Show();
            OverlayPlatform.PlaceWithoutActivation(Handle, bounds);
            Report(target.Describe());
        } catch (Exception error) {
            // Any failure while placing the window undoes the overlay state, so later requests
            // take the desktop path.
            overlayShown = false;
            Hide();
            Report("Overlay not shown: " + error.Message);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // A running request owns its journal record until it ends; the window closes after it.
        if (OverlayUiPolicy.DeferExit(policy.Current != null, false)) {
            e.Cancel = true;
            closeRequested = true;
            Report("A game request is still running; the trainer closes when it ends.");
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        // Disposed only when the form has fully closed, after any deferred close has gone through.
        hotkey.Dispose();
        base.OnFormClosed(e);
    }

    private void WriteRuntimeStatus() {
        try {
            using (Process self = Process.GetCurrentProcess()) {
                // The file sits next to the executable and holds the process id and UTC start
                // ticks, the hotkey setting and registration state, the hidden-start flag and the
                // current visibility.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "overlay-runtime-status.json"),
                    OverlayRuntimeStatus.Serialize(self.Id, self.StartTime.ToUniversalTime().Ticks, options.OverlayHotkey,
                        hotkey.Registered, hotkey.Error, options.StartHidden, Visible));
            }
        } catch (Exception error) {
            // A failed write is reported only, and the window keeps working.
            Report("Overlay runtime status could not be written: " + error.Message);
        }
    }

    private void ChooseGameFolder() {
        // The dialog opens at the currently resolved folder.
        using (var dialog = new FolderBrowserDialog { Description = "Choose the Fallout 4 folder (the one holding Fallout4.exe).", SelectedPath = GameFolder.Resolve() }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try {
                GameFolder.Save(dialog.SelectedPath);
                // Resolves again after saving, so the report shows the folder that will actually
                // be used.
                Report("Game folder: " + GameFolder.Resolve());
            } catch (Exception error) {
                Report("The game folder could not be saved: " + error.Message);
            }
        }
    }
}

internal sealed class OfflineCatalogBrowser : Form {
    /// <summary>
    /// Read once when the window is created. Null means the catalogue failed to load, and Search
    /// then shows the load error.
    /// </summary>
    private readonly InstalledCatalogIndex index = InstalledCatalog.Current;
    private readonly TextBox query = new TextBox();
    private readonly TextBox details = new TextBox();
    private readonly ComboBox types = new ComboBox();
    private readonly ComboBox plugins = new ComboBox();
    private readonly ListView rows = new ListView();
    private readonly Label totals = new Label();
    private readonly System.Windows.Forms.Timer searchTimer = new System.Windows.Forms.Timer();
    private readonly Button previous = new Button();
    private readonly Button next = new Button();
    /// <summary>
    /// Zero-based. The footer shows page + 1.
    /// </summary>
    private int page;
    internal OfflineCatalogBrowser() {
        Text = "Fallout 4 · Offline installed-item catalogue";
        ClientSize = new Size(1060, 720);
        MinimumSize = new Size(800, 580);
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(17, 25, 21);
        ForeColor = Color.FromArgb(224, 238, 224);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(18) };
        Controls.Add(panel);
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 126F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        var heading = new Label {
            Text = "Search names, editor IDs or plugin|local keys. Inventory and quest-related base forms are included.\nOffline browser: gameplay grants require the matching staged in-game menu and backend.",
            Dock = DockStyle.Fill,
            AutoSize = false
        };
        panel.Controls.Add(heading, 0, 0);
        var filters = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
        panel.Controls.Add(filters, 0, 1);
        query.Dock = DockStyle.Fill;
        query.MaxLength = 128;
        filters.Controls.Add(query, 0, 0);
        types.Dock = DockStyle.Fill;
        types.DropDownStyle = ComboBoxStyle.DropDownList;
        plugins.Dock = DockStyle.Fill;
        plugins.DropDownStyle = ComboBoxStyle.DropDownList;
        filters.Controls.Add(types, 1, 0);
        filters.Controls.Add(plugins, 2, 0);
        // Index 0 of both lists means no filter. Search adds a filter term only for a higher
        // index.
        types.Items.Add("All categories");
        plugins.Items.Add("All source plugins");
        var categories = new SortedSet<string>();
        // Plugin names are merged without regard to case, and both the origin and the winning
        // source plugin of each entry are listed.
        var pluginNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (index != null) foreach (InstalledCatalogEntry entry in index.Entries) {
            categories.Add(entry.Signature);
            pluginNames.Add(entry.OriginPlugin);
            pluginNames.Add(entry.SourcePlugin);
        }
        foreach (string category in categories) types.Items.Add(category);
        foreach (string source in pluginNames) plugins.Items.Add(source);
        // Set before the change handlers are attached, so no search runs until the explicit call
        // at the end.
        types.SelectedIndex = 0;
        plugins.SelectedIndex = 0;
        rows.Dock = DockStyle.Fill;
        rows.View = View.Details;
        rows.FullRowSelect = true;
        rows.MultiSelect = false;
        rows.HideSelection = false;
        rows.Columns.Add("Name / unnamed editor ID", 290);
        rows.Columns.Add("Type", 60);
        rows.Columns.Add("Winning source", 210);
        rows.Columns.Add("Stable form key", 275);
        rows.Columns.Add("Grant policy", 130);
        rows.BackColor = Color.FromArgb(25, 38, 31);
        rows.ForeColor = ForeColor;
        panel.Controls.Add(rows, 0, 2);
        details.Dock = DockStyle.Fill;
        details.Multiline = true;
        details.ReadOnly = true;
        details.ScrollBars = ScrollBars.Vertical;
        details.BackColor = BackColor;
        details.ForeColor = ForeColor;
        panel.Controls.Add(details, 0, 3);
        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill };
        previous.Text = "Previous";
        next.Text = "Next";
        totals.AutoSize = true;
        totals.Padding = new Padding(12, 5, 0, 0);
        footer.Controls.Add(previous); footer.Controls.Add(next); footer.Controls.Add(totals);
        panel.Controls.Add(footer, 0, 4);
        searchTimer.Interval = 200;
        // Debounce. Each keystroke restarts the 200 ms timer, so typing runs one search after the
        // pause, from the first page.
        searchTimer.Tick += delegate { searchTimer.Stop(); page = 0; Search(); };
        query.TextChanged += delegate { searchTimer.Stop(); searchTimer.Start(); };
        // A new category or plugin filter always starts again from the first page.
        types.SelectedIndexChanged += delegate { page = 0; Search(); };
        plugins.SelectedIndexChanged += delegate { page = 0; Search(); };
        previous.Click += delegate { if (page > 0) { page--; Search(); } };
        // Next only moves the page. Search pulls a page past the end back to the last page.
        next.Click += delegate { page++; Search(); };
        rows.SelectedIndexChanged += delegate { ShowSelection(); };
        FormClosed += delegate { searchTimer.Stop(); searchTimer.Dispose(); };
        Search();
    }
    void Search() {
        rows.Items.Clear();
        // With no index there is nothing to page through, so both paging buttons are turned off.
        if (index == null) { details.Text = InstalledCatalog.LoadError; previous.Enabled = false; next.Enabled = false; return; }
        try {
            // The filter terms are appended to the free text. Query "abc" with category X and
            // plugin P gives: abc type:X plugin:"P".
            string filter = query.Text;
            if (types.SelectedIndex > 0) filter += " type:" + types.SelectedItem;
            if (plugins.SelectedIndex > 0) filter += " plugin:\"" + plugins.SelectedItem + "\"";
            int matches;
            List<InstalledCatalogEntry> found = index.Search(filter, page, out matches);
            // A page past the end, for example after a narrower filter, jumps back to the last
            // page of PageSize (40) rows, the size the Next check uses too: 85 matches gives page
            // (85-1)/40 = 2, and 0 matches gives Math.Max(0, -1/40) = 0.
            if (found.Count == 0 && page > 0) { page = Math.Max(0, (matches - 1) / InstalledCatalogIndex.PageSize); found = index.Search(filter, page, out matches); }
            // Batches the row inserts, so the list redraws once.
            rows.BeginUpdate();
            foreach (InstalledCatalogEntry entry in found) {
                var item = new ListViewItem(new string[] {
                    entry.DisplayName, entry.Signature, entry.SourcePlugin, entry.Key,
                    entry.InventoryAddable ? "Eligible, bounded" : (entry.InventoryType ? "Advanced / unsupported" : "Noninventory")
                });
                // The entry is stored on the row, so ShowSelection can read it back without
                // searching again.
                item.Tag = entry;
                rows.Items.Add(item);
            }
            rows.EndUpdate();
            totals.Text = matches.ToString("N0") + " results · page " + (page + 1) + " · zero game queries";
            previous.Enabled = page > 0;
            // With 85 matches, page 1 gives 2 × 40 = 80 < 85, so Next is on. Page 2 gives 120, so
            // it is off.
            next.Enabled = (page + 1) * InstalledCatalogIndex.PageSize < matches;
            // Selecting the first row fills the details box through ShowSelection.
            if (rows.Items.Count > 0) rows.Items[0].Selected = true; else details.Text = "No matching base forms.";
        } catch (Exception error) {
            // Search errors are shown in the details box and leave the list empty.
            details.Text = error.Message;
        }
    }
    void ShowSelection() {
        // SelectedIndexChanged also fires when the selection is cleared, so anything but exactly
        // one selected row is ignored.
        if (rows.SelectedItems.Count != 1) return;
        var entry = (InstalledCatalogEntry)rows.SelectedItems[0].Tag;
        // An eligible entry shows its per-request maximum. Any other entry shows the reason its
        // grant is blocked.
        details.Text = entry.DisplayName + "\r\n" + entry.Key + " · " + entry.EditorId + "\r\nOrigin: " + entry.OriginPlugin + " · winning source: " + entry.SourcePlugin + " · " + (entry.Light ? "light-header namespace" : "normal-header namespace") + " · " + (entry.Active ? "active" : "disabled") + "\r\n" + (entry.InventoryAddable ? "Grant eligible after runtime preflight; per-request maximum " + entry.Maximum : entry.GrantBlockReason) + "\r\nQuest status: " + entry.QuestStatus + ". A copied base form does not complete a quest; item scripts may run. Legendary/reference-specific instances are not exhaustively enumerated.";
    }
}
internal static class ClientUiPolicy {
    internal static bool ResultVisible(bool desktopAction, bool guardianStartup, bool overlay, bool closing) {
        // A result dialog appears only for a desktop action while the overlay is hidden and the
        // window is not closing.
        return desktopAction && !overlay && !closing;
    }
}

internal sealed class ActionScope {
    internal readonly string Verb, Key;
    /// <summary>
    /// Null verb or key become empty strings, so the comparisons below never see null.
    /// </summary>
    internal ActionScope(string verb, string key) { Verb = verb ?? ""; Key = key ?? ""; }
    /// <summary>
    /// Any verb in this list, or in the professional "progression" domain, conflicts with every
    /// other progression verb.
    /// </summary>
    static bool Progression(string verb) { return verb.Equals("master_locks", StringComparison.OrdinalIgnoreCase) || verb.Equals("special_to10", StringComparison.OrdinalIgnoreCase) || verb.Equals("reach_chart_level", StringComparison.OrdinalIgnoreCase) || verb.Equals("perk_points_topup", StringComparison.OrdinalIgnoreCase) || verb.Equals("points_for_missing", StringComparison.OrdinalIgnoreCase) || ProfessionalActions.ConflictDomain(verb) == "progression"; }
    /// <summary>
    /// The professional domain is tried first, and the settlement domain is used only when it gives
    /// none.
    /// </summary>
    static string Domain(string verb) { return ProfessionalActions.ConflictDomain(verb) ?? SettlementActions.ConflictDomain(verb); }
    internal bool ConflictsWith(ActionScope other) {
        if (other == null) return false;
        var domain = Domain(Verb); var otherDomain = Domain(other.Verb);
        // Scopes conflict when both are progression verbs, when both share a non-null domain, or
        // when verb and key both match without regard to case. "add"/"A|1" conflicts with
        // "ADD"/"a|1" but not with "add"/"A|2".
        return (Progression(Verb) && Progression(other.Verb)) || (domain != null && domain == otherDomain) || (string.Equals(Verb, other.Verb, StringComparison.OrdinalIgnoreCase) && string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase));
    }
}

internal sealed class ClientOperationLease {
    internal readonly ActionScope Scope; internal readonly long StartedMilliseconds, DeadlineMilliseconds; internal readonly Guid Id = Guid.NewGuid();
    readonly Func<long> clock; volatile bool ended, expired; internal Action DeadlineAction; internal bool ShowStatus;
    internal ClientOperationLease(ActionScope scope, Func<long> now, long? absoluteDeadline = null) {
        Scope = scope; clock = now; StartedMilliseconds = now();
        // The deadline is ten seconds after the start, held at long.MaxValue rather than
        // overflowing. Starting at 500 gives 10500.
        long ends = StartedMilliseconds > long.MaxValue - 10000L ? long.MaxValue : StartedMilliseconds + 10000L;
        // An absolute deadline can only bring the end earlier, never later.
        DeadlineMilliseconds = absoluteDeadline.HasValue ? Math.Min(ends, absoluteDeadline.Value) : ends;
    }
    /// <summary>
    /// A clock that reads before the start also counts as expired, as does any time at or past the
    /// deadline.
    /// </summary>
    internal bool Expired { get { long value = clock(); return expired || value < StartedMilliseconds || value >= DeadlineMilliseconds; } }
    internal int RemainingMilliseconds {
        get {
            long value = clock();
            if (ended || expired || value < StartedMilliseconds || value >= DeadlineMilliseconds) return 0;
            // Start 500 and now 10499 give 1. The value never exceeds ten seconds.
            return (int)Math.Min(10000L, DeadlineMilliseconds - value);
        }
    }
    internal bool Ended { get { return ended; } }
    /// <summary>
    /// Once set, expired stays true. A later End(false) cannot clear a timeout.
    /// </summary>
    internal void End(bool timedOut) { ended = true; expired = expired || timedOut; }
}

internal sealed class ClientRequestPolicy {
    /// <summary>
    /// Every lease check and change of the current lease happens under gate. Workers, timers and
    /// the UI thread all call in.
    /// </summary>
    readonly object gate = new object(); readonly Func<long> clock; ClientOperationLease current;
    /// <summary>
    /// Each worker thread sets its own lease here for the duration of its work.
    /// </summary>
    [ThreadStatic] internal static ClientOperationLease ThreadLease;
    internal ClientRequestPolicy(Func<long> monotonicMilliseconds) { clock = monotonicMilliseconds; }
    internal ClientOperationLease Current { get { lock (gate) return current; } }
    internal ClientOperationLease Begin(ActionScope scope, long? absoluteDeadline = null) {
        lock (gate) {
            // The displaced lease is ended as timed out, so it can no longer send, publish or
            // finish.
            if (current != null) current.End(true);
            current = new ClientOperationLease(scope, clock, absoluteDeadline);
            return current;
        }
    }
    /// <summary>
    /// Reference equality, so a newer lease for the same scope does not let an older one keep
    /// sending.
    /// </summary>
    internal bool MaySend(ClientOperationLease lease) { lock (gate) return lease != null && object.ReferenceEquals(current, lease) && !lease.Ended && !lease.Expired; }
    internal bool MayPublish(ClientOperationLease lease) { return MaySend(lease); }
    internal bool Publish(ClientOperationLease lease, Action publish) {
        lock (gate) {
            if (lease == null || !object.ReferenceEquals(current, lease) || lease.Ended || lease.Expired) return false;
            // The callback runs under the lock, so the lease cannot be replaced or expired while
            // its result is published.
            publish();
            return true;
        }
    }
    internal bool Finish(ClientOperationLease lease) {
        lock (gate) {
            bool owns = lease != null && object.ReferenceEquals(current, lease) && !lease.Ended && !lease.Expired;
            // Only the owning, unexpired lease clears current. A late or replaced lease is just
            // ended as timed out.
            if (owns) current = null;
            if (lease != null) lease.End(!owns);
            return owns;
        }
    }
    internal ClientOperationLease ExpireCurrent() {
        lock (gate) {
            if (current == null || !current.Expired) return null;
            // The lease is cleared and ended in one step, so a second call returns null and Finish
            // on it returns false.
            var expiredLease = current; current = null; expiredLease.End(true); return expiredLease;
        }
    }
    /// <summary>
    /// Stopwatch ticks scaled to milliseconds. This clock does not move with wall-clock changes.
    /// </summary>
    internal static long MonotonicMilliseconds() { return (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency)); }
    // A selected operation may never renew the ten-second outcome window.  Every
    // transport call is clamped to the remaining exact millisecond budget.
    internal static int TransportBudget(int maximum) {
        var lease = ThreadLease;
        // Code running without a thread lease, such as the self-checks, gets the full maximum.
        if (lease == null) return maximum;
        int remaining = lease.RemainingMilliseconds;
        if (remaining <= 0) throw new TimeoutException("Failed to confirm within 10 seconds; result unconfirmed. No late mutation is submitted.");
        // A maximum of 6000 with 1 ms left gives 1.
        return Math.Min(maximum, remaining);
    }
}

internal static class ClientRequestPolicyTests {
    /// <summary>
    /// Each check passes a condition and its description to the given callback.
    /// </summary>
    internal static void Run(Action<bool,string> check) {
        var capsInventory = new ActionScope("add", "Fallout4.esm|0000000f");
        var reverseCase = new ActionScope("ADD", "FALLOUT4.ESM|0000000F");
        var differentInventory = new ActionScope("add", "Fallout4.esm|00075fe4");
        check(capsInventory.ConflictsWith(reverseCase) && reverseCase.ConflictsWith(capsInventory), "request scopes compare exact semantic verb/key without casing bypass");
        check(!capsInventory.ConflictsWith(differentInventory) && !capsInventory.ConflictsWith(new ActionScope("godmode", "godmode")), "unrelated inventory keys and God Mode do not inherit another action's conflict");
        check(new ActionScope("godmode", "godmode").ConflictsWith(new ActionScope("GODMODE", "GODMODE")), "both God Mode directions share one conflict scope independent of amount");
        check(new ActionScope("fuel", "fuel").ConflictsWith(new ActionScope("FUEL", "FUEL")), "fuel enable and restore share one conflict scope independent of amount");
        check(!capsInventory.ConflictsWith(new ActionScope("count", "Fallout4.esm|0000000f")), "a read-only count has a separate request scope from an inventory mutation");
        var removedFuture = new ActionScope("add", "RemovedContent.esl|000000ff");
        check(removedFuture.ConflictsWith(new ActionScope("ADD", "removedcontent.esl|000000FF")) && !removedFuture.ConflictsWith(capsInventory), "historical removed-content scopes retain exact conflicts without requiring today's catalogue");

        // The policy reads the local now, so each assignment below moves time exactly.
        long now = 500; var policy = new ClientRequestPolicy(delegate { return now; });
        var first = policy.Begin(capsInventory);
        check(first.Id != Guid.Empty && first.Scope.ConflictsWith(capsInventory), "operation captures a nonempty independent identity and selected scope");
        // A start at 500 puts the deadline at 10500.
        check(first.StartedMilliseconds == 500 && first.DeadlineMilliseconds == 10500, "ten-second deadline starts at action begin using injected monotonic time");
        check(object.ReferenceEquals(policy.Current, first) && policy.MaySend(first) && policy.MayPublish(first), "current unexpired operation alone may send and publish");
        // Sets the thread lease so TransportBudget clamps against this lease.
        ClientRequestPolicy.ThreadLease = first;
        check(ClientRequestPolicy.TransportBudget(6000) == 6000, "transport uses its normal bound while enough total operation budget remains");
        now = 10499;
        check(policy.MaySend(first) && policy.MayPublish(first) && policy.ExpireCurrent() == null, "operation remains usable one millisecond before total deadline");
        check(ClientRequestPolicy.TransportBudget(6000) == 1, "transport wait is clamped to the one millisecond left in the total action budget");
        now = 10500;
        // At exactly 10500 the lease may no longer send or publish.
        check(!policy.MaySend(first) && !policy.MayPublish(first), "exact ten-second boundary forbids any late preflight mutation or UI publication");
        bool refused = false; try { ClientRequestPolicy.TransportBudget(6000); } catch (TimeoutException) { refused = true; }
        check(refused, "expired thread context refuses a new transport operation instead of starting another timeout window");
        // Cleared before the expiry checks, so later budget calls on this thread are not tied to
        // the first lease.
        ClientRequestPolicy.ThreadLease = null;
        check(object.ReferenceEquals(policy.ExpireCurrent(), first) && first.Expired && policy.Current == null, "expiry releases current UI ownership while retaining the original lease identity");
        // Expiry is reported once, and a finish after expiry is refused.
        check(policy.ExpireCurrent() == null && !policy.Finish(first), "expiry is idempotent and cannot be relabeled as an in-time completion");

        // A new lease after the expired one has its own id and may send.
        now = 11000; var second = policy.Begin(differentInventory);
        check(second.Id != first.Id && policy.MaySend(second), "unrelated action gets a distinct usable generation after the earlier deadline");
        check(!policy.MaySend(first) && !policy.MayPublish(first), "expired original worker cannot submit or replace a newer action's result");
        check(!policy.Finish(first) && object.ReferenceEquals(policy.Current, second), "late original completion cannot clear unrelated newer busy state");
        check(policy.Finish(second) && policy.Current == null, "only current in-time completion releases its UI ownership");
        check(!policy.Finish(second) && !policy.MaySend(second) && !policy.MayPublish(second), "finished action cannot send, publish or finish twice");

        // Beginning the fuel action while the godmode lease is still in time ends the godmode
        // lease.
        now = 20000; var superseded = policy.Begin(new ActionScope("godmode", "godmode")); now = 20001;
        var replacement = policy.Begin(new ActionScope("fuel", "fuel"));
        check(!policy.MaySend(superseded) && !policy.MayPublish(superseded) && !policy.Finish(superseded), "replaced generation fails closed even before its own deadline");
        check(object.ReferenceEquals(policy.Current, replacement) && policy.MayPublish(replacement), "old generation completion cannot consume newer action ownership");

        now = 30000; check(policy.MaySend(replacement) && policy.ExpireCurrent() == null, "new action budget is independent of the previous action's start time");
        // The replacement lease began at 20001, so 30001 is exactly its deadline.
        now = 30001; check(!policy.MaySend(replacement) && !policy.MayPublish(replacement) && object.ReferenceEquals(policy.ExpireCurrent(), replacement), "each action has its own exact ten-second boundary");
        // This lease expires through the timer path and is then followed by an unrelated action.
        now = 40000; var pendingCaps = policy.Begin(capsInventory); now = 50000; policy.ExpireCurrent();
        check(pendingCaps.Id != Guid.Empty && pendingCaps.Scope.ConflictsWith(reverseCase), "deadline expiration preserves original GUID and conflict identity for durable recovery");
        var later = policy.Begin(differentInventory);
        check(!policy.Finish(pendingCaps) && object.ReferenceEquals(policy.Current, later), "late pending completion never retires a replacement operation through UI lifetime bookkeeping");
        policy.Finish(later);

        now = 60000; var racing = new ClientRequestPolicy(delegate { return now; });
        var raceOperation = racing.Begin(new ActionScope("godmode", "godmode"));
        bool finished = true, expiredExtra = false; int timeoutEvents = 0;
        // The clock passes the deadline before the timer has run, to check that a finish and the
        // timer tick cannot both claim the lease.
        now = 70000; // Operation is expired, but the timer has not yet run.
        if (racing.Finish(raceOperation)) { finished = false; expiredExtra = true; }
        var timerReleased = racing.ExpireCurrent();
        if (timerReleased != null) { finished = false; timeoutEvents++; }
        // The finish is refused and the timer releases the lease exactly once.
        check(!finished && !expiredExtra && timeoutEvents == 1 && object.ReferenceEquals(timerReleased, raceOperation), "completion arriving after deadline but before timer cannot lose the timer release or leave GUI permanently busy");
        check(racing.Current == null && racing.ExpireCurrent() == null && !racing.Finish(raceOperation), "finish-before-expiry-tick releases exact generation once without late success or duplicate timeout");
    }
}
internal static class NativeProgressionDetailTests {
    internal static void Run(Action<bool,string> check) {
        // A single OK reply that passes. Each later check changes one field or its status.
        var completion = new BridgeReply { Status = "OK", Before = 12, After = 50, Detail = "Chart prerequisite reached via direct engine XP reward; targetXP=98000;awarded=91176;xp_before=6824.742676;xp_after=98000.742188;no_SetLevel_or_XP_setter" };
        check(ProgressionSnapshot.LevelVerified(completion), "actual native XP reply with the space after its prose prefix verifies original level12 to50 and bounded award91176");
        // The same numbers and detail with an ERROR status must not verify.
        check(!ProgressionSnapshot.LevelVerified(new BridgeReply { Status = "ERROR", Before = 12, After = 50, Detail = completion.Detail }), "actual-looking XP prose without an OK completion cannot resolve the original mutation");
        // A level of 49 after the award must not verify, even with the same detail text.
        check(!ProgressionSnapshot.LevelVerified(new BridgeReply { Status = "OK", Before = 12, After = 49, Detail = completion.Detail }), "native XP detail cannot substitute for observed prerequisite level50");
        // Changing only the award number by one must fail the check.
        check(!ProgressionSnapshot.LevelVerified(new BridgeReply { Status = "OK", Before = 12, After = 50, Detail = completion.Detail.Replace("awarded=91176", "awarded=91177") }), "rounded XP award must match the exact target minus native before XP");
        // An XP-after value below the target must fail even with After at 50.
        check(!ProgressionSnapshot.LevelVerified(new BridgeReply { Status = "OK", Before = 12, After = 50, Detail = completion.Detail.Replace("xp_after=98000.742188", "xp_after=97999.742188") }), "XP completion below the engine target remains unverified despite a level field");
        // A non-finite target in the detail text must fail.
        check(!ProgressionSnapshot.LevelVerified(new BridgeReply { Status = "OK", Before = 12, After = 50, Detail = completion.Detail.Replace("targetXP=98000", "targetXP=Infinity") }), "nonfinite engine target text cannot resolve XP recovery");
    }
}
} // namespace GarvoVio
