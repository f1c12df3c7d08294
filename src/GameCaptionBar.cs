/*
 * Draws a custom caption bar for the game window: an optional leaf emblem, a brand name, an
 * optional account name after a vertical rule, and minimize, maximize and close buttons at the
 * right. Every size is a logical value run through S, so SetDpi rescales height, layout and
 * painting together. The constructor splits a title shaped like "GalnoTec - name" into brand and
 * account. Hit tests pass through the bar to its parent, while the buttons invoke the callbacks
 * the owner supplies.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PritaTia {
  internal sealed class GameCaptionBar:Panel {
    private readonly ToolTip hints=new ToolTip();
    private readonly SketchChromeButton minimize;
    private readonly SketchChromeButton maximize;
    private readonly SketchChromeButton close;
    private readonly Font brandFont=ClassicInk.Type(11F,true);
    private readonly Font accountFont=ClassicInk.Type(10F,false);
    private readonly Bitmap emblem;
    private readonly string brand;
    private readonly string account;
    /// <summary>
    /// DPI used by S. It stays 0 until SetDpi runs, and OnLayout treats 0 as not ready.
    /// </summary>
    private int dpi;

    internal GameCaptionBar(string title,int initialDpi,Action onMinimize,Action onMaximize,Action onClose) {
      string separator="GalnoTec - ";
      // For example, "GalnoTec - player1" gives brand GalnoTec and account player1; any other
      // title becomes the brand with no account.
      bool hasAccount=title.StartsWith(separator,StringComparison.Ordinal);
      brand=hasAccount?"GalnoTec":title;
      account=hasAccount?title.Substring(separator.Length):"";
      AccessibleName=title;
      AccessibleRole=AccessibleRole.TitleBar;
      BackColor=SketchChromeButton.Paper;
      SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw,true);
      string emblemPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Assets","Classic","leaf.png");
      if(File.Exists(emblemPath)) {
        // The bitmap is copied out of the loaded image so the file is not held open after the
        // using block.
        using(Image source=Image.FromFile(emblemPath))emblem=new Bitmap(source);
      }
      minimize=AddButton("最小化",ChromeMark.Minimize,onMinimize);
      maximize=AddButton("最大化",ChromeMark.Size,onMaximize);
      close=AddButton("关闭游戏窗口",ChromeMark.Close,onClose);
      SetDpi(initialDpi);
    }

    private SketchChromeButton AddButton(string text,ChromeMark mark,Action action) {
      SketchChromeButton button=new SketchChromeButton(text,mark);
      button.Click+=delegate{action();};
      Controls.Add(button);
      hints.SetToolTip(button,text);
      return button;
    }

    internal void SetDpi(int value) {
      dpi=value;
      Height=S(34);
      PerformLayout();
      Invalidate();
    }

    internal void SetMaximized(bool value) {
      // Skips repeated calls, so the text, tooltip and repaint change only when the state actually
      // switches.
      if(maximize.Maximized==value)return;
      maximize.Maximized=value;
      maximize.Text=maximize.AccessibleName=value?"还原":"最大化";
      hints.SetToolTip(maximize,maximize.Text);
      maximize.Invalidate();
    }

    private int S(int logical) {return DpiSupport.Scale(logical,dpi);}

    internal bool IsSystemIcon(Point point) {
      // True within the emblem's column, from 6 up to 36 logical pixels from the left, and only
      // when an emblem was loaded.
      return emblem!=null && point.X>=S(6) && point.X<S(36);
    }

    protected override void OnLayout(LayoutEventArgs e) {
      base.OnLayout(e);
      // Adding buttons in the constructor triggers layout before SetDpi has set a DPI, hence the
      // guard.
      if(close==null || dpi==0)return;
      int width=S(38);
      int right=Width-S(5);
      close.SetBounds(right-width,0,width,Height);
      maximize.SetBounds(right-width*2,0,width,Height);
      // At 96 dpi and an 800-pixel width, right is 795, so close spans 757–795, maximize 719–757
      // and minimize 681–719, each at full bar height.
      minimize.SetBounds(right-width*3,0,width,Height);
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      Graphics graphics=e.Graphics;
      int x=S(11);
      int markSize=S(21);
      if(emblem!=null) {
        graphics.DrawImage(emblem,new Rectangle(x,(Height-markSize)/2,markSize,markSize));
        x+=markSize+S(8);
      }
      const TextFormatFlags rowFlags=TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
      // Text stops 8 logical pixels before the minimize button, but this limit is never left of
      // the current x.
      int controlLeft=Math.Max(x,minimize.Left-S(8));
      int brandNatural=TextRenderer.MeasureText(graphics,brand,brandFont,new Size(Int32.MaxValue,Int32.MaxValue),TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
      // The brand gets its measured width plus 2, clipped to the space before the buttons and
      // ended with an ellipsis if too long.
      int brandWidth=Math.Min(controlLeft-x,brandNatural+S(2));
      TextRenderer.DrawText(graphics,brand,brandFont,new Rectangle(x,0,brandWidth,Height),SketchChromeButton.Ink,rowFlags);
      using(Pen rule=new Pen(SketchChromeButton.Rule)) {
        graphics.DrawLine(rule,0,Height-1,Width,Height-1);
        x+=brandWidth+S(11);
        // The separator rule and account text are drawn only if more than 11 logical pixels remain
        // before the buttons.
        if(account.Length>0 && controlLeft>x+S(11)) {
          graphics.DrawLine(rule,x,S(9),x,Height-S(9));
          x+=S(11);
          TextRenderer.DrawText(graphics,account,accountFont,new Rectangle(x,0,controlLeft-x,Height),NotebookPaper.Muted,rowFlags);
        }
      }
    }

    // Report the bar as transparent to hit testing so the owning form
    // handles it.
    protected override void WndProc(ref Message m) {
      // 0x0084 is WM_NCHITTEST and -1 is HTTRANSPARENT.
      if(m.Msg==0x0084){m.Result=new IntPtr(-1);return;}
      base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing) {
      // The bar owns the tooltip, both fonts and the emblem copy, so it releases them itself.
      if(disposing) {
        hints.Dispose();
        brandFont.Dispose();accountFont.Dispose();
        if(emblem!=null)emblem.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
