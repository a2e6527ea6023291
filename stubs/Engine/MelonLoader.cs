// Stand-in for MelonLoader: the melon base types, the attributes its loader reads and its log,
// printed to the console. The stand-in game (stubs/Game) does the loading.
using System;
using System.Collections.Generic;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name;
        public readonly string Version;
        public readonly string Author;

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { }
    }

    public abstract class MelonBase
    {
        public static readonly List<MelonBase> RegisteredMelons = new List<MelonBase>();

        public MelonInfoAttribute Info;
        public HarmonyLib.Harmony HarmonyInstance;

        public static MelonBase FindMelon(string name, string author) =>
            RegisteredMelons.Find(melon => melon.Info.Name == name && melon.Info.Author == author);

        public virtual void OnInitializeMelon() { }

        // Called once a frame on the game's main thread.
        public virtual void OnUpdate() { }
    }

    public abstract class MelonMod : MelonBase { }

    public static class MelonLogger
    {
        public static void Msg(string message) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {message}");

        public static void Warning(string message) => Msg("[WARNING] " + message);
    }
}
