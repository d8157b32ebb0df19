/*
 * Builds a frameless window that draws its own caption strip (icon, title, minimize, maximize and
 * close) above a fill panel that subclasses populate through Content. It keeps native dragging,
 * resizing, maximizing and DPI handling by answering window messages itself. The constructor
 * assembles the controls and applies the default theme. OnLoad reads the window's DPI, scales the
 * caption and fits the window into its monitor through WindowSizing. DPI changes rescale the
 * caption and clamp the window again, and the Save, ChromeState and VerifyWindowFrame members
 * expose the resulting pixels and layout.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>Borderless, content-first window with an accessible themed caption and native dense resizing.</summary>
internal class ThemedWindow : Form {
 [DllImport("user32.dll")] private static extern bool ReleaseCapture();
 [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window,int message,IntPtr wParam,IntPtr lParam);
 [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr window);
 [DllImport("user32.dll",EntryPoint="GetWindowLongW")] private static extern int GetWindowLong(IntPtr window,int index);
 [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
 /// <summary>
 /// These style bits are stripped from or forced into CreateParams so the system draws no frame
 /// while the system menu and minimize/maximize bits remain; VerifyWindowFrame and ChromeState read
 /// the same bits back.
 /// </summary>
 const int WS_CAPTION=0x00C00000,WS_BORDER=0x00800000,WS_DLGFRAME=0x00400000,WS_THICKFRAME=0x00040000,WS_SYSMENU=0x00080000,WS_MAXIMIZEBOX=0x00010000,WS_MINIMIZEBOX=0x00020000,WS_EX_WINDOWEDGE=0x00000100,WS_EX_CLIENTEDGE=0x00000200;
 /// <summary>
 /// A width of 48 is the 96-DPI size, which UpdateChromeMetrics rescales; TabStop is off so
 /// keyboard focus skips the chrome.
 /// </summary>
 private bool built;private static Button CaptionButton(string glyph,string accessible){return new Button{Text=glyph,AccessibleName=accessible,Dock=DockStyle.Right,Width=48,FlatStyle=FlatStyle.Flat,TabStop=false,UseVisualStyleBackColor=false,Font=new Font("Segoe MDL2 Assets",10),Margin=Padding.Empty,FlatAppearance={BorderSize=0}};}
 protected readonly Panel Content=new Panel{Dock=DockStyle.Fill};readonly Panel caption=new Panel{Dock=DockStyle.Top,Height=36};readonly Label title=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true,Padding=new Padding(8,0,0,0)};readonly PictureBox mark=new PictureBox{Dock=DockStyle.Left,Width=34,SizeMode=PictureBoxSizeMode.CenterImage};readonly Button minimize=CaptionButton("\uE921","Minimalizuj"),maximize=CaptionButton("\uE922","Maksymalizuj"),close=CaptionButton("\uE8BB","Zamknij");
 /// <summary>
 /// The logical sizes are 96-DPI units, multiplied by currentDpi/96 only when sizing; currentDpi
 /// stays 96 until OnLoad reads the real value.
 /// </summary>
 Color edge=Color.FromArgb(120,148,123);protected Size InitialContentLogicalSize=new Size(1440,960);protected Size MinimumLogicalSize=new Size(900,640);int currentDpi=96;protected string ChromeTheme="forest";
 /// <summary>
 /// Later-added controls dock first, so caption takes the top strip before Content fills the rest,
 /// and close, added last, sits rightmost. The drag handler turns a left press into a native
 /// caption drag by releasing capture and sending the non-client button-down message, while a
 /// double click toggles maximize instead.
 /// </summary>
 public ThemedWindow(){FormBorderStyle=FormBorderStyle.None;Padding=new Padding(1);ResizeRedraw=true;AutoScaleMode=AutoScaleMode.None;StartPosition=FormStartPosition.Manual;title.Font=new Font("Segoe UI",11,FontStyle.Regular);caption.Controls.Add(title);caption.Controls.Add(mark);caption.Controls.Add(minimize);caption.Controls.Add(maximize);caption.Controls.Add(close);Controls.Add(Content);Controls.Add(caption);MouseEventHandler drag=delegate(object sender,MouseEventArgs e){if(e.Button!=MouseButtons.Left)return;if(e.Clicks==2){ToggleMaximize();return;}ReleaseCapture();SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero);};title.MouseDown+=drag;caption.MouseDown+=drag;mark.DoubleClick+=delegate{Close();};minimize.Click+=delegate{WindowState=FormWindowState.Minimized;};maximize.Click+=delegate{ToggleMaximize();};close.Click+=delegate{Close();};TextChanged+=delegate{title.Text=Text;};built=true;SetChromeTheme("forest");}
 /// <summary>
 /// MaximizeBox and MinimizeBox are mirrored into the style each time the handle is created.
 /// </summary>
 protected override CreateParams CreateParams{get{CreateParams p=base.CreateParams;p.Style&=~(WS_CAPTION|WS_BORDER|WS_DLGFRAME|WS_THICKFRAME);p.ExStyle&=~(WS_EX_WINDOWEDGE|WS_EX_CLIENTEDGE);p.Style|=WS_SYSMENU;if(MaximizeBox)p.Style|=WS_MAXIMIZEBOX;else p.Style&=~WS_MAXIMIZEBOX;if(MinimizeBox)p.Style|=WS_MINIMIZEBOX;else p.Style&=~WS_MINIMIZEBOX;return p;}}
 /// <summary>
 /// Metrics come first because FitInitialWindow scales from currentDpi; at 144 DPI the default
 /// content asks for a 2162×1496 window before fitting.
 /// </summary>
 protected override void OnLoad(EventArgs e){base.OnLoad(e);UpdateChromeMetrics((int)GetDpiForWindow(Handle));FitInitialWindow();}
 /// <summary>
 /// The old icon bitmap is disposed only after its replacement is assigned.
 /// </summary>
 protected override void OnShown(EventArgs e){if(Icon!=null){Image old=mark.Image;mark.Image=new Bitmap(Icon.ToBitmap(),new Size(18,18));if(old!=null)old.Dispose();}UpdateChromeMetrics((int)GetDpiForWindow(Handle));maximize.Visible=MaximizeBox;minimize.Visible=MinimizeBox;base.OnShown(e);}
 /// <summary>
 /// A non-positive DPI falls back to 96. At 120 DPI the scale is 1.25, giving a 45-pixel caption,
 /// 60-pixel buttons and a 42-pixel mark, because Math.Round sends 42.5 to the even value.
 /// </summary>
 void UpdateChromeMetrics(int dpi){currentDpi=dpi>0?dpi:96;double scale=currentDpi/96.0;caption.Height=(int)Math.Round(36*scale);mark.Width=(int)Math.Round(34*scale);minimize.Width=maximize.Width=close.Width=(int)Math.Round(48*scale);}
 /// <summary>
 /// MinimumSize is capped by the fitted size; at 96 DPI on a 1280×720 working area the window
 /// becomes 1248×688 and the minimum stays 900×640.
 /// </summary>
 void FitInitialWindow(){Rectangle area=Screen.FromHandle(Handle).WorkingArea;Rectangle suggested=WindowSizing.InitialBounds(area,InitialContentLogicalSize,currentDpi);MinimumSize=new Size(Math.Min(suggested.Width,(int)Math.Round(MinimumLogicalSize.Width*currentDpi/96.0)),Math.Min(suggested.Height,(int)Math.Round(MinimumLogicalSize.Height*currentDpi/96.0)));Bounds=suggested;}
 /// <summary>
 /// MinimumSize is cleared first so the old minimum cannot block shrinking onto a smaller monitor;
 /// new bounds are applied only in the normal state.
 /// </summary>
 void ClampToMonitor(Rectangle suggested){Rectangle area=Screen.FromRectangle(suggested).WorkingArea;MinimumSize=Size.Empty;Rectangle result=WindowSizing.Clamp(suggested,area);MinimumSize=new Size(Math.Min(result.Width,(int)Math.Round(MinimumLogicalSize.Width*currentDpi/96.0)),Math.Min(result.Height,(int)Math.Round(MinimumLogicalSize.Height*currentDpi/96.0)));if(WindowState==FormWindowState.Normal)Bounds=result;}
 /// <summary>
 /// Unknown names are ignored. The form's BackColor shows only through its one-pixel Padding, so
 /// edge becomes the visible border.
 /// </summary>
 protected void SetChromeTheme(string theme){if(theme!="forest"&&theme!="navy"&&theme!="black")return;ChromeTheme=theme;Color bg=theme=="navy"?Color.FromArgb(16,26,42):theme=="black"?Color.FromArgb(11,11,11):Color.FromArgb(16,29,23);Color fg=theme=="black"?Color.FromArgb(216,224,234):Color.FromArgb(241,223,171);edge=theme=="navy"?Color.FromArgb(106,132,166):theme=="black"?Color.FromArgb(181,194,210):Color.FromArgb(120,148,123);BackColor=edge;Content.BackColor=bg;caption.BackColor=bg;title.ForeColor=fg;foreach(Button button in new[]{minimize,maximize,close}){button.BackColor=bg;button.ForeColor=fg;button.FlatAppearance.MouseOverBackColor=button==close?Color.FromArgb(173,42,48):ControlPaint.Light(bg,0.2f);button.FlatAppearance.MouseDownBackColor=button==close?Color.FromArgb(135,30,36):ControlPaint.Light(bg,0.35f);}caption.Invalidate();Invalidate();}
 void ToggleMaximize(){if(MaximizeBox)WindowState=WindowState==FormWindowState.Maximized?FormWindowState.Normal:FormWindowState.Maximized;}
 protected override void OnResize(EventArgs e){base.OnResize(e);if(built){maximize.Text=WindowState==FormWindowState.Maximized?"\uE923":"\uE922";maximize.AccessibleName=WindowState==FormWindowState.Maximized?"Przywróć rozmiar":"Maksymalizuj";}}
 protected override void WndProc(ref Message m){
  if(m.Msg==0x83){m.Result=IntPtr.Zero;return;} // remove non-client frame/scrollbars
  if(m.Msg==0x85){m.Result=IntPtr.Zero;return;} // forbid non-client repaint artifacts
  if(m.Msg==0x86){m.Result=new IntPtr(1);return;} // no activation artwork
  // The suggested rectangle is read before base processing, and the DPI comes from wParam's low
  // word; metrics update before clamping because the minimum size uses currentDpi.
  if(m.Msg==0x2E0){RectNative before=(RectNative)Marshal.PtrToStructure(m.LParam,typeof(RectNative));int suggestedDpi=(int)(m.WParam.ToInt64()&0xFFFF);base.WndProc(ref m);UpdateChromeMetrics(suggestedDpi);ClampToMonitor(Rectangle.FromLTRB(before.Left,before.Top,before.Right,before.Bottom));return;}
  if(m.Msg==0x24){
   base.WndProc(ref m);
   MinMaxInfo info=(MinMaxInfo)Marshal.PtrToStructure(m.LParam,typeof(MinMaxInfo));Screen screen=Screen.FromHandle(Handle);Rectangle wa=screen.WorkingArea;
   // The maximized position is relative to the screen's top-left, so maximizing fills the working
   // area rather than the whole monitor.
   info.MaxPosition.X=wa.Left-screen.Bounds.Left;info.MaxPosition.Y=wa.Top-screen.Bounds.Top;info.MaxSize.X=wa.Width;info.MaxSize.Y=wa.Height;
   Marshal.StructureToPtr(info,m.LParam,false);return;
  }
  if(m.Msg==0x84&&WindowState==FormWindowState.Normal){
   // The coordinates are signed 16-bit halves, so the casts keep negative positions on monitors
   // left of or above the primary one.
   long value=m.LParam.ToInt64();Point p=PointToClient(new Point(unchecked((short)(value&0xFFFF)),unchecked((short)((value>>16)&0xFFFF))));int b=Math.Max(5,SystemInformation.FrameBorderSize.Width);
   bool left=p.X<b,right=p.X>=ClientSize.Width-b,top=p.Y<b,bottom=p.Y>=ClientSize.Height-b;
   // Top and bottom are tested first, so corners win; with a 5-pixel band, client point (2,2)
   // yields 13.
   int hit=top?(left?13:right?14:12):bottom?(left?16:right?17:15):left?10:right?11:0;
   // Points outside the band, and every hit test when not in the normal state, fall through to
   // default handling.
   if(hit!=0){m.Result=new IntPtr(hit);return;}
  }
  base.WndProc(ref m);
 }
 /// <summary>
 /// The snapshot reads live handle state, so it needs a created window.
 /// </summary>
 internal object ChromeState{get{return new {theme=ChromeTheme,background=ColorTranslator.ToHtml(caption.BackColor),text=ColorTranslator.ToHtml(title.ForeColor),border=ColorTranslator.ToHtml(edge),dpi=currentDpi,scale=currentDpi/96.0,windowStyle=GetWindowLong(Handle,-16).ToString("X8"),nativeCaption=(GetWindowLong(Handle,-16)&WS_CAPTION)!=0,nativeThickFrame=(GetWindowLong(Handle,-16)&WS_THICKFRAME)!=0,windowBounds=Bounds,workingArea=Screen.FromHandle(Handle).WorkingArea,clientScreenOrigin=PointToScreen(Point.Empty),captionHeight=caption.Height,contentTop=Content.Top,contentHeight=Content.Height,clientHeight=ClientSize.Height};}}
 internal void VerifyWindowFrame(){Point clientOrigin=PointToScreen(Point.Empty);if((GetWindowLong(Handle,-16)&(WS_CAPTION|WS_BORDER|WS_DLGFRAME|WS_THICKFRAME))!=0||clientOrigin!=Location||ClientSize!=Size)throw new InvalidOperationException("Systemowa ramka nadal zajmuje obszar okna.");if(Content.Top<caption.Bottom||Content.Bottom>ClientSize.Height)throw new InvalidOperationException("Kolizja paska i zawartosci.");if(!Screen.FromHandle(Handle).WorkingArea.Contains(Bounds))throw new InvalidOperationException("Okno wykracza poza obszar roboczy.");}
 /// <summary>
 /// Writes nothing unless this window is in the foreground, since the copy reads screen pixels that
 /// another window could cover.
 /// </summary>
 internal void SavePresentedCaption(string path){Update();if(GetForegroundWindow()!=Handle)return;using(Bitmap bitmap=new Bitmap(Width,caption.Height+2)){using(Graphics g=Graphics.FromImage(bitmap))g.CopyFromScreen(Left,Top,0,0,bitmap.Size);bitmap.Save(path);}}
 internal void SavePresentedWindow(string path){Update();if(GetForegroundWindow()!=Handle)return;using(Bitmap bitmap=new Bitmap(Width,Height)){using(Graphics g=Graphics.FromImage(bitmap))g.CopyFromScreen(Left,Top,0,0,bitmap.Size);bitmap.Save(path);}}
 /// <summary>
 /// Renders through DrawToBitmap, so foreground state does not matter.
 /// </summary>
 internal void SaveCaptionPreview(string path){using(Bitmap bitmap=new Bitmap(caption.Width,caption.Height)){caption.DrawToBitmap(bitmap,caption.ClientRectangle);bitmap.Save(path);}}
 /// <summary>
 /// Field order follows the native structure; only MaxSize and MaxPosition are changed.
 /// </summary>
 struct MinMaxInfo{public PointNative Reserved;public PointNative MaxSize;public PointNative MaxPosition;public PointNative MinTrackSize;public PointNative MaxTrackSize;}
 struct PointNative{public int X,Y;}struct RectNative{public int Left,Top,Right,Bottom;}
}
