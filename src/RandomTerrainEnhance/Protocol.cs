namespace RandomTerrainEnhance
{
    /// <summary>
    /// Room property keys that other mods publish and this plugin reads.
    /// </summary>
    internal static class Protocol
    {
        /// <summary>
        /// Bool room property under which the final-ascent mod flags its run.
        /// </summary>
        public const string FaProp = "TFA_active";
    }
}
