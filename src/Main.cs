/*
 * Builds the mod's BoneMenu pages at startup and turns button presses into local popups,
 * Fusion-relayed notifications and whitelist edits. Lobby and direct messages both go through
 * SendNotification, which shows a local popup or confirmation and then, only when Fusion is
 * loaded, relays a NotificationData to the other clients. The direct-message target is shared
 * state: SelectTarget, UseTypedId and ClearTarget write SelectedTargetId and SelectedTargetName,
 * and SendToTarget reads them. Calls into Fusion sit behind FusionLoaded checks, and the
 * Fusion-only registrations at startup run only when it is found.
 */
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(GlobalNotifs.Main), "GlobalNotifs", "1.0.0", "Unknown")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace GlobalNotifs
{
    public class Main : MelonMod
    {
        // The Steam ID direct messages go to, and a name for the popup.
        // A target of 0 means no player has been picked.
        public static ulong SelectedTargetId = 0;
        /// <summary>
        /// This name appears in the "Sent" confirmation and is not looked up from the ID.
        /// </summary>
        public static string SelectedTargetName = "None";

        public static Page ModPage;
        public static StringElement MessageBox;

        // Direct messages
        public static Page DirectPage;
        public static Page PlayersPage;
        public static StringElement DirectMessageBox;
        public static StringElement TargetIdBox;
        public static FunctionElement TargetLabel;

        /// <summary>
        /// The placeholder doubles as a sentinel: a message still equal to it is treated as empty
        /// and is not sent.
        /// </summary>
        private const string DefaultMessageText = "Type your message here...";
        private const string DefaultIdText = "Paste Steam ID here...";

        // Whitelist: who is allowed in the lobby once the list is switched on
        public static Page WhitelistPage;
        public static Page WhitelistListPage;
        public static StringElement WhitelistIdBox;

        /// <summary>
        /// This is re-evaluated on every read by looking up the loaded mod by name and author, and
        /// it guards each call into Fusion below.
        /// </summary>
        private static bool FusionLoaded => MelonBase.FindMelon("LabFusion", "Lakatrazz") != null;

        public override void OnInitializeMelon()
        {
            ModPage = Page.Root.CreatePage("Global Notifs", Color.cyan);

            // Lobby messages
            MessageBox = ModPage.CreateString("Message", Color.white, DefaultMessageText, null);

            ModPage.CreateFunction("Send to Lobby", Color.green, () =>
            {
                string message = MessageBox.Value;
                // Blank messages and the untouched placeholder are dropped without any popup.
                if (string.IsNullOrWhiteSpace(message) || message == DefaultMessageText)
                    return;

                SendGlobalNotification("Lobby Message", message);
            });

            ModPage.CreateFunction("Clear Text", Color.gray, () =>
            {
                // This clears to an empty string rather than the placeholder; IsNullOrWhiteSpace
                // blocks sending it either way.
                MessageBox.Value = "";
            });

            BuildDirectMessageMenu();
            BuildDebugMenu();

            // Spawn logger
            ModPage.CreateBool("Spawn Logger", Color.white, true, value =>
            {
                SpawnLogger.Enabled = value;
            });

            // Load sets the file path that Whitelist's Save writes to, so it must run before any
            // Add or Remove; without it, changes would stay in memory only.
            Whitelist.Load();
            BuildWhitelistMenu();

            // HarmonyInstance is the MelonMod's own Harmony instance, handed to SpawnLogger for
            // its patches.
            if (FusionLoaded)
            {
                ModuleManager.RegisterModule<NotificationModule>();
                SpawnLogger.Init(HarmonyInstance);
                WhitelistGuard.Init();
            }
        }

        private static void BuildDirectMessageMenu()
        {
            DirectPage = ModPage.CreatePage("Send to Player", Color.yellow);

            // This button does nothing when pressed; it exists to show the current target, and
            // SelectTarget and ClearTarget rename it.
            TargetLabel = DirectPage.CreateFunction("Target: None", Color.white, () => { });
            DirectPage.CreateFunction("Show My Steam ID", Color.cyan, ShowMySteamId);

            PlayersPage = DirectPage.CreatePage("Select Player", Color.cyan);
            // The player page starts with only this button; entries appear after it is pressed.
            PlayersPage.CreateFunction("Refresh Players", Color.green, RefreshPlayers);

            TargetIdBox = DirectPage.CreateString("Steam ID", Color.white, DefaultIdText, null);
            DirectPage.CreateFunction("Use Typed Steam ID", Color.white, UseTypedId);

            DirectMessageBox = DirectPage.CreateString("Message", Color.white, DefaultMessageText, null);

            DirectPage.CreateFunction("Send to Target", Color.green, SendToTarget);

            DirectPage.CreateFunction("Clear Target", Color.gray, ClearTarget);
        }

        private static void BuildWhitelistMenu()
        {
            WhitelistPage = ModPage.CreatePage("Whitelist", Color.magenta);

            // The toggle starts from Whitelist.Enabled. That flag is never written to the file, so
            // the whitelist is off at every launch.
            WhitelistPage.CreateBool("Whitelist Enabled", Color.white, Whitelist.Enabled, value =>
            {
                Whitelist.Enabled = value;
                if (value)
                    LocalNotify("Whitelist ON", $"{Whitelist.Count} ID(s). New joiners not on the list get kicked.", NotificationType.WARNING);
                else
                    LocalNotify("Whitelist OFF", "Anyone can join.");
            });

            WhitelistIdBox = WhitelistPage.CreateString("Steam ID", Color.white, DefaultIdText, null);
            WhitelistPage.CreateFunction("Add Typed ID", Color.green, AddTypedWhitelistId);
            WhitelistPage.CreateFunction("Remove Typed ID", Color.red, RemoveTypedWhitelistId);
            WhitelistPage.CreateFunction("Add Everyone In Lobby", Color.cyan, AddLobbyToWhitelist);

            WhitelistListPage = WhitelistPage.CreatePage("View List", Color.white);
            WhitelistListPage.CreateFunction("Refresh List", Color.green, RefreshWhitelistList);
        }

        private static bool TryReadWhitelistId(out ulong id)
        {
            // The null-conditional Trim passes null for an empty box, and TryParse rejects it, as
            // it does the placeholder text. Zero is refused even though it parses. For example, "
            // 123 " becomes 123.
            if (!ulong.TryParse(WhitelistIdBox.Value?.Trim(), out id) || id == 0)
            {
                LocalNotify("Invalid ID", "Enter the numeric Steam ID (SteamID64).", NotificationType.WARNING);
                return false;
            }

            return true;
        }

        private static void AddTypedWhitelistId()
        {
            if (!TryReadWhitelistId(out ulong id))
                return;

            // Add returns false for an ID already present and saves only when the set changed.
            if (Whitelist.Add(id))
                LocalNotify("Whitelist", $"Added {id}. Total: {Whitelist.Count}");
            else
                LocalNotify("Whitelist", $"{id} is already on the list.");
        }

        private static void RemoveTypedWhitelistId()
        {
            if (!TryReadWhitelistId(out ulong id))
                return;

            if (Whitelist.Remove(id))
                LocalNotify("Whitelist", $"Removed {id}. Total: {Whitelist.Count}");
            else
                LocalNotify("Whitelist", $"{id} wasn't on the list.");
        }

        private static void AddLobbyToWhitelist()
        {
            if (!FusionLoaded)
            {
                LocalNotify("Whitelist", "Fusion isn't installed.", NotificationType.WARNING);
                return;
            }

            int added = 0;
            // The local player's own ID is added too, and added counts only new IDs. For example,
            // you plus two others, one of them already listed, gives 2.
            if (Whitelist.Add(FusionHelper.LocalId))
                added++;

            foreach (FusionHelper.PlayerEntry entry in FusionHelper.GetOtherPlayers())
            {
                if (Whitelist.Add(entry.Id))
                    added++;
            }

            LocalNotify("Whitelist", $"Added {added} player(s). Total: {Whitelist.Count}");
        }

        private static void RefreshWhitelistList()
        {
            // RemoveAll also removes the Refresh button, so it is re-created first to stay at the
            // top of the page.
            WhitelistListPage.RemoveAll();
            WhitelistListPage.CreateFunction("Refresh List", Color.green, RefreshWhitelistList);

            var ids = Whitelist.All();
            if (ids.Count == 0)
            {
                WhitelistListPage.CreateFunction("List is empty", Color.gray, () => { });
                return;
            }

            // Each button captures its own id. Tapping it removes that ID and rebuilds the page,
            // so the entry disappears.
            foreach (ulong id in ids)
            {
                WhitelistListPage.CreateFunction(
                    $"{id} (tap to remove)",
                    Color.white,
                    () =>
                    {
                        // The result is ignored: tapping an entry that is already gone just
                        // rebuilds the list.
                        Whitelist.Remove(id);
                        RefreshWhitelistList();
                    });
            }
        }

        private static void BuildDebugMenu()
        {
            Page debugPage = ModPage.CreatePage("Debug", Color.gray);

            debugPage.CreateFunction("Log Fusion Spawn Types", Color.white, () =>
            {
                if (!FusionLoaded)
                {
                    LocalNotify("Debug", "Fusion isn't installed.", NotificationType.WARNING);
                    return;
                }

                FusionHelper.DumpSpawnTypes();
                LocalNotify("Debug", "Written to the MelonLoader log.");
            });

            debugPage.CreateFunction("Check Kick Method", Color.white, () =>
            {
                if (!FusionLoaded)
                {
                    LocalNotify("Debug", "Fusion isn't installed.", NotificationType.WARNING);
                    return;
                }

                WhitelistGuard.LogKickLookup();
                LocalNotify("Debug", "Written to the MelonLoader log.");
            });
        }

        // Steam IDs only exist under Fusion, where they are the player's PlatformID
        private static void ShowMySteamId()
        {
            if (!FusionLoaded)
            {
                LocalNotify("Steam ID", "Fusion isn't installed, so no ID is available.", NotificationType.WARNING);
                return;
            }

            // Shown only as a popup, so the ID can be read but not copied from here.
            LocalNotify("Your Steam ID", FusionHelper.LocalId.ToString());
        }

        private static void RefreshPlayers()
        {
            // As with the whitelist page, the Refresh button is rebuilt first because RemoveAll
            // wipes it.
            PlayersPage.RemoveAll();
            PlayersPage.CreateFunction("Refresh Players", Color.green, RefreshPlayers);

            if (!FusionLoaded)
            {
                PlayersPage.CreateFunction("Fusion not installed", Color.gray, () => { });
                return;
            }

            var players = FusionHelper.GetOtherPlayers();

            if (players.Count == 0)
            {
                PlayersPage.CreateFunction("No other players in lobby", Color.gray, () => { });
                return;
            }

            foreach (FusionHelper.PlayerEntry entry in players)
            {
                // The values are copied into locals so each button's lambda keeps its own player's
                // name and ID.
                string name = entry.Name;
                ulong id = entry.Id;
                PlayersPage.CreateFunction($"{name} ({id})", Color.white, () => SelectTarget(name, id));
            }
        }

        private static void SelectTarget(string name, ulong id)
        {
            SelectedTargetId = id;
            SelectedTargetName = name;
            TargetLabel.ElementName = "Target: " + name;
            LocalNotify("Target set", $"{name} ({id})");
        }

        private static void UseTypedId()
        {
            // This uses the same parse rules as the whitelist box: a trimmed non-zero number, or a
            // warning and no change.
            if (!ulong.TryParse(TargetIdBox.Value?.Trim(), out ulong platformId) || platformId == 0)
            {
                LocalNotify("Invalid ID", "Enter the numeric Steam ID (SteamID64).", NotificationType.WARNING);
                return;
            }

            // A typed ID has no player name, so the popup and label show "Custom ID".
            SelectTarget("Custom ID", platformId);
        }

        private static void ClearTarget()
        {
            // Zero is the "no target" value that SendToTarget checks before sending.
            SelectedTargetId = 0;
            SelectedTargetName = "None";
            TargetLabel.ElementName = "Target: None";
        }

        private static void SendToTarget()
        {
            // Zero means no one has been picked; without this check the message would go through
            // the lobby-wide path in SendNotification.
            if (SelectedTargetId == 0)
            {
                LocalNotify("No target", "Pick a player or enter a Steam ID first.", NotificationType.WARNING);
                return;
            }

            string message = DirectMessageBox.Value;
            if (string.IsNullOrWhiteSpace(message) || message == DefaultMessageText)
                return;

            // The selected ID becomes the target, so SendNotification takes its direct-message
            // branch.
            SendNotification("Direct Message", message, NotificationType.INFORMATION, SelectedTargetId);
        }

        public static void SendGlobalNotification(
            string title,
            string message,
            NotificationType type = NotificationType.INFORMATION)
        {
            // A target of 0 is how SendNotification tells a lobby message from a direct one.
            SendNotification(title, message, type, 0);
        }

        // A target of 0 means the whole lobby, and the popup is also shown locally.
        // For any other target the sender gets a "Sent" confirmation instead.
        public static void SendNotification(
            string title,
            string message,
            NotificationType type,
            ulong targetId)
        {
            if (targetId == 0)
            {
                LocalNotify(title, message, type);
            }
            else
            {
                // Sending to your own ID shows the popup directly and returns before the relay, so
                // nothing goes over the network.
                if (FusionLoaded && targetId == FusionHelper.LocalId)
                {
                    LocalNotify(title, message, type);
                    return;
                }

                // Without Fusion nothing can carry the message, so the sender is told it wasn't sent.
                if (!FusionLoaded)
                {
                    LocalNotify("Not sent", "Fusion isn't installed.", NotificationType.WARNING);
                    return;
                }

                LocalNotify("Sent", "Message sent to " + SelectedTargetName + ".");
            }

            // The local popup has already been shown, so without Fusion a lobby message is only
            // ever seen on this machine.
            if (!FusionLoaded)
                return;

            // Type travels as its int value. TargetId keeps the same meaning as here, with 0
            // marking a lobby-wide message.
            var data = new NotificationData
            {
                Title = title,
                Message = message,
                Type = (int)type,
                TargetId = targetId
            };

            // The message goes to the other clients over the reliable channel. The sender's own
            // popup or confirmation comes from the local calls above.
            MessageRelay.RelayModule<GlobalNotificationMessage, NotificationData>(
                data,
                new MessageRoute(RelayType.ToOtherClients, NetworkChannel.Reliable));
        }

        public static void LocalNotify(
            string title,
            string message,
            NotificationType type = NotificationType.INFORMATION)
        {
            // Every local popup, including warnings and confirmations, shows its title and stays
            // up for 3.5 seconds.
            var notification = new Notification
            {
                Title = title,
                Message = message,
                Type = type,
                ShowTitleOnPopup = true,
                PopupLength = 3.5f
            };

            Notifier.Send(notification);
        }
    }
}
