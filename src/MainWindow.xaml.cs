/*
 * Builds the main window from a device identity kept on disk and the Core services, then, once the
 * window has loaded, fetches app availability; that result decides whether the window closes,
 * whether LAN discovery starts and whether the remote-cast panels are enabled. A five-second
 * DispatcherTimer drives Tick, which refreshes the quota, presence, incoming requests and the
 * outcome of the one outgoing request. Every blocking service call goes through Run, which does
 * the work on a pool thread and returns to the UI thread, so collections and fields are only
 * changed in continuations. The trusted-id set, the set of requests already asked about and the
 * outgoing request id and target carry state from one tick to the next.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Zero.Windows.Core;

namespace Zero.Windows;

/// <summary>
/// Open looks a tab up by comparing a value's ToString() with each TabItem's Tag, so these names
/// must match the Tag strings exactly.
/// </summary>
internal enum HomeTab
{
    /// <summary>Aba principal — Contatos (renomeada de Início em v0.7.0-alpha.3).</summary>
    Home,
    Discovery,
    Sharing,
    Profile
}

/// <summary>
/// Creates the Core services and sets them going. The services block on HTTP, so their calls run
/// off the UI thread through Run, and their messages go to the status line.
/// </summary>
public partial class MainWindow : Window
{
    private readonly string _identityPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zero", "identity.json");
    private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
    private readonly SupabaseRemoteRegistry _registry = new SupabaseRemoteRegistry();
    private readonly FreeCastingQuota _quota = new FreeCastingQuota();
    private readonly SubscriptionManager _subscriptions = new SubscriptionManager();
    private readonly ObservableCollection<CastDevice> _contacts = new ObservableCollection<CastDevice>();
    private readonly ObservableCollection<CastDevice> _nearby = new ObservableCollection<CastDevice>();
    private readonly HashSet<string> _trustedIds = new HashSet<string>();
    private readonly HashSet<string> _askedRequests = new HashSet<string>();
    /// <summary>
    /// The timer is not started here: Begin starts it only after the first contacts fetch succeeds
    /// or fails, and each tick starts it again when it ends.
    /// </summary>
    private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
    private readonly Identity _identity;
    private AppAvailability _availability = new AppAvailability();
    private LanDiscovery? _discovery;
    /// <summary>
    /// Set by OnRequest and cleared by Tick once a session for it is found; _outgoingTarget is set
    /// alongside it and is never cleared.
    /// </summary>
    private string? _outgoingRequestId;
    private CastDevice? _outgoingTarget;

    public MainWindow(string[] args)
    {
        InitializeComponent();
        _identity = LoadIdentity();
        // The suffix is applied before ShowUid so that the UID and QR shown at start already
        // include a suffix claimed in an earlier run.
        _registry.CustomUidSuffix = _identity.UidSuffix ?? string.Empty;
        ContactsList.ItemsSource = _contacts;
        NearbyList.ItemsSource = _nearby;
        ShowUid();
        QuotaText.Text = _quota.StatusText();
        // FirstOrDefault yields null when no arguments are given; a non-null user opens the
        // Profile tab and refreshes the plan in the background.
        var user = SupabaseAuthClient.UserFromLink(args.FirstOrDefault());
        if (user == null)
        {
            // Refresh(null) would overwrite the cached plan with signed_out.
            ShowPlan(_subscriptions.CurrentPlan());
        }
        else
        {
            Open(HomeTab.Profile);
            Run(() => _subscriptions.Refresh(user), ShowPlan);
        }
        _timer.Tick += (_, _) => Tick();
        // If the availability fetch fails, Begin still runs, but with a new AppAvailability in
        // place of the fetched one.
        Loaded += (_, _) => Run(_registry.FetchAppAvailability, Begin, () => Begin(new AppAvailability()));
        Closed += OnClosed;
    }

    private void Begin(AppAvailability availability)
    {
        _availability = availability;
        if (!availability.Enabled)
        {
            // Closing here also raises Closed, so OnClosed runs even though the timer and
            // discovery were never started.
            MessageBox.Show(this, availability.Message, Title);
            Close();
            return;
        }
        if (availability.LanCastEnabled)
        {
            // The window does not advertise: no signal server here has a port to announce.
            _discovery = new LanDiscovery(_identity.DeviceId, () => 0, () => _trustedIds.ToList(), advertise: false, discover: true);
            // The handlers marshal through BeginInvoke because the bound ObservableCollection may
            // only be changed on the UI thread.
            _discovery.DeviceFound += device => Dispatcher.BeginInvoke(new Action(() => Put(_nearby, device)));
            _discovery.DeviceLost += id => Dispatcher.BeginInvoke(new Action(() => Remove(_nearby, id)));
            _discovery.Start();
        }
        ContactsPanel.IsEnabled = ClaimPanel.IsEnabled = availability.RemoteCastEnabled;
        if (!availability.RemoteCastEnabled)
        {
            // With remote cast off, Tick still runs for the quota; its work returns an empty
            // request list and no session, and it restarts the timer.
            Tick();
            return;
        }
        // The trusted set is copied on the UI thread so the pool-thread work never reads a HashSet
        // that Answer may change.
        var trusted = _trustedIds.ToList();
        // Presence first: Refresh also says so when remote sync is not configured. Ticks follow.
        Run(() =>
        {
            _registry.Refresh(_identity.DeviceId, trusted);
            return _registry.FetchTrustedRemoteDevices(_identity.DeviceId);
        }, devices =>
        {
            foreach (var device in devices) Put(_contacts, device);
            _timer.Start();
        }, _timer.Start);
    }

    /// <summary>
    /// Keeps presence, asks about incoming requests, watches an outgoing one and refreshes the
    /// quota. The timer stands still while a tick runs, so ticks never overlap.
    /// </summary>
    private void Tick()
    {
        _timer.Stop();
        QuotaText.Text = _quota.StatusText();
        var remote = _availability.RemoteCastEnabled;
        // These locals are read before Run, so the background work uses the values from the start
        // of the tick even if the fields change meanwhile.
        var trusted = _trustedIds.ToList();
        var outgoing = _outgoingRequestId;
        var target = _outgoingTarget;
        Run(() =>
        {
            _quota.Refresh();
            if (!remote) return Tuple.Create<IList<RemoteCastRequest>, RemoteSession?>(new List<RemoteCastRequest>(), null);
            _registry.Refresh(_identity.DeviceId, trusted);
            // The target is non-null whenever outgoing is, because OnRequest sets the two
            // together.
            var session = outgoing == null ? null : _registry.FindSession(outgoing, _identity.DeviceId, target!.Id);
            return Tuple.Create(_registry.FetchPendingRequests(_identity.DeviceId), session);
        }, result =>
        {
            // The id comparison discards a result for an old request if the user sent a new one
            // while this tick was running.
            if (result.Item2 != null && outgoing == _outgoingRequestId)
            {
                _outgoingRequestId = null;
                StatusText.Text = target!.Name + " accepted your request.";
            }
            // HashSet.Add returns false for an id already seen, so each pending request is asked
            // about once, however many ticks report it.
            foreach (var request in result.Item1.Where(request => _askedRequests.Add(request.Id)))
            {
                Answer(request);
            }
            _timer.Start();
        }, _timer.Start);
    }

    private void Answer(RemoteCastRequest request)
    {
        var accepted = MessageBox.Show(this, request.RequesterName + " (" + request.RequesterUid + ") asks to see this screen. Accept?", Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        // Premium accounts skip the free quota; otherwise an accept with no quota left is turned
        // into a decline, and that decline is what gets sent.
        if (accepted && !_subscriptions.IsPremium() && !_quota.CanStart())
        {
            StatusText.Text = _quota.StatusText();
            accepted = false;
        }
        Run(() =>
        {
            _registry.RespondToRemoteRequest(request, _identity.DeviceId, accepted);
            // A declined request creates no session, so the continuation returns without trusting
            // the requester.
            return accepted ? _registry.CreateSession(request, _identity.DeviceId) : null;
        }, session =>
        {
            if (session == null) return;
            // The requester joins the trusted set only after a session is created, and the next
            // presence refresh sends it.
            _trustedIds.Add(request.RequesterId);
            StatusText.Text = "Session with " + request.RequesterName + " is starting.";
        });
    }

    private void OnSearch(object sender, RoutedEventArgs e)
    {
        var uid = UidBox.Text;
        Run(() => _registry.SearchDeviceByUid(uid, _identity.DeviceId), device =>
        {
            StatusText.Text = device == null ? "No device with that UID is online." : "Found " + device.Name + ".";
            if (device == null) return;
            Put(_contacts, device);
            ContactsList.SelectedItem = device;
        });
    }

    private void OnRequest(object sender, RoutedEventArgs e)
    {
        if (ContactsList.SelectedItem is not CastDevice target)
        {
            StatusText.Text = "Select a device first.";
            return;
        }
        // Copying the field keeps the request settings fixed at the moment of the click.
        var availability = _availability;
        Run(() => _registry.SendRemoteCastRequest(target.Id, target.Address, _identity.DeviceId, false, availability.DefaultAdaptiveQuality, availability.DefaultResolutionHeight, availability.DefaultFramesPerSecond), id =>
        {
            _outgoingRequestId = id;
            _outgoingTarget = target;
            StatusText.Text = "Waiting for " + target.Name + " to accept.";
        });
    }

    private void OnRefreshNearby(object sender, RoutedEventArgs e)
    {
        _discovery?.Refresh();
    }

    private void OnClaim(object sender, RoutedEventArgs e)
    {
        var suffix = ClaimBox.Text;
        var trusted = _trustedIds.ToList();
        // The suffix is stored and saved only after ClaimUid succeeds; a failure leaves the old
        // suffix and shows the error.
        Run(() => _registry.ClaimUid(_identity.DeviceId, suffix, trusted), uid =>
        {
            _registry.CustomUidSuffix = _identity.UidSuffix = suffix;
            SaveIdentity(_identity);
            ShowUid();
            StatusText.Text = "Your UID is " + uid + ".";
        });
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _timer.Stop();
        _discovery?.Dispose();
        // Errors are swallowed so that a failed network call cannot throw while the window is
        // closing.
        try { _registry.HidePublicPresence(_identity.DeviceId); } catch { }
    }

    /// <summary>Runs a blocking service call off the UI thread; a failure's message goes to the status line.</summary>
    private void Run<T>(Func<T> work, Action<T> done, Action? failed = null)
    {
        // The continuation is scheduled on the caller's synchronization context, so Run must be
        // called from the UI thread for done, failed and the status line to run there.
        Task.Run(work).ContinueWith(task =>
        {
            if (!task.IsFaulted)
            {
                done(task.Result);
                return;
            }
            // GetBaseException unwraps the AggregateException that Task.Run puts around the thrown
            // exception.
            StatusText.Text = task.Exception!.GetBaseException().Message;
            failed?.Invoke();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void ShowUid()
    {
        UidText.Text = _registry.UidForDevice(_identity.DeviceId);
        QrImage.Source = QrCodeRenderer.Render(UidText.Text, 240);
    }

    private void ShowPlan(SubscriptionPlan plan)
    {
        PlanText.Text = "Plan: " + plan.Name + " (" + plan.Status + ")";
    }

    private void Open(HomeTab tab)
    {
        // First throws if no TabItem has a Tag equal to the tab name.
        Tabs.SelectedItem = Tabs.Items.OfType<TabItem>().First(item => (string)item.Tag == tab.ToString());
    }

    private static void Put(ObservableCollection<CastDevice> devices, CastDevice device)
    {
        // Removing by id before adding makes Put a replace: a device seen again shows its newest
        // data and moves to the end.
        Remove(devices, device.Id);
        devices.Add(device);
    }

    private static void Remove(ObservableCollection<CastDevice> devices, string id)
    {
        // ToList takes a copy first, since removing items while enumerating the collection itself
        // would throw.
        foreach (var old in devices.Where(x => x.Id == id).ToList()) devices.Remove(old);
    }

    /// <summary>The device id, made once, and the UID suffix the user claimed, kept beside the other services' files.</summary>
    private Identity LoadIdentity()
    {
        try
        {
            var loaded = _json.Deserialize<Identity>(File.ReadAllText(_identityPath));
            // A missing file, unreadable JSON, a null result or a blank DeviceId all fall through
            // to creating a new identity.
            if (!string.IsNullOrWhiteSpace(loaded?.DeviceId)) return loaded!;
        }
        catch
        {
        }
        // SaveIdentity swallows write errors, so if saving fails, the next start creates yet
        // another device id.
        var created = new Identity { DeviceId = Guid.NewGuid().ToString(), UidSuffix = string.Empty };
        SaveIdentity(created);
        return created;
    }

    private void SaveIdentity(Identity identity)
    {
        try { File.WriteAllText(_identityPath, _json.Serialize(identity)); } catch { }
    }

    private sealed class Identity
    {
        public string DeviceId { get; set; } = string.Empty;
        public string? UidSuffix { get; set; }
    }
}
