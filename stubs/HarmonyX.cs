// Stand-in for HarmonyX, the Harmony build that BepInEx ships: only Harmony.CreateAndPatchAll,
// the one member the plug-in calls that Lib.Harmony lacks. It hands on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            /// <summary>
            /// Creates a Harmony instance with the given id and applies the patch class; the class
            /// processor honours Prepare, TargetMethod and TargetMethods.
            /// </summary>
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId)
            {
                Harmony harmony = new Harmony(harmonyInstanceId);
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
