namespace BallotRecognition.Models;

/// <summary>
/// Describes a hand-drawn mark in a voting cell.
/// </summary>
/// <remarks>
/// <para><b>Dark metrics</b> measure pixels that are physically dark after scanning.
/// They are useful as diagnostic data, but absolute darkness is unsuitable as the sole
/// criterion because the background of a printed cell may have different shades and
/// screening patterns may add pixels that are neither ink nor meaningful paper background.</para>
/// <para><b>Blue metrics</b> measure saturated blue pixels. They are the primary ink evidence
/// for the assumption that the ballot forms were filled with a blue pen.</para>
/// </remarks>
internal sealed class InkMetrics
{
    /// <summary>Share of physically dark pixels among all cell pixels.</summary>
    public double DarkFraction { get; init; }

    /// <summary>Number of blue ink pixels.</summary>
    public int BluePixels { get; init; }

    /// <summary>Share of blue ink pixels among all cell pixels.</summary>
    public double BlueFraction { get; init; }

    /// <summary>Size of the largest blue component.</summary>
    public int LargestBlueStrokePixels { get; init; }

    /// <summary>Width of the largest blue component.</summary>
    public int LargestBlueStrokeWidth { get; init; }

    /// <summary>Height of the largest blue component.</summary>
    public int LargestBlueStrokeHeight { get; init; }

    /// <summary>Number of adaptively thresholded dark pixels.</summary>
    public int AdaptiveDarkPixels { get; init; }

    /// <summary>Share of adaptively thresholded dark pixels among all cell pixels.</summary>
    public double AdaptiveDarkFraction { get; init; }

    /// <summary>Size of the largest adaptive dark component; diagnostic only.</summary>
    public int LargestDarkStrokePixels { get; init; }

    /// <summary>Width of the largest adaptive dark component.</summary>
    public int LargestDarkStrokeWidth { get; init; }

    /// <summary>Height of the largest adaptive dark component.</summary>
    public int LargestDarkStrokeHeight { get; init; }
}
