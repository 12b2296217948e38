/*
 * Base form that sets the title, size, centred start position, 9 pt UI font and the page and text
 * colours in its constructor. Subclasses only add their own controls.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ShortcutToolkit.Forms
{
    /// <summary>两个工具窗口的公共基类：标题、尺寸、字体和配色。</summary>
    public class ToolFormBase : Form
    {
        public ToolFormBase(string title, Size size)
        {
            Text = title;
            Size = size;
            StartPosition = FormStartPosition.CenterScreen;
            Font = Net35.UIFont(9f, FontStyle.Regular);
            BackColor = PageBackColor;
            ForeColor = TextColor;
        }

        protected Color PageBackColor { get { return UiTheme.Page; } }
        protected Color TextColor { get { return Color.FromArgb(31, 41, 55); } }
    }
}
