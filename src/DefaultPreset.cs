using System.Collections.Generic;

namespace SeldaVel;

/// <summary>The preset the plugin ships, in the categories-file format.</summary>
internal static class DefaultPreset
{
    internal static IEnumerable<string> Lines()
    {
        return new[] { "[Format]", "Version = 3", "", "[Luggage]", "Multiplier = 3" };
    }
}
