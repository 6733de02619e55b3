// Test helper: the few WPF members that the linked WPF-free files touch. No application runs here, so Current is null
// and nothing is dispatched.
namespace System.Windows
{
    public class Application
    {
        public static Application? Current => null;
        public Threading.Dispatcher Dispatcher { get; } = new();
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        /// <summary>
        /// Nothing is ever run, so work dispatched to the UI thread does not happen in tests.
        /// </summary>
        public object? BeginInvoke(Delegate method, params object[] args) => null;
    }

    public class DispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public event EventHandler? Tick;
        /// <summary>
        /// Tick never fires.
        /// </summary>
        public void Start() { }
        public void Stop() { }
    }
}
