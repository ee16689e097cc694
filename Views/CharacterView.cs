using System;
using System.Windows.Controls;
using System.Windows.Media;
using SolbeZa;

namespace DynamicIsland.Views;

/// <summary>
/// The mascot at any size. The body is the pet's own GhostPetView, drawn in its native design box
/// and scaled with a Viewbox, so the greeting's 220 px ghost and the pill's small one are the same
/// drawing.
/// </summary>
public sealed class CharacterView : Grid
{
    /// <summary>
    /// GhostPetView draws from the bottom centre of its box: 46 wide holds the halo and a scared
    /// shake, and 56 tall holds the halo at the top of a cheered hop (17.5 up), so no frame spills
    /// out of the scaled box.
    /// </summary>
    private const double DesignW = 46, DesignH = 56;

    private readonly GhostPetView _ghost = new() { Width = DesignW, Height = DesignH };
    private CharacterMood _mood;

    public CharacterView()
    {
        // Transparent rather than null, so a click anywhere in the slot reaches the owner, not
        // only one landing on the drawn body.
        Background = Brushes.Transparent;
        Children.Add(new Viewbox { Child = _ghost, Stretch = Stretch.Uniform });
        Mood = CharacterMood.Idle;
    }

    /// <summary>
    /// Which mascot to draw. The ghost is the only kind there is, so any value draws it.
    /// </summary>
    public string Kind { get; set; } = "ghost";

    /// <summary>
    /// Kept as given; the ghost draws in its own violet whatever the value.
    /// </summary>
    public Color Tint { get; set; }

    /// <summary>
    /// Each mood shows as the nearest of the pet's six. Idle maps to Happy, the pet's own resting
    /// mood; Music and Typing to Excited's quicker, higher hops; Think and Sleep to Curious, the
    /// calm face with no mouth (Sad would add a frown and a tear); Talk to Happy for the smile.
    /// </summary>
    public CharacterMood Mood
    {
        get => _mood;
        set
        {
            _mood = value;
            _ghost.Mood = value switch
            {
                CharacterMood.Music or CharacterMood.Typing => GhostMood.Excited,
                CharacterMood.Think or CharacterMood.Sleep => GhostMood.Curious,
                _ => GhostMood.Happy,
            };
            _ghost.InvalidateVisual();
        }
    }

    /// <summary>
    /// Eye direction from -1 to 1 on each axis. Held to that range, since at 1 the pupils already
    /// sit near the edge of the face.
    /// </summary>
    public double LookX
    {
        get => _ghost.LookX;
        set => _ghost.LookX = Math.Clamp(value, -1, 1);
    }

    public double LookY
    {
        get => _ghost.LookY;
        set => _ghost.LookY = Math.Clamp(value, -1, 1);
    }

    /// <summary>One extra-high hop.</summary>
    public void Cheer() => _ghost.Cheer();

    /// <summary>
    /// Nothing moves unless the owner calls this every frame with the elapsed seconds.
    /// </summary>
    public void Tick(double dt) => _ghost.Tick(dt);
}
