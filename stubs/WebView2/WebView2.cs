// Stand-in for Microsoft.Web.WebView2.WinForms: a control that shows the page Chromium renders
// (the frames of its screencast, drawn at the control's size) and hands the mouse and typed keys
// back to the page, so that a person can use it in the window.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Image frame;
        int clicks;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            TabStop = true;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync(null, null);
            Action<Action> post = action => { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); };
            var core = await CoreWebView2.StartAsync(environment, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height), post);
            core.Frame += bytes => post(() => ShowFrame(bytes));
            CoreWebView2 = core;
        }

        void ShowFrame(byte[] bytes)
        {
            var old = frame;
            using (var stream = new MemoryStream(bytes)) frame = new Bitmap(Image.FromStream(stream));
            if (old != null) old.Dispose();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (frame == null) { e.Graphics.Clear(BackColor); return; }
            e.Graphics.DrawImage(frame, new Rectangle(Point.Empty, ClientSize));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (CoreWebView2 != null) CoreWebView2.Resize(ClientSize.Width, ClientSize.Height).ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            Invalidate();
        }

        static string Button(MouseButtons button)
        {
            return button == MouseButtons.Left ? "left" : button == MouseButtons.Right ? "right" : button == MouseButtons.Middle ? "middle" : "none";
        }

        void Mouse(string type, MouseEventArgs e, int count = 0, int deltaY = 0)
        {
            if (CoreWebView2 != null) CoreWebView2.Input("Input.dispatchMouseEvent", new { type = type, x = e.X, y = e.Y, button = Button(e.Button), clickCount = count, deltaX = 0, deltaY = deltaY });
        }

        protected override void OnMouseDown(MouseEventArgs e) { Focus(); clicks = e.Clicks; Mouse("mousePressed", e, clicks); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { Mouse("mouseReleased", e, Math.Max(1, clicks)); base.OnMouseUp(e); }
        protected override void OnMouseMove(MouseEventArgs e) { Mouse("mouseMoved", e); base.OnMouseMove(e); }
        protected override void OnMouseWheel(MouseEventArgs e) { Mouse("mouseWheel", e, 0, -e.Delta); base.OnMouseWheel(e); }

        protected override bool IsInputKey(Keys keyData) { return true; }

        /// <summary>
        /// Keys that type no character (arrows, Backspace, Enter, Tab, Delete) go as key events;
        /// typed characters arrive through OnKeyPress.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            string key = KeyName(e.KeyCode);
            if (key != null && CoreWebView2 != null)
            {
                CoreWebView2.Input("Input.dispatchKeyEvent", new { type = "rawKeyDown", key = key, code = key, windowsVirtualKeyCode = (int)e.KeyCode, modifiers = e.Shift ? 8 : 0 });
                if (key == "Enter") CoreWebView2.Input("Input.dispatchKeyEvent", new { type = "char", text = "\r", key = key });
                CoreWebView2.Input("Input.dispatchKeyEvent", new { type = "keyUp", key = key, code = key, windowsVirtualKeyCode = (int)e.KeyCode });
            }
            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar) && CoreWebView2 != null) CoreWebView2.Input("Input.insertText", new { text = e.KeyChar.ToString() });
            base.OnKeyPress(e);
        }

        static string KeyName(Keys key)
        {
            switch (key)
            {
                case Keys.Back: return "Backspace";
                case Keys.Enter: return "Enter";
                case Keys.Tab: return "Tab";
                case Keys.Delete: return "Delete";
                case Keys.Escape: return "Escape";
                case Keys.Left: return "ArrowLeft";
                case Keys.Right: return "ArrowRight";
                case Keys.Up: return "ArrowUp";
                case Keys.Down: return "ArrowDown";
                case Keys.Home: return "Home";
                case Keys.End: return "End";
                default: return null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (CoreWebView2 != null) CoreWebView2.Dispose();
                if (frame != null) frame.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
