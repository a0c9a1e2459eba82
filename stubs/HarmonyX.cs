// Stand-in for the two HarmonyX members the plugins call that Lib.Harmony lacks; both hand on to Lib.Harmony.
using System.Reflection;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    extension(Harmony)
    {
        public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
        {
            var harmony = new Harmony(harmonyInstanceId);
            harmony.PatchAll(assembly);
            return harmony;
        }
    }

    extension(Harmony harmony)
    {
        public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
    }
}
