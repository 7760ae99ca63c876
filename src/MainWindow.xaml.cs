/*
 * Connects to a RouterOS router over SSH and drives what can be done with it: reading identity,
 * ports, resources and packages, a four-step Auto Config wizard, Remote Access repair, two small
 * maintenance scripts, and downloading and installing RouterOS packages. The router field holds
 * the live connection that the router actions use. A successful connect or a device-mode reconnect
 * replaces it, and Disconnect or a package install clears it. One busy flag, applied through
 * SetBusy, makes handlers return early and turns controls on or off while work runs. Auto Config
 * first passes EnsureAdvancedMode, and both Auto Config and Repair Remote need a subscription
 * sign-in that leaves a token in verifiedToken. Router and network calls run through Task.Run, and
 * their progress messages reach Log through Dispatcher.Invoke.
 */
using ZalbeVia.Config.Models;
using ZalbeVia.Config.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalbeVia.Config;

public partial class MainWindow : Window
{
    /// <summary>
    /// Current connection, or null when nothing is connected; SetBusy reads it to decide whether
    /// the connection fields or the router tools are enabled.
    /// </summary>
    private RouterConnection? router;
    /// <summary>
    /// Placeholder text read from the XAML in the constructor, so Disconnect can put RouterInfo
    /// back to its empty state.
    /// </summary>
    private readonly string emptyRouterInfo;
    private bool busy;
    /// <summary>
    /// Set only by the login dialog after both the subscription login and the router Internet check
    /// succeed. Back, Disconnect, each new login attempt and the end of Repair Remote clear it, and
    /// Start refuses to run while it is null.
    /// </summary>
    private string? verifiedToken;
    /// <summary>
    /// First wireless package name found on the router; while it is null WifiCheck stays disabled
    /// and Install never adds a WiFi package.
    /// </summary>
    private string? wifiPackage;
    /// <summary>
    /// Index 0 to 3 into the four wizard panels; Start_Click acts only on step 3.
    /// </summary>
    private int wizardStep;
    /// <summary>
    /// True while RefreshLatest is running; it stops a second refresh and makes Install wait.
    /// </summary>
    private bool checkingLatest;
    public ObservableCollection<PortOptions> Ports { get; } = [];
    public PortRole[] PortRoles { get; } = Enum.GetValues<PortRole>();
    public WanMode[] WanModes { get; } = Enum.GetValues<WanMode>();
    private string connectedHost = "";
    private string architecture = "";
    private string subscriptionEmail = "";
    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        // Clamps the window to the screen's work area. On a 1280-pixel-wide work area, for
        // example, Width is capped at 1088 and MinWidth at 1152.
        var work = SystemParameters.WorkArea;
        MinWidth = Math.Min(MinWidth, work.Width * .9);
        MinHeight = Math.Min(MinHeight, work.Height * .9);
        Width = Math.Min(Width, work.Width * .85);
        Height = Math.Min(Height, work.Height * .85);
        // Shows the "not verified" tooltip on the Enable Services button before any router is
        // connected.
        UpdateDeviceMode(null);
        // Must run after InitializeComponent, because it captures the XAML text of RouterInfo.
        emptyRouterInfo = RouterInfo.Text;
        // Prefix lengths offered from 32 down to 1.
        PrefixColumn.ItemsSource = Enumerable.Range(1, 32).Reverse().ToArray();
        UsersBox.ItemsSource = new[] { 250, 500, 1000 };
        UsersBox.SelectedIndex = 0;
        VersionBox.ItemsSource = new[] { "Latest stable" };
        // RefreshLatest catches its own errors, so a failed check on startup only writes a log
        // line.
        Loaded += async (_, _) => await RefreshLatest();
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // Holds the new connection until it has answered all queries; the finally block disposes
        // it only if it was never adopted as router.
        RouterConnection? pending = null;
        try
        {
            var host = HostBox.Text.Trim();
            // Used only as a check on the host text; any exception it throws is reported as a
            // connection failure.
            HotspotNetwork.Parse(host);
            if (!int.TryParse(PortBox.Text, out var port) || port is < 1 or > 65535) throw new ArgumentException("Enter a valid SSH port.");
            if (string.IsNullOrWhiteSpace(UserBox.Text)) throw new ArgumentException("Enter the router username.");
            busy = true;
            ConnectionFields.IsEnabled = ConnectButton.IsEnabled = false;
            LoginStatus.Text = "Connecting...";
            pending = new(host, port, UserBox.Text.Trim(), RouterPassword.Text);
            // Connects and runs the identity, version and port queries in one background task, so
            // the UI stays responsive during the SSH handshake.
            var details = await Task.Run(() =>
            {
                pending.Connect();
                return (Name: pending.Checked(":put [/system identity get name]"), Version: pending.Checked(":put [/system resource get version]"), Ports: pending.Ports());
            });
            // The old connection is disposed only once the new one works, and pending is set to
            // null so the finally block leaves the adopted connection open.
            router?.Dispose(); router = pending; pending = null;
            connectedHost = host;
            Ports.Clear();
            // Default roles: ether1 is WAN if present, otherwise the first port; ether2 is Hotspot
            // if present and not WAN, otherwise the first non-WAN port. For ports [ether2,
            // ether3], WAN is ether2 and Hotspot is ether3.
            var wan = details.Ports.Contains("ether1") ? "ether1" : details.Ports.FirstOrDefault();
            var hotspot = details.Ports.Contains("ether2") && wan != "ether2" ? "ether2" : details.Ports.FirstOrDefault(p => p != wan);
            foreach (var name in details.Ports) Ports.Add(new() { Name = name, Role = name == wan ? PortRole.WAN : name == hotspot ? PortRole.Hotspot : PortRole.Free });
            RouterLabel.Text = $"{details.Name} · {host}";
            Footer.Text = $"RouterOS {details.Version} · SSH / SFTP · {details.Ports.Length} Ethernet ports";
            RouterPassword.Clear();
            // Stays on the home view after connecting; the wizard workspace opens only through
            // Auto Config.
            LoginView.Visibility = Visibility.Visible;
            Workspace.Visibility = Visibility.Collapsed;
            LogBox.Clear(); Log("Connected. Review port assignments before starting.");
            RunStatus.Text = "Ready to configure"; ConsentBox.IsChecked = false;
            HomeStatus.Text = $"{details.Name} · {host}";
            // Runs after router has already been replaced, so a failure here reports "Connection
            // failed" while the new connection stays in place.
            var more = await Task.Run(() => (Resources: router!.Checked("/system resource print"), Architecture: router!.Checked(":put [/system resource get architecture-name]"), Packages: router!.Checked("/system package print terse without-paging")));
            architecture = more.Architecture.Trim();
            RouterInfo.Text = more.Resources;
            // Matches each candidate as a whole token, because the lookarounds reject a letter,
            // digit or hyphen on either side. With "wifi-qcom-ac" installed, "wifi-qcom" does not
            // match inside it, and the array order puts the more specific names first.
            wifiPackage = new[] { "wifi-qcom-be", "wifi-qcom-ac", "wifi-mediatek", "wifi-qcom", "wireless" }.FirstOrDefault(p => Regex.IsMatch(more.Packages, $@"(?<![a-z0-9-]){Regex.Escape(p)}(?![a-z0-9-])"));
            WifiCheck.Content = wifiPackage ?? "WiFi (not detected)";
            WifiCheck.IsChecked = wifiPackage is not null;
            // A failed device-mode read does not stop the connect; mode stays null and the button
            // shows the unverified tooltip.
            string? mode = null; try { mode = await Task.Run(() => router!.Checked(":put [/system device-mode get mode]")); }
            catch (Exception) { Log("Could not read device mode. Enable Services status is unknown."); }
            UpdateDeviceMode(mode);
            LoginStatus.Text = "Connected.";
        }
        catch (Exception ex) { LoginStatus.Text = $"Connection failed: {SafeError(ex)}"; }
        finally { pending?.Dispose(); SetBusy(false); }
    }

    /// <summary>
    /// Enter in the login fields runs the same handler as the Connect button, busy check included.
    /// </summary>
    private void Login_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) Connect_Click(sender, e); }

    /// <summary>
    /// Drops the connection and resets every piece of per-router state, so the next connect starts
    /// from defaults.
    /// </summary>
    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        router?.Dispose(); router = null;
        subscriptionEmail = "";
        RouterInfo.Text = emptyRouterInfo;
        architecture = ""; wifiPackage = null; connectedHost = "";
        Ports.Clear(); WifiCheck.Content = "WiFi"; WifiCheck.IsChecked = false; UpdateDeviceMode(null);
        verifiedToken = null;
        HomeStatus.Text = "Not connected";
        // Called after router is null, so the connection fields come back enabled and the router
        // tools go disabled.
        SetBusy(false);
        Workspace.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Visible;
        LoginStatus.Text = "Disconnected.";
    }

    /// <summary>
    /// The wizard's final Apply step, which runs Auto Config. When Configure throws
    /// AdvancedModeRequiredException, busy is cleared first so EnsureAdvancedMode restores a
    /// non-busy state. After the mode is confirmed the status reads "Ready to apply" and Start has
    /// to be pressed again.
    /// </summary>
    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (busy || router is null || wizardStep != 3) return;
        try
        {
            if (verifiedToken is null) throw new InvalidOperationException("Sign in again.");
            // Returns false when the user declines the device-mode dialog, and in that case the
            // router has already been disconnected.
            if (!await EnsureAdvancedMode()) return;
            // Commits the pending cell and row edits so Ports holds what the grid shows before
            // CurrentSetupOptions reads it.
            if (!PortGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !PortGrid.CommitEdit(DataGridEditingUnit.Row, true)) throw new InvalidOperationException("Finish editing port settings before starting.");
            if (ConsentBox.IsChecked != true) throw new ArgumentException("Select the confirmation checkbox before applying configuration.");
            // verifiedToken was checked above, so this always passes false, the same full
            // validation Next_Click uses on step 2.
            var options = CurrentSetupOptions(); options.Validate(verifiedToken is null);
            SetBusy(true); LogBox.Clear(); RunStatus.Text = "Configuring router...";
            using var subscription = new SubscriptionClient();
            var service = new AutoConfigurator(router, subscription, Path.Combine(AppContext.BaseDirectory, "Portal"));
            // Redirects are turned off and requests time out after 25 seconds.
            using var remoteHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(25) };
            var remote = new RemoteAccessSetupService(router, remoteHttp);
            // Configure runs on a worker thread, and Log touches text boxes, so every progress
            // message is marshalled to the UI thread.
            Action<string> progress = message => Dispatcher.Invoke(() => Log(message));
            // The remote-access setup is handed to Configure as a callback, together with the
            // token, the connected host and the current connection's credentials.
            await Task.Run(() => service.Configure(options, progress, verifiedToken, async token => await remote.Setup(token, connectedHost, router!.Username, router!.Password, progress)));
            RunStatus.Text = "Auto Config complete";
            ConsentBox.IsChecked = false;
        }
        catch (AdvancedModeRequiredException) { SetBusy(false); try { if (await EnsureAdvancedMode()) RunStatus.Text = "Ready to apply"; } catch (Exception ex) { RunStatus.Text = "Setup stopped. See log."; Log(SafeError(ex)); } }
        catch (Exception ex) { RunStatus.Text = "Setup stopped. See log."; Log(SafeError(ex)); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Sends the device-mode update command with a 60-second wait. The router can reboot or drop
    /// the session, so any exception is logged as a dropped connection or timeout rather than as an
    /// error.
    /// </summary>
    private async void Enable_Click(object sender, RoutedEventArgs e)
    {
        if (busy || router is null) return;
        if (MessageBox.Show(this, "Enable advanced device mode? When prompted, physically press the router button or power-cycle it within RouterOS's confirmation window. This can reboot the router; reconnect afterwards.", "Enable Services", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
        SetBusy(true);
        try
        {
            Log("Requesting advanced device mode. Complete physical confirmation on the router, then reconnect.");
            RunStatus.Text = "Waiting for physical confirmation on router...";
            var output = await Task.Run(() => router.Run(DeviceModeSetup.UpdateCommand, 60));
            Log(string.IsNullOrWhiteSpace(output) ? "Device-mode request sent. Reconnect after router confirmation." : output);
        }
        catch (Exception)
        {
            Log("Connection ended or confirmation timed out. Complete physical confirmation and reconnect to check device mode.");
        }
        finally
        {
            // Device mode is unknown after a request whatever the outcome, so the button goes back
            // to "not verified".
            UpdateDeviceMode(null);
            SetBusy(false);
            RunStatus.Text = "Reconnect after physical confirmation.";
        }
    }

    /// <summary>
    /// Three states: blank or null means unknown (gray, "not verified"); "advanced", trimmed and
    /// compared case-insensitively, is gray with an enabled note; any other value is highlighted in
    /// amber to prompt Enable Services.
    /// </summary>
    private void UpdateDeviceMode(string? mode)
    {
        mode = mode?.Trim();
        var advanced = string.Equals(mode, "advanced", StringComparison.OrdinalIgnoreCase);
        var known = !string.IsNullOrWhiteSpace(mode);
        foreach (var button in new Button[] { HomeEnable })
        {
            button.Background = known && !advanced ? new SolidColorBrush(Color.FromRgb(255, 240, 204)) : Brushes.WhiteSmoke;
            button.BorderBrush = known && !advanced ? new SolidColorBrush(Color.FromRgb(188, 121, 0)) : Brushes.Gray;
            button.ToolTip = known ? $"Device mode: {mode}. " + (advanced ? "Advanced mode is enabled." : "Enable Services to request advanced mode; physical confirmation is required.") : "Device mode has not been verified. Connect or reconnect to check.";
        }
    }

    /// <summary>
    /// Recomputes every control's enabled state from busy, router, checkingLatest and wifiPackage,
    /// so it must be called again after any of these change. Connection fields are enabled only
    /// when idle with no router, and router tools only when idle with a router.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value; SetupFields.IsEnabled = DisconnectButton.IsEnabled = StartButton.IsEnabled = !value;
        ConnectButton.IsEnabled = !value && router is null;
        ConnectionFields.IsEnabled = !value && router is null;
        HomeDisconnect.IsEnabled = RemovePasswordButton.IsEnabled = RemoveSkinsButton.IsEnabled = AutoUpdateButton.IsEnabled = HomeEnable.IsEnabled = AutoConfigButton.IsEnabled = RepairRemoteButton.IsEnabled = InstallButton.IsEnabled = !value && router is not null; RefreshVersionButton.IsEnabled = !value && !checkingLatest; WifiCheck.IsEnabled = !value && wifiPackage is not null; VersionBox.IsEnabled = RouterOsCheck.IsEnabled = !value; PreviousButton.IsEnabled = NextButton.IsEnabled = !value; Progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Snapshot of the wizard inputs. UsersBox holds only 250, 500 or 1000, so the int cast matches
    /// its items, and each port is passed through Copy().
    /// </summary>
    private SetupOptions CurrentSetupOptions()
    {
        return new SetupOptions(connectedHost, subscriptionEmail, "", (int)UsersBox.SelectedItem,
            GatewayBox.Text.Trim(), Ports.Select(p => p.Copy()).ToArray());
    }
    /// <summary>
    /// step must be 0 to 3, or the panel and title lookups throw. Every change unticks the consent
    /// box, so the user has to confirm again after going back and forth.
    /// </summary>
    private void ShowWizardStep(int step)
    {
        wizardStep = step;
        var steps = new[] { PortsStep, IpStep, UsersStep, ApplyStep };
        for (var index = 0; index < steps.Length; index++) steps[index].Visibility = index == step ? Visibility.Visible : Visibility.Collapsed;
        WizardTitle.Text = new[] { "WAN / Free / Hotspot", "Hotspot IP Address", "Users", "Apply" }[step];
        PreviousButton.Visibility = step == 0 ? Visibility.Collapsed : Visibility.Visible;
        NextButton.Visibility = step == 3 ? Visibility.Collapsed : Visibility.Visible;
        StartButton.Visibility = ConfigurationLog.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        ConsentBox.IsChecked = false; RunStatus.Text = "";
        WizardScroll.ScrollToHome();
        if (step == 3)
        {
            // One line per role in enum order, with the ports in that role joined by commas, for
            // example "WAN: ether1" or "Free: ether3, ether4".
            var portSummary = Enum.GetValues<PortRole>().Select(role => $"{role}: {string.Join(", ", Ports.Where(p => p.Role == role).Select(p => p.Name))}");
            ApplySummary.Text = string.Join("\n", portSummary) + $"\nHotspot IP: {GatewayBox.Text.Trim()}\nUsers: {UsersBox.SelectedItem}";
        }
    }
    /// <summary>
    /// Validates only the current step before moving on: step 0 commits grid edits and checks
    /// ports, step 1 builds a hotspot network from the gateway for 250 users, and step 2 runs full
    /// validation. Only ArgumentException messages are shown in RunStatus.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (busy || wizardStep >= 3) return;
        try
        {
            if (wizardStep == 0)
            {
                if (!PortGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !PortGrid.CommitEdit(DataGridEditingUnit.Row, true)) throw new ArgumentException("Finish editing port settings.");
                CurrentSetupOptions().ValidatePorts();
            }
            else if (wizardStep == 1) _ = HotspotNetwork.Create(GatewayBox.Text.Trim(), 250);
            else CurrentSetupOptions().Validate(false);
            ShowWizardStep(wizardStep + 1);
        }
        catch (ArgumentException ex) { RunStatus.Text = ex.Message; }
    }
    private void Previous_Click(object sender, RoutedEventArgs e)
    {
        if (!busy && wizardStep > 0) ShowWizardStep(wizardStep - 1);
    }
    /// <summary>
    /// Time is shown at a fixed UTC+6:30 offset. The handler must run on the UI thread, which is
    /// why background work passes messages through Dispatcher.Invoke.
    /// </summary>
    private void Log(string message)
    {
        // For example, 10:00:00 UTC is stamped as [16:30:00].
        var line = $"[{DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(6.5)):HH:mm:ss}] {message}\n";
        LogBox.AppendText(line);
        HomeLog.AppendText(line);
        LogBox.ScrollToEnd();
        HomeLog.ScrollToEnd();
    }
    /// <summary>
    /// Replaces the typed router password, the live connection's password and the sign-in token
    /// with "[redacted]" in an exception message. Empty values are skipped because string.Replace
    /// throws on an empty search string.
    /// </summary>
    private string SafeError(Exception ex)
    {
        var text = ex.Message;
        foreach (var secret in new[] { RouterPassword.Text, router?.Password ?? "", verifiedToken ?? "" })
            if (!string.IsNullOrEmpty(secret)) text = text.Replace(secret, "[redacted]", StringComparison.Ordinal);
        return text;
    }
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Closing is refused while busy, so the connection is never disposed under running work.
        if (busy) { e.Cancel = true; return; }
        router?.Dispose();
    }
    /// <summary>
    /// Leaves the wizard but keeps the router connected. Clearing the sign-in means Auto Config
    /// asks for a subscription login again.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        Workspace.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Visible;
        subscriptionEmail = "";
        verifiedToken = null;
    }
    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        HomeLog.Clear(); LogBox.Clear();
    }

    private async void AutoConfig_Click(object sender, RoutedEventArgs e)
    {
        if (busy || router is null) return;
        // Auto Config needs at least three Ethernet ports, enough for one each of WAN, Hotspot and
        // Free.
        if (Ports.Count < 3) { Log("Auto Config requires at least three Ethernet ports."); return; }
        try { if (!await EnsureAdvancedMode()) return; }
        catch (Exception ex) { LoginStatus.Text = SafeError(ex); return; }
        // The wizard opens only after advanced mode is confirmed and the subscription sign-in
        // succeeds.
        if (!await LoginSubscription()) return;
        ShowWizardStep(0);
        LogBox.Clear();
        LoginView.Visibility = Visibility.Collapsed;
        Workspace.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns true at once when the router does not need a device-mode change. Otherwise it shows
    /// a modal dialog that sends the request and then reconnects with the same credentials. The
    /// caller's busy state is saved and restored, so this can run inside Start_Click as well as on
    /// its own.
    /// </summary>
    private async Task<bool> EnsureAdvancedMode()
    {
        var connection = router ?? throw new InvalidOperationException("Reconnect to the router.");
        var wasBusy = busy; SetBusy(true);
        try
        {
            if (!DeviceModeSetup.IsRequired(await Task.Run(() => connection.Checked("/system device-mode print")))) return true;
            var softwareId = await Task.Run(() => connection.Checked(":put [/system license get software-id]"));
            if (string.IsNullOrWhiteSpace(softwareId)) throw new InvalidOperationException("Router Software ID is missing.");
            // Captured before the dialog opens, so the reconnect uses the values of the session
            // that made the request.
            var host = connectedHost; var username = connection.Username; var password = connection.Password; var port = int.Parse(PortBox.Text);
            async Task Request()
            {
                // Output matching any of the listed error phrases means the request was refused.
                // The dialog shows that InvalidOperationException, and any other output counts as
                // sent.
                var output = await Task.Run(() => connection.Run(DeviceModeSetup.UpdateCommand, 60));
                if (Regex.IsMatch(output, "failure|not enough permissions|bad command|syntax error|not allowed", RegexOptions.IgnoreCase))
                    throw new InvalidOperationException("Could not request Advanced mode. Check router permissions.");
                UpdateDeviceMode(null);
            }
            async Task<bool> Reconnect()
            {
                RouterConnection? next = null;
                try
                {
                    // Opens a fresh connection because the router may have rebooted during
                    // confirmation.
                    next = new RouterConnection(host, port, username, password);
                    await Task.Run(() => next.Connect());
                    // Comparing software IDs makes sure the reconnect reached the same router and
                    // not another device at that address.
                    if (await Task.Run(() => next!.Checked(":put [/system license get software-id]")) != softwareId)
                        throw new InvalidOperationException("A different router is connected.");
                    if (DeviceModeSetup.IsRequired(await Task.Run(() => next!.Checked("/system device-mode print"))))
                        throw new InvalidOperationException(DeviceModeSetup.ConfirmationMessage);
                    var resourceInfo = await Task.Run(() => next!.Checked("/system resource print"));
                    // The new connection is adopted and the old one disposed only after every
                    // check passes. next is set to null so the finally block does not dispose the
                    // adopted one.
                    router = next; next = null; connection.Dispose(); RouterInfo.Text = resourceInfo; UpdateDeviceMode("advanced");
                    return true;
                }
                finally { next?.Dispose(); }
            }
            var dialog = CreateDeviceModeDialog(Request, Reconnect); dialog.Owner = this;
            var approved = dialog.ShowDialog() == true;
            // busy is cleared first because Disconnect_Click returns early while busy; the finally
            // block then restores the caller's saved state.
            if (!approved) { SetBusy(false); Disconnect_Click(this, new()); }
            return approved;
        }
        finally { SetBusy(wasBusy); }
    }

    /// <summary>
    /// On load the dialog runs request. An InvalidOperationException is shown and Retry stays
    /// disabled, so the user can only close the dialog. Any other exception is swallowed and Retry
    /// is enabled as if the request had been sent. Each Retry runs reconnect and closes the dialog
    /// with a true result on success.
    /// </summary>
    private Window CreateDeviceModeDialog(Func<Task> request, Func<Task<bool>> reconnect)
    {
        var message = new TextBlock { Text = DeviceModeSetup.ConfirmationMessage, TextWrapping = TextWrapping.Wrap, FontSize = 15, FontFamily = new("Myanmar Text") };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 12) };
        var retry = new Button { Content = "Retry", Width = 110, HorizontalAlignment = HorizontalAlignment.Right, Style = (Style)FindResource("PrimaryButton"), IsEnabled = false };
        var stack = new StackPanel { Margin = new(24) }; stack.Children.Add(message); stack.Children.Add(status); stack.Children.Add(retry);
        var dialog = new Window { Title = "", Width = 520, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White, Content = stack };
        var checking = true;
        // Closing is cancelled while a request or reconnect is running.
        dialog.Closing += (_, e) => e.Cancel = checking;
        dialog.Loaded += async (_, _) =>
        {
            try { await request(); }
            catch (InvalidOperationException ex) { status.Text = SafeError(ex); checking = false; return; }
            catch (Exception) { }
            checking = false;
            retry.IsEnabled = true;
        };
        retry.Click += async (_, _) =>
        {
            if (checking) return;
            checking = true; retry.IsEnabled = false; status.Text = "";
            try
            {
                // checking is cleared before DialogResult is set, because setting it closes the
                // window and the Closing handler would otherwise cancel that.
                if (await reconnect()) { checking = false; dialog.DialogResult = true; }
            }
            catch (InvalidOperationException ex) { status.Text = SafeError(ex); }
            catch (Exception) { status.Text = "Router is not ready. Retry."; }
            finally { checking = false; retry.IsEnabled = true; }
        };
        return dialog;
    }

    /// <summary>
    /// Draws an eye outline with a pupil, adding a diagonal slash when shown is true, which marks a
    /// button that would hide a visible password.
    /// </summary>
    private static FrameworkElement PasswordEye(bool shown)
    {
        var icon = new Grid { Width = 18, Height = 18 };
        icon.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M1,9 C5,2 13,2 17,9 C13,16 5,16 1,9 M12,9 A3,3 0 1 1 6,9 A3,3 0 1 1 12,9"),
            Stroke = Brushes.DimGray, StrokeThickness = 1.5
        });
        if (shown) icon.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M2,2 L16,16"),
            Stroke = Brushes.DimGray, StrokeThickness = 1.5
        });
        return icon;
    }

    /// <summary>
    /// ShowDialog blocks until the dialog closes, so the Task is already complete when it is
    /// returned.
    /// </summary>
    private Task<bool> LoginSubscription()
    {
        var dialog = CreateLoginDialog();
        dialog.Owner = this;
        return Task.FromResult(dialog.ShowDialog() == true);
    }

    /// <summary>
    /// Email and password form. Login succeeds only after the subscription service accepts the
    /// credentials for this router's software ID and the router passes its Internet check; only
    /// then are verifiedToken and subscriptionEmail set.
    /// </summary>
    private Window CreateLoginDialog()
    {
        var email = new TextBox { Margin = new(0, 5, 0, 12) };
        var passwordFields = new Grid();
        var password = new PasswordBox { Margin = new(0, 5, 0, 12) };
        var visiblePassword = new TextBox { Margin = password.Margin, Visibility = Visibility.Collapsed };
        var eye = new Button { Content = PasswordEye(false), ToolTip = "Show password", Width = 38, Padding = new(0), Margin = new(6, 5, 0, 12) };
        AutomationProperties.SetName(eye, "Show password");
        passwordFields.Children.Add(password); passwordFields.Children.Add(visiblePassword);
        var passwordRow = new Grid();
        passwordRow.ColumnDefinitions.Add(new()); passwordRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumn(eye, 1);
        passwordRow.Children.Add(passwordFields); passwordRow.Children.Add(eye);
        eye.Click += (_, _) =>
        {
            // show is true when switching to plain text. The password moves between the two
            // boxes so only one of them holds it at a time.
            var show = password.Visibility == Visibility.Visible;
            if (show) { visiblePassword.Text = password.Password; password.Clear(); }
            else { password.Password = visiblePassword.Text; visiblePassword.Clear(); }
            password.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            visiblePassword.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            eye.Content = PasswordEye(show);
            eye.ToolTip = show ? "Hide password" : "Show password";
            AutomationProperties.SetName(eye, (string)eye.ToolTip!);
            if (show) { visiblePassword.Focus(); visiblePassword.CaretIndex = visiblePassword.Text.Length; }
            else password.Focus();
        };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
        var login = new Button { Content = "Login and Continue", Style = (Style)FindResource("PrimaryButton"), Padding = new(16, 8, 16, 8) };
        var stack = new StackPanel { Margin = new(28) };
        stack.Children.Add(new TextBlock { Text = "Email" }); stack.Children.Add(email);
        stack.Children.Add(new TextBlock { Text = "Password" }); stack.Children.Add(passwordRow); stack.Children.Add(status); stack.Children.Add(login);
        var dialog = new Window { Title = "", Width = 460, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White, Content = stack };
        var checking = false;
        // Closing is blocked while a sign-in is in progress.
        dialog.Closing += (_, e) => e.Cancel = checking;
        login.Click += async (_, _) =>
        {
            // Reads from whichever password box is visible, because the eye button keeps the value
            // in only one of them.
            var enteredPassword = password.Visibility == Visibility.Visible ? password.Password : visiblePassword.Text;
            if (string.IsNullOrWhiteSpace(email.Text) || enteredPassword.Length == 0) { status.Text = "Enter email and password."; return; }
            // Clearing the token first means a failed attempt never leaves an older token behind.
            verifiedToken = null; checking = true; login.IsEnabled = email.IsEnabled = passwordFields.IsEnabled = eye.IsEnabled = false; status.Text = "Signing in...";
            try
            {
                var connection = router ?? throw new InvalidOperationException("Reconnect to the router.");
                var softwareId = await Task.Run(() => connection.Checked(":put [/system license get software-id]"));
                if (string.IsNullOrWhiteSpace(softwareId)) throw new InvalidOperationException("Router Software ID is missing.");
                using var client = new SubscriptionClient();
                var token = await client.LoginForRouter(email.Text, enteredPassword, softwareId.Trim());
                // Runs after the subscription login, so a router without Internet fails the
                // sign-in even when the credentials are valid.
                await Task.Run(() => RouterLoginChecks.VerifyInternet(connection));
                verifiedToken = token; subscriptionEmail = email.Text.Trim();
                checking = false;
                dialog.DialogResult = true;
            }
            catch (Exception ex) { verifiedToken = null; status.Text = ex is InvalidOperationException ? SafeError(ex).Replace(enteredPassword, "[redacted]", StringComparison.Ordinal) : "Could not complete login. Please try again."; }
            finally { checking = false; login.IsEnabled = email.IsEnabled = passwordFields.IsEnabled = eye.IsEnabled = true; }
        };
        // Both password boxes are emptied when the dialog closes, whatever the result.
        dialog.Closed += (_, _) => { password.Clear(); visiblePassword.Clear(); };
        return dialog;
    }

    /// <summary>
    /// Needs a fresh subscription sign-in each time. The token is cleared in finally, so a second
    /// repair asks for the login again.
    /// </summary>
    private async void RepairRemote_Click(object sender, RoutedEventArgs e)
    {
        if (busy || router is null) return;
        if (!await LoginSubscription()) return;
        SetBusy(true);
        try
        {
            LoginStatus.Text = "Repairing Remote Access...";
            Log("Repair Remote started.");
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(25) };
            var remote = new RemoteAccessSetupService(router, http);
            // The connection and token are copied to locals before the background work starts, so
            // that work does not read the fields again.
            var connection = router; var token = verifiedToken;
            await Task.Run(() => remote.Setup(token, connectedHost, connection.Username, connection.Password, message => Dispatcher.Invoke(() => Log(message))));
            LoginStatus.Text = "Remote Access ready";
            Log("Repair Remote complete.");
        }
        catch (Exception ex)
        {
            LoginStatus.Text = "Repair failed. See log.";
            Log(SafeError(ex));
        }
        finally { verifiedToken = null; SetBusy(false); }
    }

    /// <summary>
    /// Sets the password of the router user named in UserBox to an empty string; the name passes
    /// through RouterScripts.Quote before it goes into the script.
    /// </summary>
    private async void RemovePassword_Click(object sender, RoutedEventArgs e) => await RunTool("Remove Password", $"/user set [find where name={RouterScripts.Quote(UserBox.Text.Trim())}] password=\"\"", "Set this router user's password to blank?");

    /// <summary>
    /// Removes every file whose name starts with "skins" or "flash/skins" followed by a slash or
    /// the end of the name. For example, "skins/default.json" and "flash/skins" are removed, but
    /// "myskins" and "skinsX" are kept.
    /// </summary>
    private async void RemoveSkins_Click(object sender, RoutedEventArgs e) => await RunTool("Remove Skins", """:foreach f in=[/file find] do={ :local n [/file get $f name]; :if ($n ~ "^(flash/)?skins(/|$)") do={ /file remove $f; }; }""", "Remove files from skins/ and flash/skins/?");

    /// <summary>
    /// Runs a confirmed one-off script on the router. After a successful "Remove Password" the
    /// connection is told through PasswordRemoved, a branch chosen by the title text.
    /// </summary>
    private async Task RunTool(string title, string script, string confirmation)
    {
        if (busy || router is null || MessageBox.Show(this, confirmation, title, MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        SetBusy(true);
        try { await Task.Run(() => router.Checked(script)); if (title == "Remove Password") router.PasswordRemoved(); Log(title + " completed."); }
        catch (Exception ex) { Log(SafeError(ex)); }
        finally { SetBusy(false); }
    }
    private async void RefreshLatest_Click(object sender, RoutedEventArgs e) => await RefreshLatest();

    private async Task RefreshLatest()
    {
        if (checkingLatest || busy) return;
        checkingLatest = true;
        RefreshVersionButton.IsEnabled = false;
        // Only a placeholder value is replaced by the fetched version; a version the user typed or
        // picked is kept.
        var replaceSelection = VersionBox.Text is "Latest stable" or "Checking..." or "";
        if (replaceSelection) VersionBox.Text = "Checking...";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var latest = await new RouterOsReleaseClient(http).Latest();
            var current = VersionBox.Text;
            VersionBox.ItemsSource = new[] { latest, "Latest stable" };
            // The text is read again after the await, so if the user typed during the check, their
            // entry wins; otherwise "Checking..." becomes the fetched version.
            VersionBox.Text = replaceSelection && current == "Checking..." ? latest : current;
            Log($"Latest stable RouterOS: {latest}");
        }
        catch (Exception) { if (VersionBox.Text == "Checking...") VersionBox.Text = "Latest stable"; Log("Latest version check failed. Check PC Internet and click Refresh. No cached version is assumed."); }
        finally { checkingLatest = false; RefreshVersionButton.IsEnabled = !busy; }
    }

    private async void Install_Click(object sender, RoutedEventArgs e) => await Install(false);

    private async void AutoUpdate_Click(object sender, RoutedEventArgs e) => await Install(true);

    /// <summary>
    /// With automatic set, RouterOS and the detected WiFi package are installed at the latest
    /// stable version; otherwise the check boxes and VersionBox decide. All packages are downloaded
    /// first, then uploaded, and the router is rebooted.
    /// </summary>
    private async Task Install(bool automatic)
    {
        if (checkingLatest) { Log("Wait for the latest version check to finish."); return; }
        if (busy || router is null) return;
        if (MessageBox.Show(this, "Install selected packages and reboot the router? Reconnect afterwards to verify installation.", "Install", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        var packages = new List<string>();
        if (automatic || RouterOsCheck.IsChecked == true) packages.Add("routeros");
        // A WiFi package is added only when one was detected on the router.
        if (wifiPackage is not null) { if (automatic || WifiCheck.IsChecked == true) packages.Add(wifiPackage); }
        if (packages.Count == 0) { Log("Select at least one component."); return; }
        var version = automatic ? "Latest stable" : VersionBox.Text.Trim(); SetBusy(true);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            if (version == "Latest stable") version = await new RouterOsReleaseClient(http).Latest();
            // Shows the resolved version, so "Latest stable" is replaced by the real number.
            VersionBox.Text = version;
            // Both values go into file names and the download URL, so they must match these
            // patterns: a 7.x version with an optional third part and beta or rc suffix, and one
            // of the listed architecture names.
            if (!Regex.IsMatch(version, @"^7\.\d+(?:\.\d+)?(?:beta\d+|rc\d+)?$") || !Regex.IsMatch(architecture, "^(arm|arm64|mipsbe|mmips|smips|tile|ppc|x86|x86_64|amd64)$")) throw new InvalidOperationException("Invalid version or architecture.");
            var files = new List<(string Name, byte[] Bytes)>();
            foreach (var packagePrefix in packages)
            {
                // x86-family packages carry no architecture suffix. For 7.16.1, arm64 gives
                // "routeros-7.16.1-arm64.npk" and x86 gives "routeros-7.16.1.npk".
                var name = architecture is "x86" or "x86_64" or "amd64"
                    ? $"{packagePrefix}-{version}.npk"
                    : $"{packagePrefix}-{version}-{architecture}.npk";
                var lastPercent = -1;
                // Each package gets its own five-minute cancellation window, on top of the
                // HttpClient timeout.
                using var downloadTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                var bytes = await new RouterOsPackageDownloader(http).DownloadCached(new Uri($"https://download.mikrotik.com/routeros/{version}/{name}"), (received, total) =>
                    {
                        // With a known total the status updates only when the whole percent
                        // changes: 5,242,880 of 10,485,760 bytes gives 50%. With an unknown total,
                        // percent is -1 and the kilobyte count is shown on every call.
                        var percent = total is > 0 ? (int)Math.Min(100, received * 100 / total.Value) : -1;
                        if (percent == lastPercent && percent >= 0) return;
                        lastPercent = percent;
                        LoginStatus.Text = total is > 0 ? $"Downloading {name}: {percent}%" : $"Downloading {name}: {received / 1024:N0} KB";
                        RunStatus.Text = LoginStatus.Text;
                    }, Log, downloadTimeout.Token);
                Log($"Package ready: {name}");
                files.Add((name, bytes));
            }
            LoginStatus.Text = RunStatus.Text = "Uploading packages to router…";
            await Task.Run(() =>
            {
                foreach (var file in files) router!.UploadPackage(file.Name, file.Bytes);
                // The reboot is queued with :execute, so the command can return before the router
                // goes down.
                router!.Checked(":execute {/system reboot}");
            });
            Log("Packages uploaded; reboot requested. Reconnect to verify installed version.");
            LoginStatus.Text = "Packages uploaded; reconnect after reboot.";
            // The reboot ends the session, so the connection is dropped and router tools stay
            // disabled until the user reconnects.
            router!.Dispose(); router = null; HomeStatus.Text = "Reconnect after reboot";
        }
        catch (Exception ex) { LoginStatus.Text = "Installation stopped. See log."; Log("Installation stopped: " + SafeError(ex) + " Uploaded packages may remain; reconnect and check router status."); }
        finally { SetBusy(false); }
    }
}
