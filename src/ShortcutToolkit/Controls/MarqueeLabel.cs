using System.Drawing;
using System.Windows.Forms;

namespace ShortcutToolkit.Controls
{
    /// <summary>文字从右向左循环滚动的标签。</summary>
    public class MarqueeLabel : Control
    {
        private readonly Timer _timer = new Timer { Interval = 30 };
        private string _text = "";
        private float _offset;

        public MarqueeLabel()
        {
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            _timer.Tick += (_, __) => { _offset -= 1.5f; Invalidate(); };
            _timer.Start();
        }

        public string MarqueeText
        {
            get { return _text; }
            set { _text = value ?? ""; _offset = Width; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            float w = e.Graphics.MeasureString(_text, Font).Width;
            if (_offset < -w) _offset = Width;
            using (var b = new SolidBrush(ForeColor))
                e.Graphics.DrawString(_text, Font, b, _offset, (Height - Font.Height) / 2f);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
