/*
 * Test-only shim of the four WPF types MainViewModel uses (DispatcherTimer, Brush, SolidColorBrush,
 * Color), with only the members it calls, so the view model's rules run on Linux. A test raises
 * the timer's Tick by hand with RaiseTick. SingleInstanceService's pipe server reads
 * Application.Current.Dispatcher; here BeginInvoke runs the command at once.
 */
namespace System.Windows
{
    public sealed class Application
    {
        public static Application Current { get; } = new();
        public Threading.Dispatcher Dispatcher { get; } = new();
    }
}

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        public void BeginInvoke(Action callback) => callback();
    }

    public sealed class DispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        public event EventHandler? Tick;
        public void Start() => IsEnabled = true;
        public void Stop() => IsEnabled = false;
        public void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
    }
}

namespace System.Windows.Media
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromRgb(byte r, byte g, byte b) => new(255, r, g, b);
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
    }

    public abstract class Brush
    {
        public void Freeze() { }
    }

    public sealed class SolidColorBrush(Color color) : Brush
    {
        public Color Color { get; } = color;
    }
}
