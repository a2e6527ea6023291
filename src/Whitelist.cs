using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using UnityEngine;

namespace GlobalNotifs
{
    // The set of Steam IDs allowed into the lobby, persisted between launches.
    // Steam IDs are the only per-user key this can match on: usernames repeat and
    // peer/slot IDs are reused as people leave and rejoin.
    public static class Whitelist
    {
        // On, new arrivals not on the list get removed until the list is switched off
        public static bool Enabled = false;

        private static readonly HashSet<ulong> Ids = new HashSet<ulong>();

        private static string _path;

        public static int Count => Ids.Count;

        public static bool Contains(ulong id) => Ids.Contains(id);

        /// <summary>
        /// A copy, so removing IDs while going through the result doesn't disturb the set.
        /// </summary>
        public static List<ulong> All() => new List<ulong>(Ids);

        public static void Load()
        {
            try
            {
                // Kept in the game's UserData folder, created if it doesn't exist yet.
                string userDataDir = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "UserData"));
                Directory.CreateDirectory(userDataDir);

                _path = Path.Combine(userDataDir, "GlobalNotifs_Whitelist.txt");

                if (!File.Exists(_path))
                    return;

                foreach (string line in File.ReadAllLines(_path))
                {
                    // Blank lines, non-numeric lines and 0 are skipped. Duplicate lines collapse
                    // into one entry.
                    if (ulong.TryParse(line.Trim(), out ulong id) && id != 0)
                        Ids.Add(id);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[GlobalNotifs] Couldn't load whitelist: " + ex.Message);
            }
        }

        public static bool Add(ulong id)
        {
            // A duplicate add or a missing remove returns false and leaves the file untouched.
            if (!Ids.Add(id))
                return false;

            Save();
            return true;
        }

        public static bool Remove(ulong id)
        {
            if (!Ids.Remove(id))
                return false;

            Save();
            return true;
        }

        private static void Save()
        {
            try
            {
                // _path stays null if Load didn't reach this point, and changes then live only in
                // memory.
                if (_path == null)
                    return;

                var lines = new List<string>();
                foreach (ulong id in Ids)
                    lines.Add(id.ToString());

                // The whole file is rewritten on every change, one ID per line.
                File.WriteAllLines(_path, lines);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[GlobalNotifs] Couldn't save whitelist: " + ex.Message);
            }
        }
    }
}
