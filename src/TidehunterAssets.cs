using System.IO;
using System.Reflection;
using UnityEngine;

namespace TidehunterMod
{
    /// <summary>
    /// The icons and the portrait, read once from the PNGs embedded under Tidehunter.Assets. A missing or
    /// unreadable one is logged and stays null; its users fall back or show nothing.
    /// </summary>
    internal static class TidehunterAssets
    {
        private const string Prefix = "Tidehunter.Assets.";

        internal static Sprite PrimaryIcon { get; private set; }
        internal static Sprite GushIcon { get; private set; }
        internal static Sprite AnchorIcon { get; private set; }
        internal static Sprite RavageIcon { get; private set; }
        internal static Sprite PassiveIcon { get; private set; }
        internal static Sprite PhaseBootsIcon { get; private set; }
        internal static Sprite HeartIcon { get; private set; }
        internal static Texture2D Portrait { get; private set; }

        internal static void Load()
        {
            Portrait = LoadTexture("portrait.png");
            PrimaryIcon = LoadIcon("icons.cleave.png");
            GushIcon = LoadIcon("icons.gush.png");
            AnchorIcon = LoadIcon("icons.anchor_smash.png");
            RavageIcon = LoadIcon("icons.ravage.png");
            PassiveIcon = LoadIcon("icons.kraken_shell.png");
            PhaseBootsIcon = LoadIcon("icons.phase_boots.png");
            HeartIcon = LoadIcon("icons.heart_of_tarrasque.png");
        }

        /// <summary>Returns null when the resource is not in the DLL.</summary>
        internal static byte[] ReadResource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Prefix + name))
            {
                if (stream == null) return null;
                var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static Sprite LoadIcon(string name)
        {
            Texture2D texture = LoadTexture(name);
            return texture ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)) : null;
        }

        private static Texture2D LoadTexture(string name)
        {
            byte[] bytes = ReadResource(name);
            // The 2×2 size is replaced by the PNG's own when it decodes.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (bytes == null || !ImageConversion.LoadImage(texture, bytes))
            {
                TidehunterPlugin.Log.LogWarning("Tidehunter art is missing or unreadable: " + name);
                Object.Destroy(texture);
                return null;
            }
            texture.name = "Tidehunter_" + Path.GetFileNameWithoutExtension(name);
            return texture;
        }
    }
}
