/*
 * Draws one line of text that scrolls left on a 30 ms timer and wraps back to the right edge. Each
 * timer tick moves the offset and repaints, OnPaint measures the text width that the tick uses for
 * its wrap test, and setting MarqueeText restarts the scroll from the right edge.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShortcutToolkit.Controls
{
    /// <summary>文字从右向左循环滚动的标签。</summary>
    public class MarqueeLabel : Control
    {
        private readonly Timer _timer = new Timer { Interval = 30 };
        private string _text = "";
        private float _offset, _textWidth;

        /// <summary>文字整段滚出左边、从右边重新开始时。</summary>
        public event EventHandler Passed;

        public MarqueeLabel()
        {
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            _timer.Tick += (_, __) =>
            {
                // At 1.5 px per 30 ms tick, the text moves about 50 px per second.
                _offset -= 1.5f;
                // For a 200 px wide text, the wrap happens once the offset drops below -200, which
                // is when the text's right end has passed x = 0.
                if (_offset < -_textWidth) { _offset = Width; Passed?.Invoke(this, EventArgs.Empty); }
                Invalidate();
            };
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
            // The width is measured again on every paint, so a text or font change reaches the
            // wrap test on the next tick.
            _textWidth = e.Graphics.MeasureString(_text, Font).Width;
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
