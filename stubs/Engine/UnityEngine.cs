// Stand-in for Unity's UnityEngine: the colours and the data path that the mod uses.
using System.IO;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f);
    }

    public static class Application
    {
        // The game's data folder, beside which MelonLoader keeps UserData: here, in the folder
        // the stand-in game runs in.
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "BONELAB_Data");
    }
}
