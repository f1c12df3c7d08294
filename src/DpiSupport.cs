/*
 * Sets the process to the highest DPI awareness available, reports the DPI of the monitor at a
 * point, and scales logical pixel values by a DPI.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PritaTia {
  internal static class DpiSupport {
    private static readonly IntPtr PerMonitorV2=new IntPtr(-4);

    [DllImport("user32.dll",SetLastError=true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("shcore.dll",SetLastError=true)]
    private static extern int SetProcessDpiAwareness(int value);
    [DllImport("user32.dll",SetLastError=true)]
    private static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(Point point,uint flags);
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor,int type,out uint dpiX,out uint dpiY);

    /// <summary>
    /// Tries per-monitor v2, then shcore per-monitor awareness, then system-wide awareness, and
    /// stops at the first that succeeds. A missing entry point throws, and the code moves on to the
    /// next option.
    /// </summary>
    internal static void Enable() {
      try {
        if(SetProcessDpiAwarenessContext(PerMonitorV2))
          return;
      }
      catch {}
      try {
        if(SetProcessDpiAwareness(2)==0)return;
      }
      catch {}
      try {SetProcessDPIAware();}
      catch {}
    }

    /// <summary>
    /// Uses the nearest monitor's effective DPI when it lies in 96–768. Otherwise it uses the
    /// screen's horizontal DPI, at least 96, and any failure gives 96.
    /// </summary>
    internal static int DpiAt(Point point) {
      try {
        IntPtr monitor=MonitorFromPoint(point,2);
        uint x,y;
        if(monitor!=IntPtr.Zero && GetDpiForMonitor(monitor,0,out x,out y)==0 && x>=96 && x<=768)return (int)x;
      }
      catch {}
      try {
        using(Graphics graphics=Graphics.FromHwnd(IntPtr.Zero))
          return Math.Max(96,(int)Math.Round(graphics.DpiX));
      }
      catch {return 96;}
    }

    internal static int Scale(int value,int dpi) {
      // For example, 34 at 144 dpi gives 51; results are never below 1.
      return Math.Max(1,(int)Math.Round(value*dpi/96.0d));
    }
  }
}
