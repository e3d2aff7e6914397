namespace MelsaRa.ShutUp10.Lib.Premium.Logic
{
    /// <summary>
    /// Filter types for the service log grid.
    /// </summary>
    public enum LogFilterType
    {
        /// <summary>
        /// Display filters for the service log grid; All removes the restriction.
        /// </summary>
        RegistryOnly,
        UserOnly,
        MessagesOnly,
        All
    }
}
