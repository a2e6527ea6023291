/*
 * Reads Fusion's player list and player data for the rest of the mod, using reflection wherever
 * Fusion's member names may differ. GetOtherPlayers and DescribePlayer both turn a PlayerID into a
 * display name through GetName. GetName reads Nickname and then Username from the player's
 * Metadata with ReadMember, and Unwrap flattens whatever comes back into a string. When no name is
 * found, DescribeOnce and LogOnce write the shapes they saw to the MelonLoader log, once per key,
 * through the shared LoggedOnce set. DumpSpawnTypes is a separate log-only tool that scans
 * Fusion's assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;

namespace GlobalNotifs
{
    // Everything about Fusion's player model lives here. Fusion has reshuffled its
    // player names before (Metadata.Nickname vs Metadata.Username), so this reads
    // through reflection and degrades to "Player N" instead of failing to compile.
    public static class FusionHelper
    {
        /// <summary>
        /// Covers public and non-public instance members, so ReadMember and Unwrap also see private
        /// properties, fields and methods; static members are left out.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The local player's platform ID is the same kind of value as PlayerEntry.Id, so it can be
        /// compared with a message target and added to the whitelist.
        /// </summary>
        public static ulong LocalId => PlayerIDManager.LocalPlatformID;

        public static List<PlayerEntry> GetOtherPlayers()
        {
            var result = new List<PlayerEntry>();
            // With no server there is no lobby to read, so callers get an empty list rather than a
            // stale PlayerIDs read.
            if (!NetworkInfo.HasServer)
                return result;

            foreach (PlayerID player in PlayerIDManager.PlayerIDs)
            {
                // Skipping IsMe leaves only remote players, so an empty result means the local
                // player is alone or not connected.
                if (player.IsMe)
                    continue;

                result.Add(new PlayerEntry
                {
                    Name = GetName(player),
                    Id = player.PlatformID,
                });
            }

            return result;
        }

        // Dev tool: list Fusion's types that look like they handle prop spawning. Written
        // to the MelonLoader log because it is usually far too long to read in a notification.
        public static void DumpSpawnTypes()
        {
            // Fusion's assembly is reached through PlayerID, a type this file already references
            // directly.
            Assembly assembly = typeof(PlayerID).Assembly;
            Type[] types;

            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                var loadable = new List<Type>();
                // ex.Types holds the types that did load and nulls for the ones that failed, so
                // dropping the nulls lets the dump continue with a partial set.
                foreach (Type type in ex.Types)
                {
                    if (type != null)
                        loadable.Add(type);
                }

                types = loadable.ToArray();
            }

            foreach (Type type in types)
            {
                // FullName can be null for some types, such as generic type parameters, so the
                // short name is used for those.
                string fullName = type.FullName ?? type.Name;

                // Both checks are case-insensitive substring matches, so "MySpawnHandler" and
                // "myspawnhandler" both count as spawnish. A type that matches both words is
                // treated as hookish, so only its events are listed.
                bool spawnish = fullName.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) >= 0;
                bool hookish = fullName.IndexOf("Hooking", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!spawnish && !hookish)
                    continue;

                var members = new List<string>();
                try
                {
                    foreach (MemberInfo member in type.GetMembers(
                        BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.Static))
                    {
                        // Inside the hook manager only the events matter: those are the
                        // points where Fusion lets other code react to a spawn
                        if (hookish && member.MemberType != MemberTypes.Event)
                            continue;

                        if (member.MemberType == MemberTypes.Method && ((MethodInfo)member).IsSpecialName)
                            continue; // property/event accessors

                        // Constructors and nested types fall outside these four kinds and are
                        // never listed.
                        if (member.MemberType == MemberTypes.Property ||
                            member.MemberType == MemberTypes.Field ||
                            member.MemberType == MemberTypes.Method ||
                            member.MemberType == MemberTypes.Event)
                        {
                            members.Add(member.Name);
                        }
                    }
                }
                catch
                {
                    // Some types cannot be reflected without their dependencies loading
                }

                // A type whose members could not be read is still logged, with nothing after the
                // colon.
                MelonLogger.Msg("[GlobalNotifs][SpawnDump] " + fullName + ": " + string.Join(", ", members));
            }

            MelonLogger.Msg("[GlobalNotifs][SpawnDump] done");
        }

        // The prop owner arrives as whatever Fusion uses for local IDs: a PlayerID, or an
        // integer. Resolve it back to a name so the notification is readable.
        public static string DescribePlayer(object owner)
        {
            // A null owner has nothing to resolve or print, so it gets the bare label.
            if (owner == null)
                return "Unknown player";

            PlayerID resolved = null;
            if (owner is PlayerID direct)
            {
                resolved = direct;
            }
            else
            {
                try
                {
                    // Convert.ToInt32 accepts any convertible value, such as a byte or a long. A
                    // non-numeric or out-of-range owner throws, is caught below, and leaves
                    // resolved null. For example, an owner of (byte)3 matches the player whose
                    // SmallID converts to 3.
                    int smallId = Convert.ToInt32(owner);
                    foreach (PlayerID player in PlayerIDManager.PlayerIDs)
                    {
                        if (Convert.ToInt32(player.SmallID) == smallId)
                        {
                            resolved = player;
                            // The first matching player wins; later players with the same small ID
                            // are not checked.
                            break;
                        }
                    }
                }
                catch
                {
                    // Leave as unresolved
                }
            }

            if (resolved == null)
                return "Unknown player (" + owner + ")";

            // Gives "name (platform ID)"; the name may be the "Player N" fallback from GetName.
            return GetName(resolved) + " (" + resolved.PlatformID + ")";
        }

        private static string GetName(PlayerID player)
        {
            // Nickname first, then Username, both read from player.Metadata.
            // If neither yields a name, log what they look like and fall back to "Player N".
            object metadata = null;
            try
            {
                metadata = player.Metadata;
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when there is one. Logging is keyed
                // "metadata", so only the first failure in a session is written.
                LogOnce("metadata", "Reading player.Metadata threw: " + (ex.InnerException ?? ex).Message);
            }

            // ReadMember returns null for a null target, so if Metadata failed, both values are
            // null and the "Player N" fallback is used.
            object nickname = ReadMember(metadata, "Nickname");
            object username = ReadMember(metadata, "Username");
            // A name that is empty or only whitespace counts as missing, so Username is tried
            // next.
            string steamName = Unwrap(nickname, 0);
            if (string.IsNullOrWhiteSpace(steamName))
                steamName = Unwrap(username, 0);

            if (!string.IsNullOrWhiteSpace(steamName))
                return steamName;

            // The shapes are described only on this fallback path, and at most once per label, so
            // players without names don't flood the log.
            DescribeOnce("Nickname", nickname);
            DescribeOnce("Username", username);
            // For example, SmallID 2 yields "Player 2".
            return "Player " + player.SmallID;
        }

        public static object ReadMember(object target, string memberName)
        {
            if (target == null)
                return null;

            try
            {
                Type type = target.GetType();

                // The property is tried before the field, so a property wins over a field of the
                // same name.
                PropertyInfo property = type.GetProperty(
                    memberName,
                    AnyInstance);

                if (property != null)
                    return property.GetValue(target);

                FieldInfo field = type.GetField(
                    memberName,
                    AnyInstance);

                if (field != null)
                    return field.GetValue(target);
            }
            catch (Exception ex)
            {
                // The inner exception unwraps a getter's own error from reflection's wrapper.
                // Logging is keyed by member name, so each failing name is reported once.
                LogOnce("read-" + memberName, "Reading " + memberName + " threw: " + (ex.InnerException ?? ex).Message);
            }

            // Null covers a null target, a missing member, and a read that threw, so callers can't
            // tell these apart.
            return null;
        }

        // Pulls a string out of whatever shape the value came back in
        public static string Unwrap(object value, int depth)
        {
            // Depth beyond 2 yields null before any reflection is done; GetName always passes 0.
            if (value == null || depth > 2)
                return null;

            // A string is returned as it is, even if empty; GetName then treats an empty or blank
            // value as no name.
            if (value is string s)
                return s;

            Type type = value.GetType();

            // 1) A readable, non-indexed string property whose name isn't key-ish
            foreach (PropertyInfo property in type.GetProperties(AnyInstance))
            {
                // Only plain readable string properties qualify, since indexers need arguments
                // that aren't available here.
                if (property.PropertyType != typeof(string) || !property.CanRead || property.GetIndexParameters().Length > 0)
                    continue;
                if (property.Name.IndexOf("Key", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                try
                {
                    // The first non-empty value found is returned. Empty values and throwing
                    // getters move on to the next candidate.
                    string text = property.GetValue(value) as string;
                    if (!string.IsNullOrEmpty(text))
                        return text;
                }
                catch { }
            }

            // 2) Zero-arg method returning a string whose name isn't key-ish
            foreach (MethodInfo method in type.GetMethods(AnyInstance))
            {
                if (method.IsSpecialName || method.IsGenericMethodDefinition || method.ReturnType != typeof(string))
                    continue;
                // ToString is excluded because every type has one, so it says nothing about
                // whether a name exists.
                if (method.GetParameters().Length != 0 || method.Name == "ToString")
                    continue;
                if (method.Name.IndexOf("Key", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                try
                {
                    string text = method.Invoke(value, null) as string;
                    if (!string.IsNullOrEmpty(text))
                        return text;
                }
                catch { }
            }

            // 3) Zero-arg generic Get...<T>() method, called with T = string
            foreach (MethodInfo method in type.GetMethods(AnyInstance))
            {
                // Matches single-type-parameter methods named Get..., which are invoked as, for
                // example, Get<string>() to ask for a string directly.
                if (!method.IsGenericMethodDefinition || method.GetGenericArguments().Length != 1)
                    continue;
                if (method.GetParameters().Length != 0)
                    continue;
                if (!method.Name.StartsWith("Get", StringComparison.Ordinal) || method.Name.IndexOf("Key", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                try
                {
                    string text = method.MakeGenericMethod(typeof(string)).Invoke(value, null) as string;
                    if (!string.IsNullOrEmpty(text))
                        return text;
                }
                catch { }
            }

            // Null tells GetName that this value yielded no usable name.
            return null;
        }

        /// <summary>
        /// Holds the keys already logged. Being static, it lasts for the whole game session, so a
        /// key never logs twice.
        /// </summary>
        private static readonly HashSet<string> LoggedOnce = new HashSet<string>();

        /// <summary>
        /// Lists only public instance members, a narrower set than the AnyInstance search used to
        /// read values.
        /// </summary>
        private static void DescribeOnce(string label, object obj)
        {
            if (obj == null)
            {
                LogOnce("describe-" + label, label + " value was null");
                return;
            }

            var names = new List<string>();
            foreach (MemberInfo member in obj.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Public))
            {
                if (member.MemberType == MemberTypes.Property || member.MemberType == MemberTypes.Field ||
                    member.MemberType == MemberTypes.Method)
                    names.Add(member.Name);
            }

            LogOnce("describe-" + label, label + " is type " + obj.GetType().FullName + ", members: " + string.Join(", ", names));
        }

        private static void LogOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already present, which is what suppresses
            // repeats.
            if (LoggedOnce.Add(key))
                MelonLogger.Msg("[GlobalNotifs] " + message);
        }

        /// <summary>
        /// A plain data holder filled by GetOtherPlayers: a display name and a platform ID.
        /// </summary>
        public class PlayerEntry
        {
            public string Name;
            public ulong Id;
        }
    }
}
