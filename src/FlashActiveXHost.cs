/*
 * Wraps the Flash ActiveX control for hosting in a form, forwards its FSCommand events to a .NET
 * event and suppresses right-click messages aimed at it. AxHost calls CreateSink and DetachSink to
 * hook and unhook a FlashEventSink on the control's event connection point, and the sink calls
 * RaiseFSCommand. Player properties and methods are reached by reflection on GetOcx().
 * FlashRuntimeBootstrap separately checks that the control can be created and that the Flash.ocx
 * loaded into the process is the copy under the launcher's Runtime\Flash folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PritaTia {
  /// <summary>
  /// Hosts the Flash player control. Player members are reached on GetOcx() by late binding, as
  /// FlashRuntimeBootstrap does, so no interop assembly is needed.
  /// </summary>
  internal sealed class FlashActiveXHost:AxHost {
    private ConnectionPointCookie cookie;
    private FlashContextMenuFilter menuFilter;
    internal event Action<string,string> FSCommand;

    internal FlashActiveXHost():base("d27cdb6e-ae6d-11cf-96b8-444553540000") {}

    protected override void CreateSink() {
      // Connects the sink to the control's IShockwaveFlashEvents connection point. The cookie is
      // kept so DetachSink can disconnect it.
      cookie=new ConnectionPointCookie(GetOcx(),new FlashEventSink(this),typeof(IShockwaveFlashEvents));
    }

    protected override void DetachSink() {
      if(cookie!=null) {cookie.Disconnect();cookie=null;}
    }

    internal void RaiseFSCommand(string command,string args) {
      // Nothing happens when no handler is attached.
      if(FSCommand!=null)FSCommand(command,args);
    }

    private object Invoke(string name,BindingFlags flags,params object[] args) {
      object ocx=GetOcx();
      // Each member goes through reflection on the current control object, so errors from the
      // player arrive as exceptions from InvokeMember.
      return ocx.GetType().InvokeMember(name,flags,null,ocx,args);
    }

    internal string WindowMode {set {Invoke("WMode",BindingFlags.SetProperty,value);}}
    internal string Quality {set {Invoke("Quality2",BindingFlags.SetProperty,value);}}
    internal string FlashVars {set {Invoke("FlashVars",BindingFlags.SetProperty,value);}}
    internal string Movie {set {Invoke("Movie",BindingFlags.SetProperty,value);}}
    internal int PercentLoaded {get {return Convert.ToInt32(Invoke("PercentLoaded",BindingFlags.InvokeMethod));}}
    internal void Play() {Invoke("Play",BindingFlags.InvokeMethod);}
    /// <summary>
    /// The 0 is the layer argument of the player's LoadMovie, so the URL loads into layer 0.
    /// </summary>
    internal void LoadMovie(string url) {Invoke("LoadMovie",BindingFlags.InvokeMethod,0,url);}

    /// <summary>
    /// The player's Zoom takes the share of the stage to show: 0 restores the whole stage, and 80
    /// shows 80 %, which magnifies the scene to 125 %.
    /// </summary>
    internal void Zoom(int percent) {
      // Resetting to the whole stage first means a percent of 100 leaves the full stage shown. Any
      // other value is inverted, so Zoom(125) passes 80.
      Invoke("Zoom",BindingFlags.InvokeMethod,0);
      if(percent!=100)Invoke("Zoom",BindingFlags.InvokeMethod,(int)Math.Round(10000.0/percent));
    }

    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      // Registered once per host and removed when the handle is destroyed, so this
      // application-wide filter does not stay registered after the host's window is gone.
      if(menuFilter==null) {menuFilter=new FlashContextMenuFilter(this);Application.AddMessageFilter(menuFilter);}
    }

    protected override void OnHandleDestroyed(EventArgs e) {
      if(menuFilter!=null) {Application.RemoveMessageFilter(menuFilter);menuFilter=null;}
      base.OnHandleDestroyed(e);
    }
  }

  [ClassInterface(ClassInterfaceType.None)]
  [ComVisible(true)]
  internal sealed class FlashEventSink:IShockwaveFlashEvents {
    private readonly FlashActiveXHost host;
    internal FlashEventSink(FlashActiveXHost value) {host=value;}
    public void FSCommand(string command,string args) {host.RaiseFSCommand(command,args);}
  }

  internal sealed class FlashContextMenuFilter:IMessageFilter {
    private const int WM_CONTEXTMENU=0x007B;
    private const int WM_RBUTTONDOWN=0x0204;
    private const int WM_RBUTTONUP=0x0205;
    private readonly FlashActiveXHost host;

    [DllImport("user32.dll")]
    private static extern bool IsChild(IntPtr parent,IntPtr window);

    internal FlashContextMenuFilter(FlashActiveXHost value) {host=value;}

    public bool PreFilterMessage(ref Message message) {
      if(message.Msg!=WM_CONTEXTMENU && message.Msg!=WM_RBUTTONDOWN && message.Msg!=WM_RBUTTONUP)
        return false;
      if(host==null || host.IsDisposed || !host.IsHandleCreated)return false;
      // Returning true discards right-button and context-menu messages sent to the host window or
      // any of its child windows, so the player never receives them. Other messages, and any host
      // without a live handle, pass through.
      return message.HWnd==host.Handle || IsChild(host.Handle,message.HWnd);
    }
  }

  internal static class FlashRuntimeBootstrap {
    private const string FlashClsid="{D27CDB6E-AE6D-11CF-96B8-444553540000}";
    private static readonly Guid FlashTypeLib=new Guid("D27CDB6B-AE6D-11CF-96B8-444553540000");

    [DllImport("oleaut32.dll")]
    private static extern int LoadRegTypeLib(ref Guid id,short major,short minor,int lcid,out System.Runtime.InteropServices.ComTypes.ITypeLib library);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string name);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]
    private static extern int GetModuleFileName(IntPtr module,StringBuilder path,int capacity);

    /// <summary>
    /// Returns true only if the bundled Flash.ocx exists, the Flash type library loads, an instance
    /// reports a positive FlashVersion, and the process's Flash.ocx module resolves to the bundled
    /// file. Detail carries a user-facing message either way.
    /// </summary>
    internal static bool EnsureRuntimeReady(out string detail) {
      string expected=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Runtime","Flash","Flash.ocx"));
      if(!File.Exists(expected)) {
        detail="登录器目录缺少 Runtime\\Flash\\Flash.ocx，请重新解压完整安装包。";
        return false;
      }
      object flash=null;
      System.Runtime.InteropServices.ComTypes.ITypeLib library=null;
      try {
        Guid typeLibId=FlashTypeLib;
        // Loads the registered type library at version 1.0, language neutral; a failing HRESULT
        // becomes an exception caught below.
        Marshal.ThrowExceptionForHR(LoadRegTypeLib(ref typeLibId,1,0,0,out library));
        Type type=Type.GetTypeFromCLSID(new Guid(FlashClsid),true);
        flash=Activator.CreateInstance(type);
        int version=Convert.ToInt32(flash.GetType().InvokeMember("FlashVersion",System.Reflection.BindingFlags.InvokeMethod,null,flash,new object[0]));
        if(version<=0)throw new InvalidOperationException("内置 Flash 版本探测未通过。");
        StringBuilder loadedPath=new StringBuilder(32768);
        IntPtr loadedModule=GetModuleHandle("Flash.ocx");
        // The path comparison ignores case, as Windows paths do. A Flash.ocx loaded from anywhere
        // else stops startup.
        if(loadedModule==IntPtr.Zero || GetModuleFileName(loadedModule,loadedPath,loadedPath.Capacity)==0 || !String.Equals(Path.GetFullPath(loadedPath.ToString()),expected,StringComparison.OrdinalIgnoreCase))
          throw new InvalidOperationException("Flash 未从登录器内置目录加载，已停止启动。");
        detail="内置 Flash 免注册加载正常，无需修改注册表。";
        LauncherLog.Write("flash-regfree-ready version="+version.ToString());
        return true;
      }
      catch(Exception error) {
        detail="内置 Flash 免注册加载失败，请重新解压完整官方安装包。\r\n"+MainForm.VisibleError(error);
        LauncherLog.Write("flash-regfree-failed "+error.GetType().Name+" "+error.Message);
        return false;
      }
      finally {
        // Releases the probe instance and the type library whether the checks pass or fail.
        if(flash!=null && Marshal.IsComObject(flash))Marshal.FinalReleaseComObject(flash);
        if(library!=null && Marshal.IsComObject(library))Marshal.FinalReleaseComObject(library);
      }
    }
  }
}
