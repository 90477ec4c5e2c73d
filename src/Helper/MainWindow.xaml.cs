using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using MeldeZo.Helper.Engine;

namespace MeldeZo.Helper;

public partial class MainWindow : Window
{
    private readonly SupportSession _session;
    private readonly ObservableCollection<Activity> _activities = new();
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(1) };

    public MainWindow()
    {
        InitializeComponent();
        var options = App.LoadOptions();
        NameText.Text = options.DisplayName;
        ActivityList.ItemsSource = _activities;
        _session = new SupportSession(options);
        // The session reports from its own threads; the window is updated on its own.
        _session.Changed += () => Dispatcher.BeginInvoke(new Action(ShowState));
        _session.Requests.Started += activity => Dispatcher.BeginInvoke(new Action(() =>
        {
            // Newest first.
            _activities.Insert(0, activity);
            activity.Changed += () => Dispatcher.BeginInvoke(new Action(() => { ActivityList.Items.Refresh(); ShowDetail(); }));
        }));
        ActivityList.SelectionChanged += (_, _) => ShowDetail();
        // A running command's output grows without a status change.
        _refresh.Tick += (_, _) => ShowDetail();
        _refresh.Start();
        EndButton.Click += async (_, _) => await _session.EndAsync();
        Closing += (_, _) => _session.EndAsync().Wait(TimeSpan.FromSeconds(3));
        Loaded += async (_, _) => await _session.RunAsync();
    }

    private void ShowState()
    {
        StateText.Text = _session.State switch
        {
            ClientState.Connecting => "Connecting to the support service...",
            ClientState.WaitingForOwner => "Waiting for your supporter to come online...",
            ClientState.ShowingCode => "Read this code to your supporter. It must match the code on their screen:",
            ClientState.Connected => "Connected. Your supporter can now work on this PC; everything they do is listed below.",
            ClientState.Reconnecting => "The connection was lost. Reconnecting...",
            _ => "The session has ended.",
        };
        CodeText.Text = _session.Code;
        EndButton.IsEnabled = _session.State != ClientState.Ended;
    }

    private void ShowDetail()
    {
        var text = ActivityList.SelectedItem is Activity a ? $"{a.Verb} {a.Summary}\n{a.Status}\n\n{a.Detail}\n\n{a.Output()}" : "";
        // Setting the same text again would reset the reader's scroll position.
        if (DetailText.Text != text) DetailText.Text = text;
    }
}
