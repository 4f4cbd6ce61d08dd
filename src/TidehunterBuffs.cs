using RoR2;
using UnityEngine;

namespace TidehunterMod
{
    /// <summary>
    /// The buff names make the game's BUFF_&lt;NAME&gt;_NAME and _DESC tokens that TidehunterTokens adds, so
    /// renaming one loses its text.
    /// </summary>
    internal static class TidehunterBuffs
    {
        internal static BuffDef GushDebuff { get; private set; }
        internal static BuffDef SpeedBuff { get; private set; }

        internal static void Create()
        {
            GushDebuff = Make("TidehunterGushDebuff", true, new Color(0.35f, 0.75f, 1f), TidehunterAssets.GushIcon);
            SpeedBuff = Make("TidehunterSpeedBuff", false, new Color(0.55f, 0.95f, 0.85f), TidehunterAssets.PassiveIcon);
        }

        private static BuffDef Make(string name, bool isDebuff, Color color, Sprite icon)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.isDebuff = isDebuff;
            // A repeated hit or cleanse refreshes the time instead of adding a stack.
            buff.canStack = false;
            buff.buffColor = color;
            buff.iconSprite = icon;
            return buff;
        }
    }
}
