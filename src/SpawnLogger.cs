using System.Reflection;
using HarmonyLib;
using MelonLoader;

namespace GlobalNotifs
{
    // Tells who spawned what: a postfix on Fusion's handler for spawns, which runs on every client
    // in the server, the spawner's included.
    public static class SpawnLogger
    {
        // Set by the "Spawn Logger" toggle, which starts on.
        public static bool Enabled = true;

        public static void Init(Harmony harmony)
        {
            // Found by name, like the player names in FusionHelper, so a renamed handler costs the
            // log and not the mod.
            MethodInfo handler = AccessTools.Method("LabFusion.Network.SpawnResponder:OnSpawnReceived");
            if (handler == null)
            {
                MelonLogger.Warning("[GlobalNotifs] Fusion's spawn handler wasn't found, so spawns won't be logged.");
                return;
            }

            harmony.Patch(handler, postfix: new HarmonyMethod(typeof(SpawnLogger), nameof(Postfix)));
        }

        // The handler's arguments: the owner first, then the spawned barcode.
        private static void Postfix(object[] __args)
        {
            if (!Enabled)
                return;

            string text = FusionHelper.DescribePlayer(__args[0]) + " spawned " + __args[1];
            MelonLogger.Msg("[GlobalNotifs] " + text);
            Main.LocalNotify("Spawn", text);
        }
    }
}
