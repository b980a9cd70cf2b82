/*
 * Holds fixed sizing, timing, opacity, spring, scale and color constants for a settings switch,
 * and declares the states an installer can be in.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelriRel
{
    internal static class SettingsSwitchStyle
    {
        /// <summary>
        /// The sizes fit together: Left + Knob + Left = 3 + 18 + 3 = 24 = Height, and Right = Width
        /// − Knob − Left = 44 − 18 − 3 = 23, leaving a 3-unit margin on each side.
        /// </summary>
        internal const double Width = 44D, Height = 24D, Knob = 18D, Left = 3D, Right = 23D, Duration = 200D, ColorDuration = 200D;
        internal const double OffAlpha = .10, OnAlpha = .16, OffBorderAlpha = .45, OnBorderAlpha = .45, OffGlow = 8D, OnGlow = 10D, OffGlowAlpha = .5, OnGlowAlpha = .55;
        internal const double CurveX1 = .22, CurveY1 = 1D, CurveX2 = .36, CurveY2 = 1D, PressStiffness = 700D, ReturnStiffness = 170D, HoverStiffness = 240D, PressDamping = 28D, ReturnDamping = 22D, HoverDamping = 16D;
        internal const double HoverScale = 1.06D, PressX = .94D, PressY = .88D, YStiffness = 1.12D;
        internal const double HoverY = -1D, HoverDuration = 0D, PressBrightness = .85D;
        internal static readonly Color Red = Color.FromArgb(239, 68, 68), Green = Color.FromArgb(34, 197, 94);
    }

    /// <summary>
    /// Declares each state as a plain enum value.
    /// </summary>
    public enum InstallerState
    {
        Welcome,
        Preparing,
        Installing,
        Verifying,
        Complete,
        Failed,
        NeedsRuntime,
        Busy
    }
}
