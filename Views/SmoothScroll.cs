using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DynamicIsland.Views;

/// <summary>Cuộn bánh lăn MƯỢT cho mọi ScrollViewer của ứng dụng, không can
/// thiệp khi giữ Ctrl (zoom). Nội suy mũ giữa offset hiện tại → đích trên
/// CompositionTarget.Rendering — cuộn liên tiếp CỘNG DỒN vào đích nên
/// trôi êm; khi đã ở đỉnh/đáy thì không nhận sự kiện để cuộn cha vẫn
/// liền mạch. Trạng thái theo ScrollViewer (ConditionalWeakTable).
/// </summary>
public static class SmoothScroll
{
    private sealed class ScrollState
    {
        public double Target;
        public double Current;
        public bool Active;
        public TimeSpan LastFrame;
        public EventHandler? Handler;
    }

    private static readonly ConditionalWeakTable<ScrollViewer, ScrollState> States = new();
    private static bool _registered;

    public static void Register()
    {
        // One class handler covers every ScrollViewer, including ones created later. Repeat calls
        // do nothing.
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel),
            handledEventsToo: false);
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not ScrollViewer sv) return;
        // Ctrl+wheel = zoom nội dung — giữ nguyên hành vi gốc.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return; // zoom
        // Leaving Handled unset lets the wheel event reach an outer ScrollViewer when there is
        // nothing to scroll or the edge is reached.
        if (sv.ScrollableHeight <= 0.5) return;                       // không có gì để cuộn
        if (e.Delta > 0 && sv.VerticalOffset <= 0.5) return;          // đã tới đỉnh
        if (e.Delta < 0 && sv.VerticalOffset >= sv.ScrollableHeight - 0.5) return; // đã tới đáy

        e.Handled = true;
        var state = States.GetOrCreateValue(sv);
        // When idle, start from the real offset, since other input can change it.
        if (!state.Active)
        {
            state.Current = sv.VerticalOffset;
            state.Target = sv.VerticalOffset;
        }

        // A negative Delta means scrolling down, i.e. a larger offset. One 120 notch moves the
        // target 81.6 px.
        var delta = -e.Delta * 0.68; // WHEEL_DELTA (120) → ≈82 px
        state.Target = Math.Clamp(state.Target + delta, 0, sv.ScrollableHeight);

        if (!state.Active)
        {
            state.Active = true;
            state.LastFrame = TimeSpan.Zero;
            // The delegate is kept so Stop can detach this exact instance.
            state.Handler = (_, args) => Step(sv, state, (RenderingEventArgs)args);
            CompositionTarget.Rendering += state.Handler;
        }
    }

    private static void Step(ScrollViewer sv, ScrollState state, RenderingEventArgs args)
    {
        if (!sv.IsVisible || sv.ScrollableHeight <= 0.5)
        {
            Stop(state);
            return;
        }
        var now = args.RenderingTime;
        // Rendering can fire more than once with the same RenderingTime, and those repeats are
        // skipped.
        if (now == state.LastFrame) return;
        // The first frame assumes 1/60 s. Later gaps are capped at 50 ms.
        var dt = state.LastFrame == TimeSpan.Zero
            ? 1.0 / 60
            : Math.Min((now - state.LastFrame).TotalSeconds, 0.05);
        state.LastFrame = now;

        // Re-clamp, because the content can shrink during the animation.
        state.Target = Math.Clamp(state.Target, 0, sv.ScrollableHeight);
        var diff = state.Target - state.Current;
        // Snap the last 0.35 px and detach, so the handler does not keep running on tiny
        // remainders.
        if (Math.Abs(diff) < 0.35)
        {
            state.Current = state.Target;
            sv.ScrollToVerticalOffset(state.Target);
            Stop(state);
            return;
        }

        // Tiến dần theo hàm mũ độc lập tốc độ khung hình (half-life ≈ 51 ms),
        // không bao giờ vượt quá Target.
        var factor = 1 - Math.Exp(-dt * 13.5);
        state.Current += diff * factor;
        sv.ScrollToVerticalOffset(state.Current);
    }

    private static void Stop(ScrollState state)
    {
        if (!state.Active) return;
        state.Active = false;
        if (state.Handler != null)
        {
            CompositionTarget.Rendering -= state.Handler;
            state.Handler = null;
        }
    }
}
