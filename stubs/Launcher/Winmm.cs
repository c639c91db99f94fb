// Stand-in for winmm.dll's PlaySound (SND_MEMORY | SND_ASYNC), Windows' sound player. There is no sound device
// here: a clip "plays" silently (the player times its end from the clip's length), and a null sound stops it.
namespace RaceCommentary
{
    internal static class Winmm
    {
        public static bool PlaySound(IntPtr sound, IntPtr module, uint flags) => true;
    }
}
