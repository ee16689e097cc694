// KaraokeTiming.cs names System.Windows in a using and uses nothing from it; this empty type only
// makes that namespace exist, so the WPF-free file compiles here.
namespace System.Windows { internal static class NoWpf { } }
