// Stand-in for the game-controller reader (Windows' joystick and gamepad input) that gives the Ask feature its
// push-to-talk button. No controller can be read here: no button is ever down.
using RaceCommentary;

namespace Speech
{
    internal sealed class GameControllers : IMonitorSource
    {
        public IReadOnlyList<ButtonRef> GetMonitors() => [];

        public string? GetLabel(ButtonRef item) => null;
    }
}
