namespace BraneLio.Core;

/// <summary>
/// .NET Framework 4.8 lacks Random.Shared and Math.Clamp; these static extension members fill
/// them so the callers keep the modern calls.
/// </summary>
internal static class FrameworkPolyfills
{
    // Random is not thread-safe, so each thread gets its own, seeded apart from the others.
    private static readonly ThreadLocal<Random> SharedRandom = new(() => new Random(Guid.NewGuid().GetHashCode()));

    extension(Random)
    {
        public static Random Shared => SharedRandom.Value!;
    }

    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }
}
