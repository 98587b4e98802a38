/*
 * Hides a menu item's drop-down image and check margins and gives the drop-down the owning strip's
 * render mode.
 */
namespace Twixplorer
{
    public static class ContainerControlExtention
    {
        /// <summary>
        /// The item needs an Owner and a drop-down that is a ToolStripDropDownMenu, or this throws.
        /// </summary>
        public static void SetDefaultDropDownStyle(this System.Windows.Forms.ContainerControl form, System.Windows.Forms.ToolStripMenuItem toolStrip)
        {
            ((System.Windows.Forms.ToolStripDropDownMenu)(toolStrip.DropDown)).ShowImageMargin = false;
            ((System.Windows.Forms.ToolStripDropDownMenu)(toolStrip.DropDown)).ShowCheckMargin = false;
            ((System.Windows.Forms.ToolStripDropDownMenu)(toolStrip.DropDown)).RenderMode = toolStrip.Owner.RenderMode;
        }
    }
}
