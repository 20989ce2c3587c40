using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TorraLix.App;

/// <summary>
/// Loading splash: a small pixel-art battle drawn on a CPU pixel buffer.
/// A knight (left) swings at a goblin (right) whose health bar drains while
/// the app loads in the background; once loading and the fight are done the
/// goblin dissolves and the window closes.
/// </summary>
public partial class LoadingWindow : Window
{
    const int AW = 88, AH = 40;

    static readonly Dictionary<char, int> Pal = new()
    {
        ['.'] = 0,
        ['o'] = unchecked((int)0xFF120D06), // ink
        ['M'] = unchecked((int)0xFF454E5C), // knight steel
        ['m'] = unchecked((int)0xFF98A2B2),
        ['s'] = unchecked((int)0xFFE0B489), // face
        ['b'] = unchecked((int)0xFF35538F), // blue tunic
        ['B'] = unchecked((int)0xFF21345C),
        ['g'] = unchecked((int)0xFF5D9A3E), // goblin
        ['G'] = unchecked((int)0xFF3C6526),
        ['r'] = unchecked((int)0xFFE0452F), // goblin eyes
        ['w'] = unchecked((int)0xFFEFF1F8),
        ['h'] = unchecked((int)0xFFC8A24B),
        ['y'] = unchecked((int)0xFFFFE9A6), // sparks
    };

    static readonly string[] Knight =
    {
        "....ooo....",
        "...ommmo...",
        "...omsmo...",
        "...ommmo...",
        "....mmm....",
        "...bbbbb...",
        "..bbbbbbb..",
        "..BbbbbbB..",
        "...bbbbb...",
        "...M.M.....",
        "...m.m.....",
        "...M.M.....",
        "...o.o.....",
        "...........",
    };
    static readonly string[] Goblin =
    {
        "...........",
        "...GG.GG...",
        "..GgggggG..",
        "..grgggrg..",
        "..ggGGGgg..",
        "...ggggg...",
        "..ggggggg..",
        "..gGGGGGg..",
        "...g.g.....",
        "...G.G.....",
        "...o.o.....",
        "...........",
    };

    readonly int[] _buf = new int[AW * AH];
    readonly Func<Task> _preload;
    WriteableBitmap _arena;
    DispatcherTimer _anim;
    int _tick;
    bool _victory;
    bool _closed;
    int _victoryTick = -1;
    readonly Stopwatch _fightClock = new(); // started when the arena is built
    const double FightMs = 3600;

    public LoadingWindow(Func<Task>? preload = null)
    {
        InitializeComponent();
        Title = WindowTitleRandomizer.NewTitle();
        _preload = preload;
        BuildArena();
        Loaded += OnLoaded;
    }

