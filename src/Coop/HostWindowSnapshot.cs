/*
 * Immutable window state (maximized, minimized, focused, scale) that compares by value, so two
 * snapshots with the same four fields are equal.
 */
namespace Nucleus.Coop.Services
{
    /// <summary>The main window's state as the page sees it.</summary>
    public sealed class HostWindowSnapshot
    {
        public HostWindowSnapshot(bool isMaximized, bool isMinimized, bool isFocused, double scale)
        {
            IsMaximized = isMaximized;
            IsMinimized = isMinimized;
            IsFocused = isFocused;
            Scale = scale;
        }

        public bool IsMaximized { get; }

        public bool IsMinimized { get; }

        public bool IsFocused { get; }

        public double Scale { get; }

        public override bool Equals(object obj)
        {
            var other = obj as HostWindowSnapshot;
            // double.Equals is used for Scale, so two NaN scales count as equal, unlike with ==.
            return other != null && other.IsMaximized == IsMaximized && other.IsMinimized == IsMinimized
                   && other.IsFocused == IsFocused && other.Scale.Equals(Scale);
        }

        public override int GetHashCode()
        {
            // The flags fill the low three bits and the scale hash is shifted above them; equal
            // snapshots give equal hashes.
            return (IsMaximized ? 1 : 0) | (IsMinimized ? 2 : 0) | (IsFocused ? 4 : 0) | (Scale.GetHashCode() << 3);
        }
    }
}
