/*
 * Plays one request at a time through the shared LibVLC player held by Playback, driving WPF
 * overlay controls for live channels, movies and series episodes. Start either runs StartCore at
 * once or parks it in _pending until OnLoaded has initialised and attached the player. StartCore
 * then picks PlayChannel, PlayEpisode or PlayMovie, and all three funnel into PlayUrl. Player
 * events arrive off the UI thread and are queued through Ui onto the dispatcher, where the On*
 * handlers update the status box, the seek bar and watch progress. The _active flag, set by Start
 * and cleared by Close, makes handlers that run after closing return early; subtitle restore
 * polling, live reconnects and the TV-guide display hang off the same flow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Iptv.Infrastructure;
using Iptv.Models;
using Iptv.Services;
using LibVLCSharp.Shared;
using System.Windows.Threading;

namespace Iptv.Views
{
    /// <summary>
    /// Spelaren: ett VideoView som visar LibVLC:s delade <see cref="MediaPlayer"/>, med kanallista,
    /// transportrad, undertext-/ljudspår och TV-guide för live-kanaler.
    /// </summary>
    public partial class PlayerView
    {
        /// <summary>
        /// Current request, set by StartCore and cleared by Close. PlayEpisode writes its clamped
        /// index back into EpisodeIndex, so Retry, Step and OnEnded read the episode position from
        /// here.
        /// </summary>
        private PlayRequest? _req;
        /// <summary>
        /// Channel playing in a live request, null otherwise. Step, ChannelList_Click and
        /// LoadEpgAsync compare against it by reference to find the position or drop stale guide
        /// results.
        /// </summary>
        private MediaItem? _channel;
        /// <summary>
        /// Cancels an in-flight guide fetch when another channel's guide is requested or the view
        /// closes.
        /// </summary>
        private CancellationTokenSource? _epgCts;
        /// <summary>
        /// Start that arrived before the player was attached; only the latest one is kept, OnLoaded
        /// runs it and Close discards it.
        /// </summary>
        private Action? _pending;
        /// <summary>
        /// _seeking is true while the seek thumb is dragged; _updatingSeek is set around
        /// code-driven Seek changes so Seek_ValueChanged does not send them back to the player as
        /// user seeks.
        /// </summary>
        private bool _attached, _isLive, _seeking, _updatingSeek, _isPlaying, _muted, _fullscreen;
        /// <summary>
        /// _active is true between Start and Close. _sideVisible is the user's channel-list toggle
        /// and is kept across requests.
        /// </summary>
        private bool _active, _sideVisible = true;
        /// <summary>
        /// Live reconnect attempts. OnEnded and OnError both increment it; a new start, a channel
        /// change, a successful Playing event and a manual Retry set it back to zero.
        /// </summary>
        private int _retries;
        /// <summary>
        /// Last URL handed to PlayUrl; the retry timer, live resume-after-pause and Retry replay
        /// it, and empty means there is nothing to replay.
        /// </summary>
        private string _currentUrl = "";
        /// <summary>
        /// Ensures only the first buffering event after each PlayUrl is logged.
        /// </summary>
        private bool _loggedBuffering;
        /// <summary>
        /// Watch-progress key of the movie or episode playing; null for live, which makes
        /// SaveProgress skip reporting.
        /// </summary>
        private string? _progressKey;
        private MediaItem? _progressSeries;
        private Episode? _progressEpisode;
        /// <summary>
        /// _resumeTo is the position in milliseconds to jump to on the first Playing event;
        /// _lastTime is the last known position and _length the duration, both in milliseconds.
        /// </summary>
        private long _resumeTo, _lastTime, _length;
        /// <summary>
        /// When SaveProgress last ran; OnTime uses it to report at most about every 5 seconds.
        /// </summary>
        private DateTime _lastReport;
        /// <summary>
        /// Key the subtitle choice is stored under: the movie key for films, the series key for
        /// episodes so one choice covers every episode of a series.
        /// </summary>
        private string? _subKey;
        // Hur länge uppspelningen har försökt starta, i loggen.
        private readonly Stopwatch _playClock = new();
        private readonly AppState _state = AppState.Current;
        /// <summary>
        /// Hides the controls 3 seconds after the last ShowControls call.
        /// </summary>
        private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Refreshes the now/next guide text every 30 seconds once a guide has been fetched.
        /// </summary>
        private readonly DispatcherTimer _epgTimer = new() { Interval = TimeSpan.FromSeconds(30) };
        // Återanslutning av en live-kanal efter en kort paus.
        private readonly DispatcherTimer _retryTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Hides the resume toast 8 seconds after OnPlaying shows it.
        /// </summary>
        private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// Polls ApplySavedSubtitle every 1.5 seconds; with the cut-off at six tries, polling lasts
        /// about 9 seconds at most.
        /// </summary>
        private readonly DispatcherTimer _subTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
        private readonly Debouncer _search = new(200);
        /// <summary>
        /// Guide entries for _channel, replaced wholesale; empty until a fetch returns.
        /// </summary>
        private List<EpgEntry> _epg = [];

        public PlayerView()
        {
            InitializeComponent();
            _hideTimer.Tick += (_, _) => HideControls();
            // One-shot: the tick stops the timer before hiding the toast.
            _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); ResumeToast.Visibility = Visibility.Collapsed; };
            _subTimer.Tick += (_, _) => ApplySavedSubtitle();
            _epgTimer.Tick += (_, _) => UpdateEpgDisplay();
            // The tick stops the timer so a reconnect happens once per Start. _active and
            // _currentUrl are checked again because Close may have run during the 2-second wait.
            // Playback.Play is called directly instead of PlayUrl, so the play clock and seek bar
            // are left as they were.
            _retryTimer.Tick += (_, _) =>
            {
                _retryTimer.Stop();
                if (_active && _currentUrl.Length > 0)
                    Playback.Play(_currentUrl, _isLive);
            };
            // Track the user's scrubbing so dragging is smooth; the position is applied when the drag ends.
            Seek.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
                new System.Windows.Controls.Primitives.DragStartedEventHandler((_, _) => _seeking = true));
            Seek.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
                new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, _) =>
                {
                    _seeking = false;
                    // The drag's end position is sent to the player once here; while dragging,
                    // Seek_ValueChanged ignores the moving value because _seeking is set.
                    var t = (long)Seek.Value;
                    Playback.Run(mp => mp.Time = t);
                }));
            // Any Volume_ValueChanged this raises only writes settings, because _attached is still
            // false and the player is not touched.
            Volume.Value = _state.Settings.Volume;
            Loaded += OnLoaded;
        }

        // Kopplar spelaren till VideoView första gången vyn laddas och kör en start som väntat på det.
        private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Loaded can fire each time the view enters the visual tree; _attached makes the
            // player binding and event subscriptions happen once.
            if (!_attached)
            {
                // LibVLC is initialised lazily on first load; the await lets another Loaded run in
                // between, which the check after it covers.
                if (!Playback.IsReady)
                {
                    ShowStatus("Startar spelaren…", true);
                    try { await Playback.InitializeAsync(); }
                    catch (Exception ex)
                    {
                        // On failure _attached stays false and _pending is left in place, so a
                        // later Loaded tries initialisation again and can still run the waiting
                        // start.
                        Log.Info("VLC kunde inte startas: " + ex.GetBaseException().Message);
                        ShowError("Spelaren kunde inte startas. Prova att installera om programmet.");
                        return;
                    }
                    if (_attached) return;   // ett tidigare Loaded hann koppla in spelaren medan vi väntade
                }
                var player = Playback.Player;
                // Binds the on-screen VideoView to the single shared player.
                Video.MediaPlayer = player;
                // Logs seconds since PlayUrl restarted the play clock, then shows the connecting
                // status on the UI thread.
                player.Opening += (_, _) =>
                {
                    Log.Info($"VLC: ansluter (+{_playClock.Elapsed.TotalSeconds:0.0} s)");
                    Ui(() => ShowStatus("Ansluter…", true));
                };
                player.Playing += (_, _) => Ui(OnPlaying);
                player.Paused += (_, _) => Ui(() => SetPlaying(false));
                // The event value is read on the player's thread and captured as a plain number
                // before the closure is queued to the dispatcher.
                player.Buffering += (_, a) => { var c = a.Cache; Ui(() => OnBuffering(c)); };
                player.EndReached += (_, _) => Ui(OnEnded);
                player.EncounteredError += (_, _) =>
                {
                    Log.Info($"VLC: fel vid uppspelning (+{_playClock.Elapsed.TotalSeconds:0.0} s)");
                    Ui(OnError);
                };
                player.TimeChanged += (_, a) => { var t = a.Time; Ui(() => OnTime(t)); };
                player.LengthChanged += (_, a) => { var l = a.Length; Ui(() => OnLength(l)); };
                // The slider's volume is applied now, since earlier ValueChanged calls skipped the
                // player.
                player.Volume = (int)Volume.Value;
                _attached = true;
            }
            // A deferred start is taken and cleared before running, then queued at Background
            // priority so it runs after higher-priority dispatcher work such as layout.
            var pending = _pending;
            if (pending != null)
            {
                _pending = null;
                _ = Dispatcher.InvokeAsync(pending, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// BeginInvoke queues without waiting, so player event threads never block on the UI
        /// thread.
        /// </summary>
        private void Ui(Action a) => Dispatcher.BeginInvoke(a);

        // VideoView visar overlayen i ett eget fönster; tangenter som trycks där når inte vyns fönster,
        // så de kopplas direkt till overlayens fönster.
        private void Overlay_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only when the overlay sits in a different window from the view does its key handling
            // need hooking.
            var w = System.Windows.Window.GetWindow(Overlay);
            if (w != null && w != System.Windows.Window.GetWindow(this))
            {
                // Removing before adding keeps repeated Loaded events from subscribing the handler
                // twice.
                w.PreviewKeyDown -= OverlayWindow_PreviewKeyDown;
                w.PreviewKeyDown += OverlayWindow_PreviewKeyDown;
            }
        }

        private void OverlayWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (HandleKey(e.Key)) e.Handled = true;
        }

        public void Start(PlayRequest req)
        {
            // _active is set before a possible deferral so StartCore's check passes; a Close in
            // between clears both _active and _pending.
            _active = true;
            Overlay.Visibility = Visibility.Visible;
            if (!IsLoaded || !_attached) { _pending = () => StartCore(req); return; }
            StartCore(req);
        }

        private void StartCore(PlayRequest req)
        {
            if (!_active) return;   // stängd innan den väntande starten hann köras
            _req = req;
            _isLive = req.Item.Kind == ContentKind.Live;
            _retries = 0;
            // The channel list is offered only for live playback with more than one channel.
            bool hasList = _isLive && req.Channels is { Count: > 1 };
            ListToggle.Visibility = hasList ? Visibility.Visible : Visibility.Collapsed;
            // Clearing the search text triggers ChannelSearch_Changed, whose debounced filter
            // later restores the full channel list for an empty query.
            ChannelSearch.Text = "";
            if (hasList) ChannelList.ItemsSource = req.Channels;
            ApplySideLayout(hasList);
            LiveBadge.Visibility = _isLive ? Visibility.Visible : Visibility.Collapsed;
            // Both are enabled here; PlayEpisode then disables them at the first and last episode.
            PrevButton.IsEnabled = NextButton.IsEnabled = true;
            // Hidden until OnLength reports a usable duration.
            SeekRow.Visibility = Visibility.Collapsed;
            InfoPanel.Visibility = _isLive && !_fullscreen ? Visibility.Visible : Visibility.Collapsed;
            // && binds tighter than ||, so this reads as (live with more than one channel) or
            // (more than one episode).
            var vis = _isLive && req.Channels is { Count: > 1 } || req.Episodes is { Count: > 1 }
                ? Visibility.Visible : Visibility.Collapsed;
            NextButton.Visibility = vis; PrevButton.Visibility = vis;

            // Live requests play the item as a channel, requests carrying episodes play the
            // requested episode, and anything else plays as a movie.
            if (_isLive) PlayChannel(req.Item);
            else if (req.Episodes is { Count: > 0 }) PlayEpisode(req.EpisodeIndex);
            else PlayMovie(req.Item);
            ShowControls();
            // Focus lets the view receive the playback keys right away.
            Focus();
        }

        public void Close()
        {
            // Saved with commit first, while _progressKey and _lastTime still describe the title
            // that was playing.
            SaveProgress(commit: true);
            _progressKey = null;
            _subTimer.Stop(); _subKey = null;
            _toastTimer.Stop(); ResumeToast.Visibility = Visibility.Collapsed;
            // With _active false, player events already queued to the dispatcher still run but
            // return immediately.
            _active = false;
            _pending = null;
            _retryTimer.Stop();
            _hideTimer.Stop(); _epgTimer.Stop(); _epgCts?.Cancel();
            _currentUrl = "";
            Playback.Stop();
            Overlay.Visibility = Visibility.Collapsed;
            Overlay.Cursor = null;
            HideStatus();
            _req = null; _channel = null;
        }

        private void PlayUrl(string url, bool live)
        {
            _retryTimer.Stop();
            // An empty URL shows an error and leaves _currentUrl at its previous value.
            if (string.IsNullOrWhiteSpace(url))
            {
                ShowError("Kunde inte skapa en uppspelningslänk för det här objektet.");
                return;
            }
            _currentUrl = url;
            // Restarting the clock times this start; OnPlaying stops it on the first Playing
            // event.
            _playClock.Restart();
            _loggedBuffering = false;
            Log.Info("Uppspelning begärd: "
                + (live ? "Live-TV" : (_req?.Episodes is { Count: > 0 } ? "avsnitt" : "film"))
                + (AppState.Current.IsRefreshing ? " (listan uppdateras samtidigt)" : ""));
            // Callers save the previous title's progress before this, so clearing position and
            // length here does not lose it.
            _lastTime = 0; _length = 0;
            ResetSeek();
            ShowStatus("Ansluter…", true);
            Playback.Play(url, live);
        }

        // ---- items -------------------------------------------------------------------------

        private void PlayChannel(MediaItem item)
        {
            // Live channels have no watch progress, resume point or subtitle restore.
            _progressKey = null;
            _subKey = null;
            _resumeTo = 0;
            _channel = item;
            _retries = 0;
            TitleText.Text = OverlayTitle.Text = item.Title;
            // Falls back to "Live-TV" when the item's category is not found in the library's live
            // categories.
            SubtitleText.Text = _state.Library.LiveCategories.FirstOrDefault(c => c.Id == item.CategoryId)?.Name ?? "Live-TV";
            FavToggle.IsChecked = item.IsFavorite;
            FavToggle.Visibility = Visibility.Visible;
            _state.RememberChannel(item);
            // The channel is selected and scrolled to only if it is in the list shown, which a
            // search filter may have narrowed.
            if (ChannelList.ItemsSource is IEnumerable<MediaItem> list && list.Contains(item))
            {
                ChannelList.SelectedItem = item;
                ChannelList.ScrollIntoView(item);
            }
            PlayUrl(Playback.UrlFor(item), live: true);
            // Fire-and-forget; LoadEpgAsync drops its result if another channel has been chosen by
            // the time it returns.
            _ = LoadEpgAsync(item);
        }

        private void PlayMovie(MediaItem item)
        {
            _channel = null;
            TitleText.Text = OverlayTitle.Text = item.Title;
            var details = new List<string>();
            if (item.Year is int y) details.Add(y.ToString());
            if (!string.IsNullOrWhiteSpace(item.Genre)) details.Add(item.Genre!);
            SubtitleText.Text = details.Count > 0 ? string.Join(" · ", details) : "Film";
            FavToggle.IsChecked = item.IsFavorite;
            FavToggle.Visibility = Visibility.Visible;
            // Flushes the previous title's position under its own key before the key is switched.
            SaveProgress(false);
            _progressKey = WatchProgress.MovieKey(item);
            _subKey = _progressKey;
            _progressSeries = null;
            _progressEpisode = null;
            // StartOver forces the start; otherwise playback resumes from the saved position,
            // which OnPlaying applies.
            _resumeTo = _req?.StartOver == true ? 0 : WatchProgress.ResumePosition(_progressKey);
            PlayUrl(Playback.UrlFor(item), live: false);
        }

        private void PlayEpisode(int index)
        {
            // The pattern also fails when _req is null, so the method does nothing without a
            // request.
            if (_req?.Episodes is not { Count: > 0 } eps) return;
            // Out-of-range indexes clamp: with 5 episodes, index 7 becomes 4 and -1 becomes 0.
            index = Math.Clamp(index, 0, eps.Count - 1);
            _req.EpisodeIndex = index;
            var episode = eps[index];
            TitleText.Text = _req.Item.Title;
            SubtitleText.Text = episode.Code + " · " + episode.Title;
            OverlayTitle.Text = _req.Item.Title + " – " + episode.Code;
            FavToggle.IsChecked = _req.Item.IsFavorite;
            FavToggle.Visibility = Visibility.Visible;
            // Prev is disabled on the first episode and Next on the last.
            PrevButton.IsEnabled = index > 0;
            NextButton.IsEnabled = index < eps.Count - 1;
            // StartOver is honoured only while no progress key is set, which holds for the episode
            // a fresh request opens; auto-advance and Next resume from saved positions.
            bool startOver = _req.StartOver && _progressKey == null;
            SaveProgress(false);
            _progressSeries = _req.Item;
            _progressEpisode = episode;
            // Progress is kept per episode, while the subtitle choice is shared per series.
            _progressKey = WatchProgress.EpisodeKey(_req.Item, episode);
            _subKey = WatchProgress.SeriesKey(_req.Item);
            _resumeTo = startOver ? 0 : WatchProgress.ResumePosition(_progressKey);
            // Records this episode as the series' current one before playback begins.
            WatchProgress.SetCurrentEpisode(_progressSeries, episode);
            PlayUrl(Playback.UrlFor(episode), live: false);
        }

        // ---- VLC events (marshalled to the UI thread) ---------------------------------------

        private void OnPlaying()
        {
            if (!_active) return;
            // Only the first Playing after PlayUrl logs the start time; Playing after a pause or a
            // timer reconnect finds the clock stopped.
            if (_playClock.IsRunning)
            {
                Log.Info($"VLC: spelar efter {_playClock.Elapsed.TotalSeconds:0.0} s");
                _playClock.Stop();
            }
            // A stream that reaches Playing gets a fresh reconnect budget.
            _retries = 0;
            HideStatus();
            SetPlaying(true);
            // Polling starts only if not already running, so a Playing event after a pause does
            // not restart the try count.
            if (_subKey != null && !_subTimer.IsEnabled)
            {
                // Spårlistan fylls först när VLC läst in mediet – därför en kort pollning
                // innan det sparade undertextvalet kan sättas
                _subTries = 0;
                _subTimer.Start();
            }
            // _resumeTo is cleared before seeking so later Playing events, such as after a pause,
            // do not jump back again.
            if (_resumeTo > 0)
            {
                // New titles start at the saved position, and can offer "Start over"
                var to = _resumeTo;
                _resumeTo = 0;
                Playback.Run(mp => mp.Time = to);
                // Setting _lastTime to the resume point means a save before the next TimeChanged
                // records that point rather than zero; e.g. 754000 ms resumes at 12 min 34 s.
                _lastTime = to;
                ResumeText.Text = "Fortsätter från " + Format.Time(TimeSpan.FromMilliseconds(to));
                ResumeToast.Visibility = Visibility.Visible;
                _toastTimer.Stop();
                _toastTimer.Start();
            }
        }

        private void OnBuffering(float cache)
        {
            // Ignored while an error or end message with the retry button is shown, so buffering
            // does not overwrite it.
            if (!_active || RetryButton.Visibility == Visibility.Visible) return;
            // Logga första buffringen efter en begärd uppspelning: den visar hur långt starten har kommit.
            if (!_loggedBuffering && _playClock.IsRunning)
            {
                _loggedBuffering = true;
                Log.Info($"VLC: börjar ta emot data (+{_playClock.Elapsed.TotalSeconds:0.0} s)");
            }
            // The cache value is a percentage; "{cache:0}" rounds, so 42.7 shows as 43. At 100 the
            // status hides only when already playing, so "Ansluter…" stays until Playing arrives.
            if (cache < 100)
                ShowStatus($"Buffrar… {cache:0} %", true);
            else if (_isPlaying)
                HideStatus();
        }

        private void OnEnded()
        {
            if (!_active) return;
            SetPlaying(false);
            // For live, the end of a stream is treated as a dropped connection.
            if (_isLive)
            {
                // Post-increment allows three reconnects (counter 0, 1, 2); the fourth end shows
                // the error. The counter is shared with OnError.
                if (_retries++ < 3)
                {
                    ShowStatus("Anslutningen bröts – ansluter igen…", true);
                    _retryTimer.Start();
                }
                else ShowError("Kanalen slutade sända. Den kan vara tillfälligt nere.");
            }
            else
            {
                // "Fortsätt titta" ska hamna vid slutet, inte vid den senast sparade positionen
                if (_progressKey != null && _length > 0)
                {
                    // Setting the position to the full length saves the title as watched to its
                    // end.
                    _lastTime = _length;
                    SaveProgress(false);
                }
                // Auto-advances while a later episode exists; PlayEpisode saves the finished one
                // before switching keys.
                if (_req?.Episodes is { } eps && _req.EpisodeIndex < eps.Count - 1)
                {
                    ShowStatus("Nästa avsnitt startar…", true);
                    PlayEpisode(_req.EpisodeIndex + 1);
                }
                else
                {
                    // The retry button is relabelled so the same button replays the title.
                    ShowStatus("Slut", false);
                    RetryButton.Content = "Spela igen";
                    RetryButton.Visibility = Visibility.Visible;
                    ShowControls();
                }
            }
        }

        private void OnError()
        {
            if (!_active) return;
            SetPlaying(false);
            // Live errors get up to two reconnects (counter 0 and 1) from the budget shared with
            // OnEnded before the error message is shown.
            if (_isLive && _retries++ < 2)
            {
                ShowStatus("Kunde inte ansluta – försöker igen…", true);
                _retryTimer.Start();
                return;
            }
            // Counts as expired only if the active account has an expiry date and it is already
            // past; the message otherwise depends on live versus on-demand.
            bool expired = _state.Active is { ExpiresAt: { } exp } && exp < DateTime.Now;
            ShowError(expired
                ? "Kunde inte spela upp. Abonnemanget verkar ha gått ut."
                : _isLive
                    ? "Kunde inte spela upp kanalen. Den kan vara tillfälligt nere, eller så används alla anslutningar i abonnemanget."
                    : "Kunde inte spela upp. Filen kan saknas hos leverantören.");
        }

        private void OnTime(long time)
        {
            // Live streams have no timeline, so times are ignored.
            if (!_active || _isLive) return;
            TimeText.Text = Format.Time(TimeSpan.FromMilliseconds(time));
            // No position is recorded while a resume jump is pending, so the early near-zero times
            // do not replace the saved point.
            if (time > 0 && _resumeTo == 0)
            {
                _lastTime = time;
                // Report progress periodically so it survives a crash or power loss
                if (DateTime.Now - _lastReport > TimeSpan.FromSeconds(5)) SaveProgress(false);
            }
            // While the user drags, the thumb follows the mouse, not the player.
            if (_seeking) return;
            _updatingSeek = true;
            // Seek.Maximum is 1 after ResetSeek until OnLength runs, so early times are clamped to
            // it.
            Seek.Value = Math.Min(time, Seek.Maximum);
            _updatingSeek = false;
        }

        private void OnLength(long length)
        {
            if (!_active) return;
            // Zero or negative length, or a live stream, leaves the seek row hidden and keeps
            // _length as it was.
            if (!_isLive && length > 0) _length = length;
            bool seekable = !_isLive && length > 0;
            SeekRow.Visibility = seekable ? Visibility.Visible : Visibility.Collapsed;
            if (!seekable) return;
            _updatingSeek = true;
            Seek.Maximum = length;
            _updatingSeek = false;
            LengthText.Text = Format.Time(TimeSpan.FromMilliseconds(length));
        }

        // ---- watch progress -----------------------------------------------------------------

        /// <summary>Save the current position. Throttle during playback; commit on stop.</summary>
        private void SaveProgress(bool commit)
        {
            // Nothing is reported for live or before any position is known, but _lastReport still
            // updates so the throttle restarts.
            if (_progressKey != null && _lastTime > 0)
                WatchProgress.Report(_progressKey, _lastTime, _length, _progressSeries, _progressEpisode);
            _lastReport = DateTime.Now;
            // Only Close passes commit: true; periodic and title-switch saves only report.
            if (commit) WatchProgress.Commit();
        }

        private void StartOver_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _toastTimer.Stop();
            ResumeToast.Visibility = Visibility.Collapsed;
            // Clearing _resumeTo also cancels a resume jump if Playing has not arrived yet.
            _resumeTo = 0;
            _lastTime = 0;
            Playback.Run(mp => mp.Time = 0);
            // Drops the saved progress so the title is not resumed next time.
            if (_progressKey != null) WatchProgress.Reset(_progressKey);
            ShowControls();
        }

        private void ResetSeek()
        {
            _updatingSeek = true;
            Seek.Value = 0;
            // A maximum of 1 marks the length as unknown; SeekBy checks for it.
            Seek.Maximum = 1;
            _updatingSeek = false;
            TimeText.Text = LengthText.Text = "0:00";
            SeekRow.Visibility = Visibility.Collapsed;
        }

        // ---- status overlay & controls ------------------------------------------------------

        private void ShowStatus(string text, bool busy)
        {
            StatusText.Text = text;
            StatusProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // Any status hides the retry button; ShowError shows it again, and its visibility then
            // marks the error/end state that OnBuffering and TogglePause check.
            RetryButton.Visibility = Visibility.Collapsed;
            StatusBox.Visibility = Visibility.Visible;
        }

        private void ShowError(string text)
        {
            ShowStatus(text, false);
            RetryButton.Content = "Försök igen";
            RetryButton.Visibility = Visibility.Visible;
            ShowControls();
        }

        private void HideStatus() => StatusBox.Visibility = Visibility.Collapsed;

        private void SetPlaying(bool playing)
        {
            _isPlaying = playing;
            // Swaps the button's glyph between its playing and paused forms.
            PlayPauseButton.Content = playing ? "\uE769" : "\uE768";
            // Stopping or pausing keeps the controls on screen.
            if (!playing) ShowControls();
        }

        private void PlayPause_Click(object sender, System.Windows.RoutedEventArgs e) => TogglePause();

        private void TogglePause()
        {
            // In the error or end state, play/pause acts as a retry.
            if (StatusBox.Visibility == Visibility.Visible && RetryButton.Visibility == Visibility.Visible)
            {
                Retry();
                return;
            }
            // Live has no pause: the stream is stopped, and play calls PlayUrl again with the same
            // URL, reconnecting at the live point.
            if (_isLive && _isPlaying)
            {
                Playback.Run(mp => mp.Stop()); // live has no pause: stop, and "play" reconnects
                SetPlaying(false);
                ShowStatus("Pausad", false);
            }
            else if (_isLive)
            {
                PlayUrl(_currentUrl, live: true);
            }
            else
            {
                // The check runs inside Run, so IsPlaying is read from the player when the action
                // executes.
                Playback.Run(mp => { if (mp.IsPlaying) mp.SetPause(true); else mp.SetPause(false); });
            }
        }

        private void Retry_Click(object sender, System.Windows.RoutedEventArgs e) => Retry();

        private void Retry()
        {
            // A manual retry starts with a fresh reconnect budget.
            _retries = 0;
            // Episodes go through PlayEpisode again so the resume position and progress keys are
            // set anew; other titles replay the current URL.
            if (_req?.Episodes is { Count: > 0 } && !_isLive) PlayEpisode(_req.EpisodeIndex);
            else PlayUrl(_currentUrl, _isLive);
        }

        private void Prev_Click(object sender, System.Windows.RoutedEventArgs e) => Step(-1);
        private void Next_Click(object sender, System.Windows.RoutedEventArgs e) => Step(1);

        private void Step(int delta)
        {
            if (_req is null) return;
            // Live channels wrap around: with 10 channels at index 0, delta -1 gives ((0 - 1) % 10
            // + 10) % 10 = 9. A channel not found in the list counts as index 0, so Next goes to
            // index 1.
            if (_isLive && _req.Channels is { Count: > 1 } list && _channel is not null)
            {
                var i = IndexOf(list, _channel);
                var target = list[(((i < 0 ? 0 : i) + delta) % list.Count + list.Count) % list.Count];
                PlayChannel(target);
            }
            else if (_req.Episodes is { Count: > 1 } eps)
            {
                var target = _req.EpisodeIndex + delta;
                if (target >= 0 && target < _req.Episodes.Count) PlayEpisode(target);
            }
        }

        private static int IndexOf(IReadOnlyList<MediaItem> list, MediaItem item)
        {
            // Matches by reference, so only the same instance counts as found.
            for (int i = 0; i < list.Count; i++) if (ReferenceEquals(list[i], item)) return i;
            return -1;
        }

        private void SeekBy(int seconds)
        {
            // No seeking for live or while the length is still unknown.
            if (_isLive || Seek.Maximum <= 1) return;
            // Seconds become milliseconds and the target is clamped: at 5000 ms, -10 s gives
            // -5000, clamped to 0.
            double target = Math.Clamp(Seek.Value + seconds * 1000, 0, Seek.Maximum);
            // The slider moves under _updatingSeek so Seek_ValueChanged does not send a second
            // seek.
            _updatingSeek = true;
            Seek.Value = target;
            _updatingSeek = false;
            Playback.Run(mp => mp.Time = (long)target);
            ShowControls();
        }

        private void Seek_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Only user changes such as clicking the track reach the player; code-driven updates,
            // drags in progress and live are skipped.
            if (_updatingSeek || _seeking || _isLive) return;
            var t = (long)e.NewValue;
            Playback.Run(mp => mp.Time = t);
        }

        private void Volume_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            int value = (int)e.NewValue;
            // The volume is stored in settings even before the player is attached.
            _state.Settings.Volume = value;
            if (_attached) Playback.Run(mp => mp.Volume = value);
            // Raising the volume above zero while muted unmutes.
            if (_muted && value > 0) SetMute(false);
        }

        private void Mute_Click(object sender, System.Windows.RoutedEventArgs e) => SetMute(!_muted);

        private void SetMute(bool mute)
        {
            _muted = mute;
            MuteButton.Content = mute ? "\uE74F" : "\uE767";
            Playback.Run(mp => mp.Mute = mute);
        }

        // ---- audio & subtitle tracks --------------------------------------------------------

        private void Audio_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The track list is read fresh on each click.
            var tracks = Playback.Player.AudioTrackDescription.Select(t => (t.Id, t.Name)).ToList();
            ShowTrackMenu(AudioButton, tracks, Playback.Player.AudioTrack,
                          id => Playback.Run(mp => mp.SetAudioTrack(id)), "Inga ljudspår");
        }

        private void Subs_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var tracks = Playback.Player.SpuDescription.Select(t => (t.Id, t.Name)).ToList();
            ShowTrackMenu(SubsButton, tracks, Playback.Player.Spu,
                          id =>
                          {
                              _subTimer.Stop();     // manuellt val vinner över efterkontrollen
                              Playback.Run(mp => mp.SetSpu(id));
                              // Stores the chosen track's name, or an empty name for the off entry
                              // (negative id); an unmatched id yields the default tuple, whose
                              // null name also becomes empty.
                              RememberSubtitle(id >= 0 ? tracks.FirstOrDefault(t => t.Id == id).Name ?? "" : "");
                          }, "Inga undertexter");
        }

        /// <summary>Spara valet för serien/filmen och som global standard.</summary>
        private void RememberSubtitle(string name)
        {
            // Every off-style name becomes an empty string, which ApplySavedSubtitle reads as
            // "subtitles off".
            if (IsDisable(name)) name = "";
            if (_subKey != null) WatchProgress.SetSubtitle(_subKey, name);
            _state.Settings.PreferredSubtitle = name;
            _state.SettingsChanged();
        }

        /// <summary>
        /// Polls made since OnPlaying last started the subtitle timer.
        /// </summary>
        private int _subTries;

        /// <summary>
        /// Återställ ett sparat undertextval när VLC har fyllt i spårlistan. Körs av en pollning
        /// som slutar när valet är satt eller efter ett antal försök.
        /// </summary>
        private void ApplySavedSubtitle()
        {
            // Stops polling once the view closes or the title has no subtitle key.
            if (!_active || _subKey is null) { _subTimer.Stop(); return; }
            _subTries++;
            // The per-title choice wins over the global preference; null from both means no
            // preference, so polling stops.
            var want = WatchProgress.GetSubtitle(_subKey) ?? _state.Settings.PreferredSubtitle;
            if (want is null) { _subTimer.Stop(); return; }

            List<(int Id, string Name)> spus;
            try
            {
                // Keeps only real subtitle tracks: negative ids and off-style entries are dropped.
                // Any exception while reading counts as no tracks yet.
                spus = Playback.Player.SpuDescription
                    .Select(t => (t.Id, Name: t.Name ?? ""))
                    .Where(t => t.Id >= 0 && !IsDisable(t.Name))
                    .ToList();
            }
            catch { spus = []; }

            // For "off": with tracks present, subtitles are disabled and polling stops; with none,
            // polls 4, 5 and 6 each send SetSpu(-1) and poll 6 stops the timer.
            if (want.Length == 0)
            {
                // Valt "Av": stäng av undertexterna när spåren finns, eller efter några försök ändå.
                if (spus.Count > 0 || _subTries >= 4)
                {
                    Playback.Run(mp => mp.SetSpu(-1));
                    if (spus.Count > 0) _subTimer.Stop();
                }
                if (_subTries >= 6) _subTimer.Stop();
                return;
            }

            if (spus.Count == 0)
            {
                // No tracks after six polls (about 9 seconds) is taken as the media having none.
                if (_subTries >= 6) _subTimer.Stop();   // inga undertexter i materialet
                return;
            }

            // Once tracks exist there is a single match attempt; the timer stops whether or not a
            // track matched, and no match leaves the player's own choice.
            int? pick = FindTrack(spus, want);
            _subTimer.Stop();
            if (pick is int id) Playback.Run(mp => mp.SetSpu(id));
        }

        private static bool IsDisable(string name)
            => string.IsNullOrEmpty(name) || name.Equals("Disable", StringComparison.OrdinalIgnoreCase)
               || name == "Av";

        /// <summary>
        /// Hitta spåret: exakt namn, därefter samma språk (utan spårnummer och parenteser),
        /// därefter ett namn som innehåller det andra.
        /// </summary>
        private static int? FindTrack(List<(int Id, string Name)> tracks, string want)
        {
            // Pass one is an exact, case-insensitive name match.
            foreach (var t in tracks)
                if (string.Equals(t.Name, want, StringComparison.OrdinalIgnoreCase)) return t.Id;
            string l = Lang(want);
            // A wanted name that normalises to nothing gets no fuzzy match.
            if (l.Length == 0) return null;
            // Pass two compares normalised names; pass three accepts either one containing the
            // other. "Track 2 - [Swedish]" normalises to "swedish", which pass three matches
            // against "Swedish (Forced)", normalised to "swedish forced".
            foreach (var t in tracks)
                if (Lang(t.Name) == l) return t.Id;
            foreach (var t in tracks)
            {
                string tn = Lang(t.Name);
                if (tn.Length > 0 && (tn.Contains(l) || l.Contains(tn))) return t.Id;
            }
            return null;
        }

        /// <summary>
        /// Lowercases, strips a leading "track/spår/spar N" prefix with an optional dash or colon,
        /// turns brackets and parentheses into spaces, collapses whitespace and trims.
        /// </summary>
        private static string Lang(string name)
            => Regex.Replace(
                   Regex.Replace((name ?? "").ToLowerInvariant(), @"^\s*(track|spår|spar)\s*\d+\s*[-:]?\s*", "")
                        .Replace("[", " ").Replace("]", " ").Replace("(", " ").Replace(")", " "),
                   @"\s+", " ").Trim();

        private void ShowTrackMenu(System.Windows.Controls.Button target,
                                   List<(int Id, string Name)> tracks, int current,
                                   Action<int> select, string empty)
        {
            var menu = new System.Windows.Controls.ContextMenu
            {
                PlacementTarget = target,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            };
            // An empty track list shows one disabled item with the given text.
            if (tracks.Count == 0)
                menu.Items.Add(new System.Windows.Controls.MenuItem { Header = empty, IsEnabled = false });
            foreach (var (id, trackName) in tracks)
            {
                // Id -1 or a "Disable" entry is labelled "Av"; an unnamed track becomes "Spår"
                // plus its id.
                var label = id == -1 || string.Equals(trackName, "Disable", StringComparison.OrdinalIgnoreCase)
                    ? "Av"
                    : trackName ?? $"Spår {id}";
                // The entry matching the player's current track is checked.
                var item = new System.Windows.Controls.MenuItem { Header = label, IsChecked = id == current };
                item.Click += (_, _) => select(id);
                menu.Items.Add(item);
            }
            menu.Closed += (_, _) => _hideTimer.Start();   // keep controls visible while the menu is open
            // The hide timer stops while the menu is open and restarts when it closes.
            _hideTimer.Stop();
            menu.IsOpen = true;
        }

        private void Fullscreen_Click(object sender, System.Windows.RoutedEventArgs e) => ToggleFullscreen();

        /// <summary>Växlar huvudfönstrets fullskärmsläge.</summary>
        private void ToggleFullscreen() => MainWindow.Instance.SetFullscreen(!MainWindow.Instance.IsFullscreen);

        /// <summary>Anpassar vyn när huvudfönstret går in i eller ur fullskärm.</summary>
        public void SetFullscreenLayout(bool on)
        {
            // The main window calls this when its fullscreen state changes.
            _fullscreen = on;
            Header.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            // The guide panel shows only for live playback outside fullscreen.
            InfoPanel.Visibility = !on && _isLive ? Visibility.Visible : Visibility.Collapsed;
            FullButton.Content = on ? "\uE73F" : "\uE740";
            // Kanallistan döljs i fullskärm och visas igen efteråt om den finns.
            ApplySideLayout(ListToggle.Visibility == Visibility.Visible);
            ShowControls();
        }

        private void ApplySideLayout(bool hasList)
        {
            // The side column is 300 wide only when a list exists, the user has it toggled on and
            // the window is not fullscreen; otherwise it collapses to 0.
            bool side = hasList && _sideVisible && !_fullscreen;
            SidePanel.Visibility = side ? Visibility.Visible : Visibility.Collapsed;
            SideColumn.Width = new System.Windows.GridLength(side ? 300 : 0);
        }

        private void ListToggle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _sideVisible = !_sideVisible;
            // Passes true because the toggle is visible only when a channel list exists.
            ApplySideLayout(true);
        }

        private void Back_Click(object sender, System.Windows.RoutedEventArgs e) => MainWindow.Instance.ClosePlayer();

        private void Fav_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Live uses the channel now playing, which differs from the request's item after
            // switching; other kinds use the request's item.
            var item = _isLive ? _channel : _req?.Item;
            if (item != null) _state.SetFavorite(item, FavToggle.IsChecked == true);
        }

        // ---- idle cursor/controls -----------------------------------------------------------

        private void Overlay_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) => ShowControls();

        private void Overlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double click toggles fullscreen; any click also shows the controls.
            if (e.ClickCount == 2) { ToggleFullscreen(); e.Handled = true; }
            ShowControls();
        }

        private void ShowControls()
        {
            Controls.Visibility = Visibility.Visible;
            Overlay.Cursor = null;
            // Stop then Start restarts the 3-second countdown.
            _hideTimer.Stop();
            _hideTimer.Start();
        }

        private void HideControls()
        {
            _hideTimer.Stop();
            // Controls stay up while paused, hovered or showing a status. Hidden keeps their
            // layout space, and the cursor is hidden only in fullscreen. The timer was stopped
            // first, so it waits for the next ShowControls.
            if (!_isPlaying || Controls.IsMouseOver || StatusBox.Visibility == Visibility.Visible) return;
            Controls.Visibility = Visibility.Hidden;
            if (_fullscreen) Overlay.Cursor = System.Windows.Input.Cursors.None;
        }

        // ---- keyboard (handled by the shell) -------------------------------------------------

        /// <summary>Tangentstyrning av spelaren; returnerar true om tangenten hanterades.</summary>
        public bool HandleKey(System.Windows.Input.Key key)
        {
            // Returns false while inactive, so the shell handles the key itself.
            if (!_active) return false;
            switch (key)
            {
                case System.Windows.Input.Key.Space or System.Windows.Input.Key.MediaPlayPause:
                    TogglePause();
                    return true;
                case System.Windows.Input.Key.F or System.Windows.Input.Key.F11:
                    ToggleFullscreen();
                    return true;
                // Escape leaves fullscreen first; a second press closes the player.
                case System.Windows.Input.Key.Escape:
                    if (MainWindow.Instance.IsFullscreen) MainWindow.Instance.SetFullscreen(false);
                    else MainWindow.Instance.ClosePlayer();
                    return true;
                // Up/Down and the track keys change channel only for live; returning false
                // otherwise lets the key be handled elsewhere.
                case System.Windows.Input.Key.Up or System.Windows.Input.Key.PageUp or System.Windows.Input.Key.MediaPreviousTrack:
                    if (!_isLive) return false;
                    Step(-1);
                    return true;
                case System.Windows.Input.Key.Down or System.Windows.Input.Key.PageDown or System.Windows.Input.Key.MediaNextTrack:
                    if (!_isLive) return false;
                    Step(1);
                    return true;
                // Left jumps back 10 seconds and Right forward 30 seconds, only for on-demand
                // titles.
                case System.Windows.Input.Key.Left:
                    if (_isLive) return false;
                    SeekBy(-10);
                    return true;
                case System.Windows.Input.Key.Right:
                    if (_isLive) return false;
                    SeekBy(30);
                    return true;
                case System.Windows.Input.Key.M:
                    SetMute(!_muted);
                    return true;
                // N steps forward for both live channels and episodes.
                case System.Windows.Input.Key.N:
                    Step(1);
                    return true;
                default:
                    return false;
            }
        }

        private void ChannelList_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked element is walked up to its list item; clicking the channel already
            // playing does not restart it.
            var li = LiveView.FindParent<System.Windows.Controls.ListBoxItem>(e.OriginalSource as System.Windows.DependencyObject);
            if (li?.DataContext is MediaItem item && !ReferenceEquals(item, _channel)) PlayChannel(item);
        }

        private void ChannelList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter plays the selected channel, restarting it even if it is the one already
            // playing.
            if (e.Key == System.Windows.Input.Key.Enter && ChannelList.SelectedItem is MediaItem item)
            {
                PlayChannel(item);
                e.Handled = true;
            }
        }

        private void ChannelSearch_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The hint shows only while the box is empty; the filtering itself runs through the
            // debouncer.
            ChannelSearchHint.Visibility = ChannelSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _search.Run(() =>
            {
                // The query is read when the debounced action runs, so it uses the latest text.
                if (_req?.Channels is null) return;
                var q = ChannelSearch.Text.Trim();
                ChannelList.ItemsSource = q.Length > 0
                    ? _req.Channels.Where(c => LibraryQuery.Matches(c.Name, q)).ToList()
                    : _req.Channels;
                // Reselects the playing channel; it stays unselected if the filter excluded it.
                if (_channel != null) ChannelList.SelectedItem = _channel;
            });
        }

        // ---- live EPG -----------------------------------------------------------------------

        private async Task LoadEpgAsync(MediaItem channel)
        {
            // The previous fetch is cancelled and the display cleared first, so the old channel's
            // guide never shows under the new one.
            _epgCts?.Cancel();
            _epgTimer.Stop();
            _epg = [];
            NowTitle.Text = "";
            NowTime.Text = NowDesc.Text = NextTime.Text = NextTitle.Text = LaterText.Text = "";
            NowProgress.Value = 0;
            // Some active playlists have no guide; the method stops without starting the timer.
            if (!EpgService.IsAvailable(_state.Active))
            {
                NowTitle.Text = "TV-guide finns inte för den här spellistan.";
                NowProgress.Visibility = Visibility.Collapsed;
                return;
            }
            // The source is kept in a local so the check after the await tests this fetch's own
            // token.
            var cts = _epgCts = new CancellationTokenSource();
            NowTitle.Text = "Hämtar TV-guide…";
            var epg = await EpgService.GetAsync(_state.Active, channel, cts.Token);
            // The result is dropped if this fetch was cancelled or another channel began playing
            // meanwhile.
            if (cts.IsCancellationRequested || !ReferenceEquals(_channel, channel)) return;
            _epg = epg;
            // refetch: false keeps an empty or outdated result from starting another fetch
            // straight away.
            UpdateEpgDisplay(refetch: false);
            _epgTimer.Start();
        }

        /// <summary>Shows now/next; <paramref name="refetch"/> is false right after a fetch, so that only the timer fetches again.</summary>
        private void UpdateEpgDisplay(bool refetch = true)
        {
            // Has no effect when no channel is playing.
            if (_channel is null) return;
            var now = DateTime.Now;
            // The current programme is one with Start at or before now and End after now; upcoming
            // ones are sorted by start.
            var current = _epg.FirstOrDefault(x => x.Start <= now && x.End > now);
            var next = _epg.Where(x => x.Start > now).OrderBy(x => x.Start).ToList();
            if (current is null && next.Count == 0)
            {
                NowTitle.Text = "Ingen TV-guide för den här kanalen.";
                NowProgress.Visibility = Visibility.Collapsed;
                NowTime.Text = NowDesc.Text = NextTitle.Text = NextTime.Text = LaterText.Text = "";
                // Cached past programmes only – refetch for fresh data
                if (refetch && _epg.Count > 0) _ = LoadEpgAsync(_channel);
                return;
            }
            if (current != null)
            {
                NowTitle.Text = current.Title;
                NowTime.Text = current.TimeText;
                NowDesc.Text = current.Description ?? "";
                NowProgress.Value = current.Progress;
                NowProgress.Visibility = Visibility.Visible;
            }
            else
            {
                NowTitle.Text = "–"; NowTime.Text = NowDesc.Text = "";
                NowProgress.Visibility = Visibility.Collapsed;
            }
            var later = next.FirstOrDefault();
            NextTitle.Text = later?.Title ?? "–";
            NextTime.Text = later?.TimeText ?? "";
            // The second upcoming programme is shown after "Sedan:" with its start time.
            LaterText.Text = next.Count > 1 ? $"Sedan: {next[1].Start:HH:mm} {next[1].Title}" : "";
            // Programmet är snart slut: hämta guiden på nytt.
            if (refetch && current != null && current.End <= now.AddSeconds(5))
                _ = LoadEpgAsync(_channel);
        }
    }
}
