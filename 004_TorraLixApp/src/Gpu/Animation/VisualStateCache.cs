/*
 * Smooths per-key positions, headings and opacity between discrete updates and fades keys in when
 * they appear and out when they stop being reported. Each update is bracketed by BeginUpdate,
 * which stamps a serial and a timestamp, then one Observe per present key, then EndUpdate, which
 * turns every key not observed under that serial into a leaving entry. Rendering code reads
 * interpolated results with TryGet or Visible at any time, and a leaving entry whose fade-out has
 * finished is removed on the first read after that.
 */
namespace TorraLix.App.Gpu.Animation;

/// <summary>
/// Times are in seconds and TeleportDistance is in the same units as the sample coordinates; a
/// value of zero or less disables teleporting, and a non-positive duration makes that transition
/// complete immediately.
/// </summary>
public readonly record struct VisualStateCacheOptions(
    double InterpolationSeconds = 0.08,
    double FadeInSeconds = 0.16,
    double FadeOutSeconds = 0.22,
    double TeleportDistance = 80);

public readonly record struct VisualSample(double X, double Y, double HeadingRadians = 0, double Opacity = 1);

public readonly record struct VisualState(
    double X,
    double Y,
    double HeadingRadians,
    double Opacity,
    bool IsLeaving,
    double EnterProgress,
    double LeaveProgress);

public sealed class VisualStateCache<TKey>
{
    private const double Tau = Math.PI * 2.0;

    private readonly VisualStateCacheOptions _options;
    private readonly Dictionary<TKey, Entry> _entries = [];
    private readonly List<TKey> _scratch = [];
    private int _updateSerial;
    private double _updateNowSeconds;

    public VisualStateCache(VisualStateCacheOptions? options = null)
    {
        // Naming one argument still gives every other field its declared default, unlike
        // default(VisualStateCacheOptions), which would be all zeros.
        _options = options ?? new VisualStateCacheOptions(InterpolationSeconds: 0.08);
    }

    public int Count => _entries.Count;

    public void Clear()
    {
        _entries.Clear();
        _scratch.Clear();
    }

    public void BeginUpdate(double nowSeconds)
    {
        _updateSerial++;
        _updateNowSeconds = nowSeconds;
    }

    public void Observe(TKey key, VisualSample sample)
    {
        // A new key starts with Previous equal to Current, so it does not move at first and only
        // fades in from FirstSeenSeconds.
        sample = sample with { Opacity = Easing.Clamp01(sample.Opacity) };

        if (!_entries.TryGetValue(key, out Entry? entry))
        {
            _entries[key] = new Entry
            {
                Previous = sample,
                Current = sample,
                SegmentStartSeconds = _updateNowSeconds,
                FirstSeenSeconds = _updateNowSeconds,
                LastSeenSerial = _updateSerial,
            };
            return;
        }

        // The new segment starts from where the entry is currently drawn, so a sample arriving
        // mid-interpolation continues smoothly instead of jumping back.
        VisualSample currentInterpolated = InterpolateSample(entry, _updateNowSeconds);
        double dx = sample.X - currentInterpolated.X;
        double dy = sample.Y - currentInterpolated.Y;
        // Squared distances avoid a square root. With the default 80, the threshold is 6400; a
        // jump of dx = 60, dy = 60 gives 7200, so the entry snaps straight to the new sample.
        bool teleport = _options.TeleportDistance > 0
            && dx * dx + dy * dy > _options.TeleportDistance * _options.TeleportDistance;

        entry.Previous = teleport ? sample : currentInterpolated;
        entry.Current = sample;
        entry.SegmentStartSeconds = _updateNowSeconds;
        entry.LastSeenSerial = _updateSerial;

        // A leaving key that reappears fades in again from this moment, starting its fade-out
        // bookkeeping over.
        if (entry.IsLeaving)
        {
            entry.FirstSeenSeconds = _updateNowSeconds;
            entry.IsLeaving = false;
            entry.LeaveStartOpacity = 1;
        }
    }

