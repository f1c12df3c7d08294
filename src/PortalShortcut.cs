/*
 * Draws a push button by hand: an optional picture, a one-line title and an arrow sit inside an
 * eight-sided plaque, with one of two colour sets chosen by the treasure flag. The mouse,
 * keyboard, focus and default-button overrides only set the hot, pressed, keyboardDown and
 * defaultAction flags and call Invalidate. OnPaint reads those flags on the next repaint to choose
 * the shading and the pressed offset. The label font is kept between paints and rebuilt only when
 * its computed pixel height changes. Dispose frees it together with the copied picture.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace PritaTia {
internal sealed class PortalShortcut : Button {
  private readonly bool treasure; private readonly Bitmap art;
  private bool hot, pressed, keyboardDown, defaultAction; private Font labelFont; private float fontHeight;
  public PortalShortcut(string title, string artPath, bool treasure) {
    this.treasure=treasure;
    Text=title; AccessibleName=title; AccessibleRole=AccessibleRole.PushButton; TabStop=true; Cursor=Cursors.Hand;
    FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0; UseVisualStyleBackColor=false;
    SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
    // The picture is copied into a new Bitmap and the loaded source is disposed at once, so the
    // file is not held open. A missing file leaves art null, and the label then starts at the left
    // margin.
    if (File.Exists(artPath)) using (Image source=Image.FromFile(artPath)) art=new Bitmap(source);
  }
  /// <summary>
  /// Builds an octagon from a rectangle with each corner clipped by cut along both edges, listing
  /// eight points clockwise from the top-left cut.
  /// </summary>
  private static GraphicsPath Plaque(float x,float y,float width,float height,float cut) {
    float r=x+width,b=y+height; GraphicsPath path=new GraphicsPath();
    path.AddPolygon(new[]{new PointF(x+cut,y),new PointF(r-cut,y),new PointF(r,y+cut),new PointF(r,b-cut),new PointF(r-cut,b),new PointF(x+cut,b),new PointF(x,b-cut),new PointF(x,y+cut)});
    return path;
  }
  protected override void OnPaint(PaintEventArgs e) {
    int w=Width,h=Height; if (w<12||h<12) return; Graphics g=e.Graphics; g.Clear(Parent==null?BackColor:Parent.BackColor); g.SmoothingMode=SmoothingMode.AntiAlias;
    // s scales every metric against a 200x76 reference and takes the tighter axis, never going
    // below .55. For example, a 150x76 control gives s=min(1,.75)=.75, border=max(2.5,2.625)=2.625
    // and cut=4.5.
    float s=Math.Max(.55f,Math.Min(h/76f,w/200f)), border=Math.Max(2.5f,3.5f*s), cut=Math.Max(3f,6f*s);
    // Pressed shading needs the left mouse button held while the pointer is still over the
    // control, or Space held down from the keyboard.
    bool down=(hot&&pressed)||keyboardDown;
    Color c1=treasure?Color.FromArgb(255,238,194):Color.FromArgb(244,234,211);
    Color c2=treasure?Color.FromArgb(248,215,157):Color.FromArgb(224,222,187);
    // The disabled colours override both the pressed and the hot shading.
    if (!Enabled) { c1=Color.FromArgb(239,232,218); c2=Color.FromArgb(225,217,205); }
    else if (down) c1=ControlPaint.Dark(c1,.08f);
    else if (hot) { c1=ControlPaint.Light(c1,.2f); c2=ControlPaint.Light(c2,.14f); }
    Color outline=treasure?Color.FromArgb(151,104,57):Color.FromArgb(123,118,73);
    using (GraphicsPath outer=Plaque(.5f,.5f,w-1.1f,h-1.1f,cut))
    using (LinearGradientBrush fill=new LinearGradientBrush(ClientRectangle,c1,c2,65f))
    using (Pen main=new Pen(outline,Math.Max(1f,s)))
    using (Pen inner=new Pen(Color.FromArgb(hot||defaultAction?192:125,outline),Math.Max(.8f,s*.65f))
    ) using (GraphicsPath innerPath=Plaque(border,border,w-2f*border,h-2f*border,cut*.65f)) {
      g.FillPath(fill,outer); g.DrawPath(main,outer); g.DrawPath(inner,innerPath);
    }
    // The left margin, picture slot and arrow size each take the smaller of a height fraction and
    // a width fraction.
    float left=Math.Min(h*.24f,w*.068f),artSize=Math.Min(h*.85f,w*.27f),arrow=Math.Min(h*.16f,w*.069f);
    float arrowEnd=w-left,labelStart=art==null?left:left+artSize+Math.Max(4f,s*8f),labelEnd=arrowEnd-arrow-Math.Max(3f,s*7f),labelWidth=Math.Max(1f,labelEnd-labelStart);
    // The font height is capped by 27*s, by 32% of the height, and by an estimate that fits
    // Text.Length glyphs at about 1.1 px each per pixel of height into labelWidth less 6, with a
    // floor of 7 px. For example, labelWidth 106 and 4 characters give 100/4.4≈22.7. Max(1,...)
    // keeps empty text from dividing by zero.
    float target=Math.Max(7f,Math.Min(27f*s,Math.Min(h*.32f,(labelWidth-6f)/(1.1f*Math.Max(1,Text.Length)))));
    // The .05 tolerance keeps a new Font from being built on every paint.
    if (labelFont==null || Math.Abs(target-fontHeight)>.05f) {
      if (labelFont!=null) labelFont.Dispose();
      labelFont=new Font("KaiTi", target, FontStyle.Bold, GraphicsUnit.Pixel);
      fontHeight=target;
    }
    // While pressed, the picture, text, rule and arrow all shift down by s.
    float mid=h*.5f+(down?s:0f);
    if (art!=null) {
      g.InterpolationMode=InterpolationMode.HighQualityBicubic;
      // The picture's longer side is scaled to artSize, then centred across its square slot and
      // vertically on mid.
      float scale=artSize/Math.Max(art.Width,art.Height);
      float iw=art.Width*scale,ih=art.Height*scale;
      g.DrawImage(art,new RectangleF(left+(artSize-iw)/2f,mid-ih/2f,iw,ih));
    }
    TextFormatFlags flags=TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding;
    Rectangle textBox=Rectangle.Round(new RectangleF(labelStart,mid-h*.35f,labelWidth,h*.7f));
    Color textColor=Enabled?Color.FromArgb(79,56,38):Color.FromArgb(122,115,99);
    TextRenderer.DrawText(g,Text,labelFont,textBox,textColor,flags);
    // When the title was cut to an ellipsis, the measured width runs past labelEnd, so the gap
    // test below fails and no rule is drawn.
    Size labelSize=TextRenderer.MeasureText(g,Text,labelFont,Size.Empty,TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.NoPadding);
    float titleEnd=labelStart+labelSize.Width+12f*s;
    float arrowStart=arrowEnd-arrow;
    // The faint rule is drawn only when the gap exceeds 28*s, and it stops 10*s short of the
    // arrow.
    if (arrowStart-titleEnd>28f*s) using (Pen faint=new Pen(Color.FromArgb(58,outline),Math.Max(.8f,s*.7f))) g.DrawLine(faint,titleEnd,mid,arrowStart-10f*s,mid);
    using (Pen arrowPen=new Pen(outline,Math.Max(1.15f,s*1.35f))) {
      float r=arrow*.5f;
      // A diagonal from lower-left to upper-right, plus a corner at the upper right, forms an
      // arrow pointing up and to the right.
      g.DrawLine(arrowPen,arrowStart,mid+r,arrowEnd,mid-r);
      g.DrawLines(arrowPen,new PointF[]{new PointF(arrowStart,mid-r),new PointF(arrowEnd,mid-r),new PointF(arrowEnd,mid+r)});
    }
    // The focus rectangle is inset 3 px past the inner border.
    if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g,Rectangle.Inflate(ClientRectangle,-(int)(border+3),-(int)(border+3)),textColor,c2);
  }
  /// <summary>
  /// The only visual effect is the stronger inner border alpha (192 instead of 125).
  /// </summary>
  public override void NotifyDefault(bool value) { defaultAction=value; base.NotifyDefault(value); Invalidate(); }
  protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot=true; Invalidate(); }
  protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot=false; Invalidate(); }
  /// <summary>
  /// Only the left button sets pressed; any other button clears it.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressed=e.Button==MouseButtons.Left; Invalidate(); }
  protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed=false; Invalidate(); }
  /// <summary>
  /// Losing mouse capture clears pressed, so the control cannot stay shaded as pressed.
  /// </summary>
  protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) pressed=false; Invalidate(); }
  /// <summary>
  /// Only Space shows the pressed look, but releasing any key clears it.
  /// </summary>
  protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.KeyCode==Keys.Space) { keyboardDown=true; Invalidate(); } }
  protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); keyboardDown=false; Invalidate(); }
  protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); keyboardDown=false; Invalidate(); }
  protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
  protected override void Dispose(bool disposing) {
    if (disposing) {
      if (art!=null) art.Dispose();
      if (labelFont!=null) labelFont.Dispose();
    }
    base.Dispose(disposing);
  }
}
}
