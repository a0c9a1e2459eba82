using GameNetcodeStuff;

namespace Headlamp;

internal static class Runner
{
    internal static string Spawn(PlayerControllerB player) => null;
}
