namespace Framework.Input
{
    /// <summary>
    /// Mouse buttons
    /// </summary>
    public enum EMouseButton
    {
        /// <summary>
        /// Explicit values, in case they are used as indices.
        /// </summary>
        LEFT = 0,
        RIGHT = 1,
        MIDDLE = 2,
    };
}
