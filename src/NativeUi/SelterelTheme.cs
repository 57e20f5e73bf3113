/*
 * Tags each theme value with a Description attribute holding its readable label, which reflection
 * can read.
 */
using System.ComponentModel;

namespace Selterel.NativeUi
{
    /// <summary>
    /// Values are implicit, 0 to 3 in declaration order, so default(SelterelTheme) is Selterel.
    /// </summary>
    public enum SelterelTheme
    {
        [Description("Selterel Pink")]
        Selterel,

        [Description("Midnight Cyan")]
        Midnight,

        [Description("Violet")]
        Violet,

        [Description("Ember")]
        Ember
    }
}
