// Stand-in for another mod, Illagers: a plug-in that patches its own assembly with Harmony, and its
// patch class on DestroyObject, which names no overload.
using BepInEx;
using HarmonyLib;

namespace Illagers
{
    [BepInPlugin("Illagers", "Illagers", "1.0.0")]
    public class IllagersPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("Illagers").PatchAll(typeof(IllagersPlugin).Assembly);
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObject")]
    public static class PatchTotemExitDelay
    {
        public static int Runs;

        public static void Prefix() => Runs++;
    }
}
