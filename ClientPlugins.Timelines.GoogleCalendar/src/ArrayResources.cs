using System;

/// <summary>
/// Reads the values that the plug-in hides from a reader. The hidden resource does not ship and no decoder is
/// written (README: "Hidden strings"), so a read fails here with a clear exception.
/// </summary>
internal static class ArrayResources
{
    public static int GetInt(int index)
    {
        throw new InvalidOperationException($"The hidden value {index} does not ship with this build.");
    }
}
