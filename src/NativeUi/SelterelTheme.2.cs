namespace Selterel.NativeUi
{
    /// <summary>
    /// Available UI theme presets for the native Selterel interface.
    /// </summary>
    public enum SelterelTheme
    {
        /// <summary>
        /// Default pink visual palette.
        /// </summary>
        [System.ComponentModel.Description("Galvero Pink")]
        Selterel,

        /// <summary>
        /// Cyan palette.
        /// </summary>
        [System.ComponentModel.Description("Midnight Cyan")]
        Midnight,

        /// <summary>
        /// Violet-centric palette.
        /// </summary>
        [System.ComponentModel.Description("Violet")]
        Violet,

        /// <summary>
        /// Warm orange palette.
        /// </summary>
        [System.ComponentModel.Description("Ember")]
        Ember,
    }
}
