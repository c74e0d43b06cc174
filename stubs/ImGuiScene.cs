// Stand-in for ImGuiScene's texture: the game's icons are not here, so every texture is a blank
// placeholder with no image behind it.
using System;

namespace ImGuiScene
{
    public class TextureWrap
    {
        public IntPtr ImGuiHandle => IntPtr.Zero;
    }
}
