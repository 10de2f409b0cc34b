using System;
using System.IO;

/// <summary>
/// The stream helper that StringTable reads its hidden strings through. The hidden resource does not ship and
/// no decoder is written (README: "Hidden strings"), so the read fails here with a clear exception.
/// </summary>
internal static class v
{
    public static Stream ep(Stream resource)
    {
        throw new InvalidOperationException("The hidden string table does not ship with this build; its strings cannot be read.");
    }
}
