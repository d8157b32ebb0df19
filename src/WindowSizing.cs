/*
 * Computes window rectangles from a working area without touching any window: InitialBounds
 * centers a DPI-scaled size and Clamp pulls bounds inside an area.
 */
using System;
using System.Drawing;

/// <summary>Pure geometry helpers.</summary>
internal static class WindowSizing {
 internal static Rectangle InitialBounds(Rectangle work,Size logicalContent,int dpi){
  // The +36 and +2 add the 96-DPI caption and two border pixels; the margin never drops below 8.
  double scale=Math.Max(1,dpi)/96.0;int margin=Math.Max(8,(int)Math.Round(16*scale));
  int width=Math.Max(1,Math.Min((int)Math.Round(logicalContent.Width*scale)+2,Math.Max(1,work.Width-2*margin)));
  int height=Math.Max(1,Math.Min((int)Math.Round((logicalContent.Height+36)*scale)+2,Math.Max(1,work.Height-2*margin)));
  return new Rectangle(work.Left+(work.Width-width)/2,work.Top+(work.Height-height)/2,width,height);
 }
 internal static Rectangle Clamp(Rectangle bounds,Rectangle work){
  int width=Math.Max(1,Math.Min(bounds.Width,work.Width));int height=Math.Max(1,Math.Min(bounds.Height,work.Height));
  // Size is clamped before origin; bounds (1900,50,400,300) in a 1920×1080 area at the origin
  // become (1520,50,400,300).
  int left=Math.Max(work.Left,Math.Min(bounds.Left,work.Right-width));int top=Math.Max(work.Top,Math.Min(bounds.Top,work.Bottom-height));
  return new Rectangle(left,top,width,height);
 }
}
