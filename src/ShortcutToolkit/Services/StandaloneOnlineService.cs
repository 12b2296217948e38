/*
 * Shows a modal About box with the tool name, product and version on separate lines.
 */
using System.Windows.Forms;

namespace ShortcutToolkit.Services
{
    public static class StandaloneOnlineService
    {
        public static void ShowAbout(IWin32Window owner, string tool)
        {
            MessageBox.Show(owner, string.Format("{0}\r\n{1}\r\n版本 {2}", tool, AppTitle.Product, AppTitle.Version), "关于",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
