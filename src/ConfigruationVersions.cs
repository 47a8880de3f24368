namespace ProgramInt
{
    /// <summary>
    /// The known configuration versions, one per kind of switchboard that Connect can open.
    /// </summary>
    public static class ConfigruationVersions
    {
        /// <summary>
        /// A simulated machine that bypasses all hardware connections.
        /// </summary>
        public const string Demo = "Demo";

        /// <summary>
        /// The first hardware control board.
        /// </summary>
        public const string v1 = "v1";

        /// <summary>
        /// The second hardware control board, with a pump minimum speed map.
        /// </summary>
        public const string v2 = "v2";
    }
}
