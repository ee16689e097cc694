namespace DynamicIsland.Services;

/// <summary>
/// Reduce Motion: Windows' "Animation effects" switch (Settings → Accessibility → Visual
/// effects). When it is off, the views jump to their end state instead of springing.
/// </summary>
public static class Motion
{
    public static bool Reduced => !System.Windows.SystemParameters.ClientAreaAnimation;
}
