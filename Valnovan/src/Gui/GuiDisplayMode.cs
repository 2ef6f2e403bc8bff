namespace Valnovan.Gui
{
    /// <summary>
    /// When the compatible (WinForms) GUI is used instead of the default one; stored as the DWORD "GuiDisplayMode".
    /// </summary>
    public enum GuiDisplayMode
    {
        /// <summary>
        /// Never use the compatible GUI.
        /// </summary>
        Never = 0,

        /// <summary>
        /// Always use the compatible GUI.
        /// </summary>
        Always = 1
    }
}
