/*
 * Six message identifiers; their numeric values follow declaration order, from zero.
 */
namespace kid {
    /// <summary>
    /// MessageControllerのenum。
    /// </summary>
    internal enum MessageId
    {
        Exit,
        Exit2,
        SwitchCulture,
        Information,
        Settings,
        Help,
    }
}
