namespace Headlamp;

internal static class WornFix
{
    internal static void Apply(HeadlampItem lamp) { }
}
