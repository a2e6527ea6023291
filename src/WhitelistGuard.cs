using System;
using System.Reflection;
using BoneLib.Notifications;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;

namespace GlobalNotifs
{
    // Kicks a joiner who isn't on the whitelist while it is on. Only the host can kick, so on
    // every other client a join goes through.
    public static class WhitelistGuard
    {
        private static MethodInfo _kick;

        public static void Init()
        {
            _kick = FindKickMethod();
            LobbyHooking.OnPlayerJoined += OnPlayerJoined;
        }

        private static void OnPlayerJoined(PlayerID player)
        {
            if (!Whitelist.Enabled || !NetworkInfo.IsHost || Whitelist.Contains(player.PlatformID))
                return;

            string who = FusionHelper.DescribePlayer(player);
            if (_kick == null)
            {
                MelonLogger.Warning("[GlobalNotifs] No kick method, so " + who + " stays.");
                return;
            }

            _kick.Invoke(null, new object[] { player });
            Main.LocalNotify("Whitelist", "Kicked " + who + ": not on the list.", NotificationType.WARNING);
        }

        // Fusion's kick method is looked up through reflection, as FusionHelper reads names: a
        // public static method whose name starts with "Kick" and that takes the PlayerID.
        private static MethodInfo FindKickMethod()
        {
            foreach (Type type in typeof(PlayerID).Assembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (method.Name.StartsWith("Kick", StringComparison.Ordinal) &&
                        parameters.Length == 1 && parameters[0].ParameterType == typeof(PlayerID))
                        return method;
                }
            }

            return null;
        }

        public static void LogKickLookup()
        {
            MelonLogger.Msg(_kick == null
                ? "[GlobalNotifs] No kick method found."
                : "[GlobalNotifs] Kick method: " + _kick.DeclaringType.FullName + "." + _kick.Name + "(PlayerID)");
        }
    }
}
