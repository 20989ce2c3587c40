internal sealed partial class ProbeSession
{
    /// <summary>
    /// Rectangle stored as four int edge values, declared in Left, Top, Right, Bottom order.
    /// </summary>
    private struct CameraClientRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
