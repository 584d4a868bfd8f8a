namespace GaldaVio.Imaging;

internal static partial class RecordingAutoZoomPlanner
{
    private sealed partial class Shot
    {
        /// <summary>A shot starting at one input: its point, or its whole area when it has one.</summary>
        public Shot(FocusInput first)
        {
            FirstTime = first.Time;
            (MinX, MinY, MaxX, MaxY) = Box(first);
            HasArea = first.Area is not null;
        }

        /// <summary>Widens the shot to take in another input.</summary>
        public void Add(FocusInput input)
        {
            FirstTime = Math.Min(FirstTime, input.Time);
            (int left, int top, int right, int bottom) = Box(input);
            Include(left, top);
            Include(right, bottom);
            HasArea |= input.Area is not null;
        }
    }
}
