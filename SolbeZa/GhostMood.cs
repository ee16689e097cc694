using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using MediaPath = System.Windows.Shapes.Path;
using Microsoft.Win32;

namespace SolbeZa
{
    /// <summary>
    /// Six moods; switches over this enum must handle every member.
    /// </summary>
    public enum GhostMood { Happy, Curious, Excited, Sad, Scared, Celebrate }
}