    public void EndUpdate()
    {
        foreach (KeyValuePair<TKey, Entry> pair in _entries)
        {
            Entry entry = pair.Value;
            // Entries already leaving are skipped so their fade-out clock is not restarted on
            // every update.
            if (entry.LastSeenSerial == _updateSerial || entry.IsLeaving)
                continue;

            VisualSample frozen = InterpolateSample(entry, _updateNowSeconds);
            // BuildState runs before IsLeaving is set, so LeaveStartOpacity captures the opacity
            // shown just now and the fade-out begins without a jump; Previous and Current are
            // pinned so the entry stops moving while it fades.
            VisualState state = BuildState(entry, _updateNowSeconds);
            entry.Previous = frozen;
            entry.Current = frozen;
            entry.SegmentStartSeconds = _updateNowSeconds;
            entry.LeaveStartSeconds = _updateNowSeconds;
            entry.LeaveStartOpacity = state.Opacity;
            entry.IsLeaving = true;
        }
    }

    public bool TryGet(TKey key, double nowSeconds, out VisualState state)
    {
        if (!_entries.TryGetValue(key, out Entry? entry))
        {
            state = default;
            return false;
        }

        state = BuildState(entry, nowSeconds);
        // Removal happens here on read, once the fade-out progress reaches 1.
        if (entry.IsLeaving && state.LeaveProgress >= 1)
        {
            _entries.Remove(key);
            state = default;
            return false;
        }

        return true;
    }

    public IReadOnlyList<KeyValuePair<TKey, VisualState>> Visible(double nowSeconds)
    {
        _scratch.Clear();
        // Keys are copied first because TryGet can remove entries, which must not happen to the
        // dictionary being enumerated.
        foreach (TKey key in _entries.Keys)
            _scratch.Add(key);

        var visible = new List<KeyValuePair<TKey, VisualState>>(_scratch.Count);
        foreach (TKey key in _scratch)
        {
            if (TryGet(key, nowSeconds, out VisualState state))
                visible.Add(new KeyValuePair<TKey, VisualState>(key, state));
        }

        return visible;
    }

    private VisualState BuildState(Entry entry, double nowSeconds)
    {
        VisualSample sample = InterpolateSample(entry, nowSeconds);
        double enter = _options.FadeInSeconds <= 0 ? 1 : Easing.OutQuad((nowSeconds - entry.FirstSeenSeconds) / _options.FadeInSeconds);
        double opacity = sample.Opacity * enter;
        double leave = 0;

        if (entry.IsLeaving)
        {
            leave = _options.FadeOutSeconds <= 0 ? 1 : Easing.InOutCubic((nowSeconds - entry.LeaveStartSeconds) / _options.FadeOutSeconds);
            // While leaving, the fade-out replaces both the sample opacity and the fade-in factor.
            opacity = entry.LeaveStartOpacity * (1 - leave);
        }

        return new VisualState(
            sample.X,
            sample.Y,
            NormalizeRadians(sample.HeadingRadians),
            Easing.Clamp01(opacity),
            entry.IsLeaving,
            enter,
            leave);
    }

    private VisualSample InterpolateSample(Entry entry, double nowSeconds)
    {
        // With the default 0.08 s, a read 0.04 s after the segment start gives t = 0.5, the
        // midpoint between Previous and Current.
        double t = _options.InterpolationSeconds <= 0
            ? 1
            : Easing.Clamp01((nowSeconds - entry.SegmentStartSeconds) / _options.InterpolationSeconds);

        return new VisualSample(
            Lerp(entry.Previous.X, entry.Current.X, t),
            Lerp(entry.Previous.Y, entry.Current.Y, t),
            LerpAngle(entry.Previous.HeadingRadians, entry.Current.HeadingRadians, t),
            Lerp(entry.Previous.Opacity, entry.Current.Opacity, t));
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    private static double LerpAngle(double from, double to, double t)
    {
        // Turning through the shorter way: from 2.97 rad to -2.97 rad the raw delta of -5.93
        // normalises to +0.35, so the heading crosses pi rather than spinning almost a full turn.
        double delta = NormalizeRadians(to - from);
        return from + delta * t;
    }

    private static double NormalizeRadians(double radians)
    {
        // Results fall in (-pi, pi]; for example, 4 rad becomes 4 - 2pi, about -2.28 rad.
        radians %= Tau;
        if (radians <= -Math.PI)
            radians += Tau;
        else if (radians > Math.PI)
            radians -= Tau;
        return radians;
    }

    private sealed class Entry
    {
        public VisualSample Previous;
        public VisualSample Current;
        public double SegmentStartSeconds;
        public double FirstSeenSeconds;
        public double LeaveStartSeconds;
        public double LeaveStartOpacity = 1;
        /// <summary>
        /// Compared with _updateSerial in EndUpdate to tell whether the key was observed in the
        /// latest update.
        /// </summary>
        public int LastSeenSerial;
        public bool IsLeaving;
    }
}
