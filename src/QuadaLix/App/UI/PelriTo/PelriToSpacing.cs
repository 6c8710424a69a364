namespace QuadaLix.App.UI.PelriTo;

/// <summary>The spacing steps pages and cards lay out with.</summary>
internal static class PelriToSpacing
{
    internal const int XS = 4;
    internal const int SM = 8;
    internal const int MD = 12;

    internal static Padding Page => new(16, 12, 16, 12);

    /// <summary>
    /// Padding of MD (12 px) on every side. Page is 16 px left and right, 12 px top and bottom.
    /// </summary>
    internal static Padding Card => new(MD);
}
