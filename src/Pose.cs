namespace DinoSaver
{
    /// <summary>
    /// Position, attitude and size of one animal, with its glow, calm, animation channel A and
    /// quilt tint.
    /// </summary>
    internal struct Pose
    {
        public V3 P;
        public Q R;
        public float S, Glow, Calm, A, Tint;
    }
}
