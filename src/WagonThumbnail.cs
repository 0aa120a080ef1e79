using UnityEngine;

namespace HaldorWagonMod
{
    // The hammer icon of a wagon piece. Nothing is rendered while the prefab is
    // built, so the icon is a blank placeholder texture of the menu's icon size.
    internal static class WagonThumbnail
    {
        private const int Size = 128;

        internal static void Apply(GameObject wagon, bool expedition)
        {
            Piece piece = wagon.GetComponent<Piece>();
            if (piece == null) return;
            string name = expedition ? "LoxWagon_NomadIcon" : "LoxWagon_CargoIcon";
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = name };
            texture.SetPixels(new Color[Size * Size]); texture.Apply(); // all clear
            Sprite icon = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(.5f, .5f));
            icon.name = name;
            piece.m_icon = icon;
            HaldorWagonPlugin.Log.LogDebug("Hammer icon set for " + piece.m_name + ": " + Size + "x" + Size + " placeholder");
        }
    }
}
