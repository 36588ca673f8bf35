namespace Beyond.Core
{
    /// <summary>One pure source-bound validated outside-ring prop transaction.</summary>
    public readonly struct RiftOutdoorClutter
    {
        /// <summary>
        /// Internal so that only this assembly can create values of this struct.
        /// </summary>
        internal RiftOutdoorClutter(string prefab, float x, float y, float z, float yaw, float length)
        {
            Prefab = prefab;
            X = x;
            Y = y;
            Z = z;
            Yaw = yaw;
            Length = length;
        }

        /// <summary>Exact source-bound outside prefab</summary>
        public string Prefab { get; }

        /// <summary>Horizontal world x coordinate</summary>
        public float X { get; }

        /// <summary>World y coordinate emitted only after a native shape cast.</summary>
        public float Y { get; }

        /// <summary>Horizontal world z coordinate</summary>
        public float Z { get; }

        /// <summary>World Y-axis yaw in radians</summary>
        public float Yaw { get; }

        /// <summary>Immutable validated bounding length in meters</summary>
        public float Length { get; }
    }
}
