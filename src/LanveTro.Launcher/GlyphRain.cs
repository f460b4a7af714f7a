namespace LanveTro.Launcher;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// The phosphor-green character rain behind boot: up to 200 small glyph
/// PNGs falling at low opacity. Drawn top-left, overhangs clipped. It is
/// scenery: a fixed seed, no disk, no registry, and offscreen rendering
/// doesn't animate it so the screenshots stay still.
/// </summary>
public sealed class GlyphRain : FrameworkElement
{
    sealed class Drop
    {
        public double X, Y, Speed, Size, Alpha, Twinkle;
        public int Glyph;
    }

    static readonly List<ImageSource> Glyphs = new();
    readonly List<Drop> _drops = new();
    /// <summary>
    /// The fixed seed gives the same layout on every run. A resize reseeds from the same generator,
    /// so it continues the sequence rather than repeating the first layout.
    /// </summary>
    readonly Random _random = new(0x77B);
    TimeSpan _last;

    static GlyphRain()
    {
        // Loads g00 upward in order. The first missing or bad asset stops the loop, so later
        // glyphs are never loaded.
        for (int i = 0; i < 200; i++)
            try
            {
                var im = new BitmapImage();
                im.BeginInit();
                im.UriSource = new Uri($"pack://application:,,,/Assets/glyphs/g{i:00}.png");
                im.CacheOption = BitmapCacheOption.OnLoad;
                im.EndInit();
                im.Freeze();
                Glyphs.Add(im);
            }
            catch { break; }       // assets missing: the rain is simply absent
    }

    public GlyphRain()
    {
        Loaded += (_, _) =>
        {
            // Offscreen, no clock drives the rain; only Advance moves it.
            if (!App.Offscreen) CompositionTarget.Rendering += Tick;
        };
        Unloaded += (_, _) => CompositionTarget.Rendering -= Tick;
        SizeChanged += (_, _) => Seed();
    }

    void Seed()
    {
        _drops.Clear();
        // The guard keeps NewDrop and OnRender from picking from an empty glyph list.
        if (Glyphs.Count == 0 || ActualWidth < 10) return;
        // One column per 46 px, two drops each. A 480 px width gives 10 columns and 20 drops, each
        // jittered 0 to 11 px inside its cell.
        int cols = Math.Max(1, (int)(ActualWidth / 46));
        for (int c = 0; c < cols; c++)
            for (int k = 0; k < 2; k++)
                _drops.Add(NewDrop(c * 46 + _random.Next(0, 12), _random.NextDouble() * ActualHeight * 1.2 - 60));
        InvalidateVisual();
    }

    Drop NewDrop(double x, double y) => new()
    {
        X = x, Y = y,
        Speed = 7 + _random.NextDouble() * 14,
        Size = 16 + _random.Next(0, 3) * 6,
        Alpha = 0.06 + _random.NextDouble() * 0.16,
        Glyph = _random.Next(Glyphs.Count),
        Twinkle = _random.NextDouble() * Math.PI * 2,
    };

    // Offscreen rendering: the rain is stepped at a fixed 10 fps instead of
    // following the clock, so the same number of frames reaches the same
    // picture on any machine.
    public void Advance(int frames)
    {
        if (_drops.Count == 0) Seed();
        for (int i = 0; i < frames; i++) Step(0.1);
        InvalidateVisual();
    }

    void Tick(object? s, EventArgs e)
    {
        TimeSpan now = ((RenderingEventArgs)e).RenderingTime;
        // _last is not updated on a skipped frame, so the elapsed time keeps building until the
        // next step.
        if ((now - _last).TotalMilliseconds < 33) return;        // ~30fps
        // The first tick has no previous time, so it assumes one frame. The 0.2 s cap keeps a
        // stall from jumping drops far down.
        double dt = _last == TimeSpan.Zero ? 0.033 : Math.Min(0.2, (now - _last).TotalSeconds);
        _last = now;
        Step(dt);
        InvalidateVisual();
    }

    void Step(double dt)
    {
        for (int i = 0; i < _drops.Count; i++)
        {
            Drop d = _drops[i];
            d.Y += d.Speed * dt;
            d.Twinkle += dt * 0.8;
            // A drop that has left the view is replaced above the top in the same column, with a
            // fresh speed, size and glyph.
            if (d.Y > ActualHeight + 40) _drops[i] = NewDrop(d.X, -40 - _random.Next(0, 120));
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        foreach (Drop d in _drops)
        {
            ImageSource img = Glyphs[d.Glyph];
            // The longer side is scaled to Size. A 20×40 image at size 22 becomes 11×22.
            double w = d.Size * img.Width / Math.Max(img.Width, img.Height);
            double h = d.Size * img.Height / Math.Max(img.Width, img.Height);
            // The twinkle swings opacity between 0.5 and 1.0 of Alpha, and Alpha itself lies
            // between 0.06 and 0.22.
            dc.PushOpacity(d.Alpha * (0.75 + 0.25 * Math.Sin(d.Twinkle)));
            // Left+top, not centred: the drop's x is the column cell's left edge.
            dc.DrawImage(img, new Rect(d.X, d.Y, w, h));
            dc.Pop();
        }
    }
}
