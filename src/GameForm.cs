using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PritaTia {
  /// <summary>
  /// Borderless game window: the caption bar on top, the toolbar under it and the Flash player
  /// filling the rest. The movie and its FlashVars come from the launch descriptor and point at
  /// the asset proxy, which this window holds until it is disposed.
  /// </summary>
  internal sealed class GameForm:Form {
    private const int NonClientHitTest=0x0084;
    private const int CalcClientArea=0x0083;
    private const int GetMinMax=0x0024;
    private const int DpiChangedMessage=0x02E0;
    private static readonly string[] FlashQualities={"Best","High","Low"};

    private readonly LaunchDescriptor launch;
    private readonly Action<Size> saveSize;
    private readonly AssetProxy proxy;
    private readonly GameCaptionBar caption;
    private readonly GameToolbar toolbar;
    private readonly FlashActiveXHost flash;
    private readonly Timer loading=new Timer{Interval=500};
    private int dpi;
    private int scalePercent;
    private bool fullscreen;
    private bool minimizedQuality;
    private FormWindowState stateBeforeFullscreen;
    private Rectangle boundsBeforeFullscreen;
    private Size normalSize;

    internal GameForm(LaunchDescriptor launch,string accountUrl,Size restoredSize,Action<Size> saveSize,AssetProxy proxy) {
      this.launch=launch;
      this.saveSize=saveSize;
      this.proxy=proxy;
      dpi=DpiSupport.DpiAt(Cursor.Position);
      scalePercent=launch.ScalePercent;
      SuspendLayout();
      AutoScaleMode=AutoScaleMode.None;
      FormBorderStyle=FormBorderStyle.None;
      StartPosition=FormStartPosition.Manual;
      Text=launch.Title;
      BackColor=Color.Black;
      MaximizeBox=true;
      string iconPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Assets","Classic","hinata.ico");
      if(File.Exists(iconPath))Icon=new Icon(iconPath);
      Rectangle area=Screen.FromPoint(Cursor.Position).WorkingArea;
      // The window never goes below 640×480 scaled, nor past the working area.
      Size minimum=new Size(Math.Min(area.Width,S(640)),Math.Min(area.Height,S(480)));
      Size wanted=restoredSize.IsEmpty?new Size(S(1000),S(680)):restoredSize;
      MinimumSize=minimum;
      Size=new Size(Math.Max(minimum.Width,Math.Min(area.Width,wanted.Width)),Math.Max(minimum.Height,Math.Min(area.Height,wanted.Height)));
      Location=new Point(area.X+(area.Width-Width)/2,area.Y+(area.Height-Height)/2);
      normalSize=Size;
      flash=new FlashActiveXHost{Dock=DockStyle.Fill};
      flash.FSCommand+=delegate(string command,string args){LauncherLog.Write("flash-fscommand command="+command+" args="+args);};
      caption=new GameCaptionBar(launch.Title,dpi,
        delegate{WindowState=FormWindowState.Minimized;},
        delegate{WindowState=WindowState==FormWindowState.Maximized?FormWindowState.Normal:FormWindowState.Maximized;},
        Close){Dock=DockStyle.Top};
      toolbar=new GameToolbar(dpi,Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Assets","Classic","hinata.png"),launch.Quality,
        Reconnect,ToggleFullscreen,delegate{MainForm.OpenUrl(accountUrl);},scalePercent,ApplyZoom){Dock=DockStyle.Top};
      toolbar.QualityChanged+=delegate{flash.Quality=FlashQualities[toolbar.QualityIndex];};
      // Docked controls fill in reverse order of addition: the player takes what the bars leave.
      Controls.Add(flash);
      Controls.Add(toolbar);
      Controls.Add(caption);
      loading.Tick+=delegate{
        if(flash.PercentLoaded<100)return;
        loading.Stop();
        toolbar.SetStatus("游戏运行中");
      };
      ResumeLayout(true);
    }

    private int S(int value) {return DpiSupport.Scale(value,dpi);}

    /// <summary>
    /// The window mode, quality and FlashVars must be in place before the movie loads.
    /// </summary>
    protected override void OnLoad(EventArgs e) {
      base.OnLoad(e);
      flash.WindowMode=launch.RenderMode;
      flash.Quality=FlashQualities[toolbar.QualityIndex];
      flash.FlashVars=launch.FlashVars;
      flash.Movie=launch.Movie;
      flash.Zoom(scalePercent);
      flash.Play();
      loading.Start();
    }

    private void Reconnect() {
      toolbar.SetStatus("正在重连");
      flash.FlashVars=launch.FlashVars;
      flash.LoadMovie(launch.Movie);
      flash.Zoom(scalePercent);
      flash.Play();
      loading.Start();
    }

    private void ApplyZoom(int percent) {
      scalePercent=percent;
      flash.Zoom(percent);
      toolbar.SetZoom(percent);
      SceneZoom.Save(percent);
    }

    private void StepZoom(int direction) {
      int current=Array.IndexOf(SceneZoom.Steps,scalePercent);
      ApplyZoom(SceneZoom.Steps[Math.Max(0,Math.Min(SceneZoom.Steps.Length-1,current+direction))]);
    }

    private void ToggleFullscreen() {
      fullscreen=!fullscreen;
      SuspendLayout();
      caption.Visible=toolbar.Visible=!fullscreen;
      if(fullscreen) {
        stateBeforeFullscreen=WindowState;
        boundsBeforeFullscreen=Bounds;
        WindowState=FormWindowState.Normal;
        Bounds=Screen.FromControl(this).Bounds;
      } else {
        Bounds=boundsBeforeFullscreen;
        WindowState=stateBeforeFullscreen;
      }
      ResumeLayout(true);
    }

    protected override bool ProcessCmdKey(ref Message msg,Keys keyData) {
      Keys modifier=keyData & Keys.Modifiers,key=keyData & Keys.KeyCode;
      if(modifier==Keys.None) {
        if(key==Keys.F5) {Reconnect();return true;}
        if(key==Keys.F8) {toolbar.CycleQuality();return true;}
        if(key==Keys.F11 || (key==Keys.Escape && fullscreen)) {ToggleFullscreen();return true;}
      }
      // Shift is allowed with Control, since some layouts need it to type "+".
      if(modifier==Keys.Control || modifier==(Keys.Shift | Keys.Control)) {
        if(key==Keys.Oemplus || key==Keys.Add) {StepZoom(1);return true;}
        if(key==Keys.OemMinus || key==Keys.Subtract) {StepZoom(-1);return true;}
        if(key==Keys.D0 || key==Keys.NumPad0) {ApplyZoom(100);return true;}
      }
      return base.ProcessCmdKey(ref msg,keyData);
    }

    /// <summary>
    /// With energy saving on, a minimized window plays at low quality and gets the chosen quality
    /// back on restore. Only the Normal size outside fullscreen is remembered.
    /// </summary>
    protected override void OnResize(EventArgs e) {
      base.OnResize(e);
      if(caption!=null)caption.SetMaximized(WindowState==FormWindowState.Maximized);
      if(WindowState==FormWindowState.Minimized) {
        if(launch.BackgroundEnergySaving && !minimizedQuality && flash.IsHandleCreated) {minimizedQuality=true;flash.Quality="Low";}
        return;
      }
      if(minimizedQuality) {minimizedQuality=false;flash.Quality=FlashQualities[toolbar.QualityIndex];}
      if(WindowState==FormWindowState.Normal && !fullscreen)normalSize=Size;
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
      loading.Stop();
      if(saveSize!=null)saveSize(normalSize);
      base.OnFormClosed(e);
    }

    protected override CreateParams CreateParams {
      get {
        CreateParams parameters=base.CreateParams;
        // System menu, sizing frame, minimize and maximize bits, as on the launcher window.
        parameters.Style|=0x000F0000;
        return parameters;
      }
    }

    /// <summary>
    /// Win32 hit-test codes as the launcher window gives them: edges 10–17 in Normal state, 3 on
    /// the caption's system icon, 2 on the rest of the caption bar and 1 elsewhere.
    /// </summary>
    private int WindowHit(Point screen) {
      Point point=PointToClient(screen);
      if(!ClientRectangle.Contains(point))return 0;
      if(WindowState==FormWindowState.Normal && !fullscreen) {
        int border=ReferenceMainForm.EdgeHit(point,ClientSize,Math.Max(5,S(6)));
        if(border!=0)return border;
      }
      if(!caption.Visible || !caption.Bounds.Contains(point))return 1;
      Point local=caption.PointToClient(screen);
      if(caption.GetChildAtPoint(local,GetChildAtPointSkip.Invisible) is ButtonBase)return 1;
      return caption.IsSystemIcon(local)?3:2;
    }

    protected override void WndProc(ref Message m) {
      if(m.Msg==0x0085) {m.Result=IntPtr.Zero;return;}
      if(m.Msg==0x0086)m.LParam=new IntPtr(-1);
      if(m.Msg==CalcClientArea) {m.Result=IntPtr.Zero;return;}
      if(m.Msg==DpiChangedMessage) {
        dpi=(int)((long)m.WParam & 0xffff);
        caption.SetDpi(dpi);
      }
      base.WndProc(ref m);
      if(m.Msg==NonClientHitTest) {
        int result=WindowHit(ReferenceMainForm.MousePoint(m.LParam));
        if(result!=0) {m.Result=new IntPtr(result);return;}
      }
      // A maximized borderless window fills the working area, so the taskbar stays visible.
      if(m.Msg==GetMinMax && m.LParam!=IntPtr.Zero)ReferenceMainForm.FitMaximizedToWorkArea(ref m);
    }

    protected override void Dispose(bool disposing) {
      if(disposing) {
        loading.Dispose();
        if(proxy!=null)proxy.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
