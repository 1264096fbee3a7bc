namespace Obnevio.ClientAutomation.Interop
{
    /// <summary>
    /// Provides automation commands for the client.
    /// </summary>
    [global::System.Runtime.InteropServices.GuidAttribute("7741C62C-3274-45F8-8D4C-AE3517691640")]
    [global::System.Runtime.InteropServices.InterfaceTypeAttribute(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [global::System.Runtime.InteropServices.TypeLibTypeAttribute(global::System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    [global::System.Runtime.InteropServices.ComVisibleAttribute(true)]
    internal interface ILFClientAutomation
    {

        /// <summary>
        /// Executes the specified command name.
        /// </summary>
        /// <param name="CommandName">Name of the command.</param>
        /// <param name="input">The input object.</param>
        /// <returns>The object returned by the command, if any.</returns>
        [global::System.Runtime.InteropServices.DispIdAttribute(1)]
        object ExecuteAutomationCommand(
                        string CommandName,
             ref object input);
    }
}