    void BuildArena()
    {
        _arena = new WriteableBitmap(AW, AH, 96, 96, PixelFormats.Bgra32, null);
        ArenaImage.Source = _arena;
        // The fight clock starts in the constructor, so time before Loaded counts toward FightMs.
        _fightClock.Restart();
        _anim = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(70),
        };
        _anim.Tick += (_, _) => { _tick++; RenderArena(); };
        _anim.Start();
        // The timer keeps ticking after Close unless it is stopped here.
        Closed += (_, _) => { _closed = true; _anim?.Stop(); };
        RenderArena();
    }

    void Px(int x, int y, int argb)
    {
        // The unsigned casts reject negative coordinates as well as ones past the edge, so sprites
        // can hang off the arena. Colours with zero alpha (the '.' entry) are skipped, which
        // leaves whatever is already under them.
        if ((uint)x >= AW || (uint)y >= AH || (argb & unchecked((int)0xFF000000)) == 0) return;
        _buf[y * AW + x] = argb;
    }

    void DrawSprite(string[] sp, int ox, int oy, int flashWhite)
    {
        for (int r = 0; r < sp.Length; r++)
            for (int c = 0; c < sp[r].Length; c++)
                if (Pal.TryGetValue(sp[r][c], out int argb) && (argb & unchecked((int)0xFF000000)) != 0)
                    Px(ox + c, oy + r, flashWhite > 0 ? unchecked((int)0xFFF6EAD2) : argb);
    }

    // Bresenham for the sword.
    void Line(int x0, int y0, int x1, int y1, int argb)
    {
        int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, err = dx + dy;
        while (true)
        {
            Px(x0, y0, argb);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    void RenderArena()
    {
        if (_arena == null) return;
        Array.Clear(_buf, 0, _buf.Length);
        const int ay = 36; // ground line

        // ground
        for (int x = 6; x < 82; x++) Px(x, ay, unchecked((int)0xFF241B10));

        // ~1.1s attack cycle: idle, windup, swing, recoil, idle.
        int c = _tick % 16;
        int kBob = (c % 4 == 0 || c % 4 == 1) ? 0 : -1; // idle breathing
        int kLean = (c >= 5 && c <= 9) ? 2 : 0;         // lean into the swing
        bool kAttacking = c is >= 7 and <= 8 && !_victory;
        int gKnock = kAttacking ? 3 : (c is >= 9 and <= 10 ? 2 : 0); // goblin knockback
        int kx = 14 + kLean, ky = ay - 13 + kBob;
        int gx = 52 + gKnock;
        int gy = ay - 11;

        // The health bar stays up a few frames after the victory.
        if (!_victory || _victoryTick < 0 || _tick - _victoryTick < 4)
        {
            // mob health bar
            double pct = Math.Clamp(_fightClock.Elapsed.TotalMilliseconds / FightMs, 0.0, 0.95);
            double hp = _victory ? 0.0 : 1.0 - pct;
            for (int x = 50; x < 50 + 16; x++) Px(x, 3, unchecked((int)0xFF301008));
            int fill = (int)Math.Round(hp * 16);
            int hpCol = hp > 0.45 ? unchecked((int)0xFF5FB45F)
                      : hp > 0.2 ? unchecked((int)0xFFCB7B3A)
                                 : unchecked((int)0xFFC0532B);
            for (int x = 0; x < fill; x++) { Px(50 + x, 3, hpCol); Px(50 + x, 4, hpCol); }
        }

        DrawSprite(Knight, kx, ky, 0);
        var (hx, hy) = (kx + 9, ky + 7); // handle
        // swing rises from 0 to 1 over c = 4 to 7 (windup to full swing), falls back over c = 8 to 12,
        // and is -1 after victory, which holds the sword upright.
        double swing = _victory ? -1 : c <= 4 ? 0 : c <= 7 ? (c - 4) / 3.0 : c <= 12 ? 1.0 - (c - 7) / 5.0 : 0;
        // swing = 0 points the blade straight up (-π/2) and swing = 1 points it right (0). At c = 7 the 9
        // px tip lands at (hx + 9, hy), level with the goblin.
        double ang = swing < 0 ? -Math.PI / 2 : -Math.PI / 2 * (1 - swing);
        int tipx = hx + (int)Math.Round(Math.Cos(ang) * 9), tipy = hy + (int)Math.Round(Math.Sin(ang) * 9);
        Line(hx, hy, tipx, tipy, Pal['w']);
        Px(hx, hy, Pal['h']); Px(tipx, tipy, unchecked((int)0xFFFFFFFF));
        if (!_victory)
        {
            DrawSprite(Goblin, gx, gy, kAttacking ? 1 : 0); // hit-flash window
            if (kAttacking)
            {
                // spark at impact
                Px(gx - 1, gy + 5, Pal['y']); Px(gx, gy + 4, Pal['y']);
                Px(gx + 1, gy + 6, unchecked((int)0xFFFFFFFF)); Px(gx - 1, gy + 7, Pal['y']);
            }
        }
        else
        {
            // goblin dissolves into rising particles
            if (_victoryTick < 0) _victoryTick = _tick;
            int dt = _tick - _victoryTick;
            // Twelve ticks, about 840 ms. The particles rise 1 px per tick in two rows of three, 2
            // px apart and spread over x - 1 to x + 1.
            if (dt < 12)
            {
                for (int i = 0; i < 6; i++)
                    Px(gx + 4 + i % 3 - 1, gy + 5 - dt - i / 3 * 2,
                        i % 2 == 0 ? Pal['g'] : Pal['G']);
            }
            // The victory twinkle toggles every two ticks, about 140 ms.
            if (_tick / 2 % 2 == 0)
            {
                Px(kx + 9, ky - 2, Pal['y']); Px(kx + 6, ky - 4, unchecked((int)0xFFFFFFFF));
            }
        }
        // The stride is AW × 4 because Bgra32 uses four bytes per pixel.
        _arena.WritePixels(new Int32Rect(0, 0, AW, AH), _buf, AW * 4, 0);
    }

    static readonly string[] Flavor =
    {
        "Sharpening the blade…",
        "Reading the runes…",
        "Scouting the arena…",
        "Warming the scrying lens…",
    };

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // flavor text cycles while the battle plays and the app loads
        var flavorTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        int fi = 0;
        flavorTimer.Tick += (_, _) =>
        {
            // The index is incremented before use, so the first tick shows the second entry. Entry
            // 0 first appears on the fourth tick.
            if (!_victory) StageText.Text = Flavor[++fi % Flavor.Length];
        };
        flavorTimer.Start();

        try
        {
            // Wait for the preload while the battle plays; never wait past
            // 8 s for a slow load.
            await Task.WhenAny(_preload?.Invoke() ?? Task.CompletedTask,
                               Task.Delay(8000));
        }
        catch { }

        // Let the fight run for at least FightMs before the victory.
        int remaining = (int)(FightMs - _fightClock.ElapsedMilliseconds);
        if (remaining > 0) await Task.Delay(remaining);
        flavorTimer.Stop();
        StageText.Text = "Victory! Entering TorraLix…";
        _victory = true; // goblin dissolves
        // This leaves the victory text and the dissolve on screen before closing.
        await Task.Delay(1200);
        // Closed early by the user: ShowDialog has returned, and DialogResult would throw.
        if (_closed) return;
        DialogResult = true;
        Close();
    }
}
