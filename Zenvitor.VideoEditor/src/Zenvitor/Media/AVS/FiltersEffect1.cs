/*
 * Effect filter choices numbered from 100, each tagged with a Description string.
 */
using System.ComponentModel;

namespace Zenvitor.Media.AVS
{
    /// <summary>
    /// FiltersEffect1 is an enumerated type.
    /// </summary>
    public enum FiltersEffect1
    {
        /// <summary>
        /// A default zero value matches no member, since numbering starts at 100.
        /// </summary>
        [Description("None")]
        None = 100,
        [Description("Vignette")]
        Vignette = 101,
        [Description("Gray")]
        G = 102,
        [Description("EdgeFeather")]
        EdgeFeather = 103
    }
}
