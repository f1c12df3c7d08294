/*
 * Runs a fixed series of launcher health checks and shows each as a pass or fail row in an
 * owner-drawn list, with a pass count above it. RunChecksAsync runs when the dialog is first shown
 * and again on each refresh click. It clears the list, then awaits the three ApiClient calls in
 * turn. After those it checks the Flash ActiveX registry entry, the bundled Flash files and
 * IntegrityVerifier. Each check goes through AddResult, which counts passes in the shared passed
 * field and stores a status-prefixed string that DrawResult later splits back into label and
 * status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PritaTia {
  internal sealed class DiagnosticsForm:NotebookDialog {
    private readonly LauncherConfig config;
    private readonly ApiClient api;
    private readonly ListBox results;
    private readonly Button refresh;
    private readonly Label summary;
    /// <summary>
    /// Count of passing checks in the current run. RunChecksAsync resets it, and the summary
    /// compares it with the row count.
    /// </summary>
    private int passed;

    internal DiagnosticsForm(LauncherConfig configValue,ApiClient apiValue):base("启动环境检查",548,444) {
      config=configValue;
      api=apiValue;
      PaperDialog.Caption(this,config.ServerName,new Rectangle(26,76,294,28),NotebookPaper.Teal).Font=ClassicInk.Type(10F,true);
      summary=PaperDialog.Caption(this,"等待检测",new Rectangle(322,76,200,28),NotebookPaper.Muted);
      summary.TextAlign=ContentAlignment.MiddleRight;
      results=new ListBox {
        Bounds=new Rectangle(26,113,496,247),
        BackColor=NotebookPaper.Field,
        ForeColor=NotebookPaper.Ink,
        BorderStyle=BorderStyle.None,
        IntegralHeight=false,
        DrawMode=DrawMode.OwnerDrawFixed,
        ItemHeight=39,
        AccessibleName="环境检测逐项结果"
      };
      results.DrawItem+=DrawResult;
      Controls.Add(results);
      // Sizes rows from the list's client height once the form loads, so about six rows fill it. A
      // 247-pixel client height gives 41, and a row is never shorter than 25.
      Load+=delegate{results.ItemHeight=Math.Max(25,results.ClientSize.Height/6);};
      Button close=NotebookButton(this,"关闭",new Rectangle(279,382,93,41),false,DialogResult.Cancel);
      refresh=NotebookButton(this,"重新检测",new Rectangle(382,377,140,50),true,DialogResult.None);
      // Refresh is disabled while a run is in progress, so a click cannot start a second
      // overlapping run.
      refresh.Click+=async delegate{await RunChecksAsync();};
      CancelButton=close;
      Shown+=async delegate{await RunChecksAsync();};
      ResumeLayout(true);
    }

    private async Task RunChecksAsync() {
      results.Items.Clear();
      passed=0;
      summary.Text="正在检测…";
      refresh.Enabled=false;
      refresh.Text="检测中…";
      try {
        Dictionary<string,object> health=await api.GetHealthAsync();
        // Passes only when the response code is 0 and gameOnline is true; a missing code reads as
        // 1 and fails. An exception from the call becomes a failed row instead of stopping the
        // remaining checks.
        AddResult(MainForm.IntValue(health,"code",1)==0 && MainForm.BoolValue(health,"gameOnline"),"本地官网与游戏服务");
      } catch { AddResult(false,"本地官网与游戏服务"); }

      try {
        Dictionary<string,object> serverList=await api.GetServerListAsync();
        AddResult(MainForm.IntValue(serverList,"code",1)==0,"区服线路接口");
      } catch { AddResult(false,"区服线路接口"); }

      try {
        Dictionary<string,object> runtime=await api.RuntimeAsync();
        int nativePort=MainForm.IntValue(runtime,"nativeGamePort",0);
        // Requires ok to be true, the advertised host to equal LauncherConfig.GameHost, and the
        // native game port to be one of the two accepted values. A missing port reads as 0 and
        // fails.
        AddResult(MainForm.BoolValue(runtime,"ok") && MainForm.StringValue(runtime,"advertiseHost","")==LauncherConfig.GameHost && (nativePort==13003 || nativePort==19386),"原生Flash游戏线路");
      } catch { AddResult(false,"原生Flash游戏线路"); }

      bool activeXRegistered=false;
      try {
        // The control counts as registered only if its CLSID has an InprocServer32 key with a
        // default value; a registry error leaves it false.
        using(RegistryKey clsid=Registry.ClassesRoot.OpenSubKey("CLSID\\{D27CDB6E-AE6D-11CF-96B8-444553540000}\\InprocServer32")) {
          activeXRegistered=clsid!=null && clsid.GetValue(null)!=null;
        }
      } catch {}
      AddResult(activeXRegistered,"Flash ActiveX注册状态");

      string runtimePath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Runtime","Flash");
      // Both the control file and the installer must be present in Runtime\Flash under the
      // launcher directory.
      AddResult(File.Exists(Path.Combine(runtimePath,"Flash.ocx")) && File.Exists(Path.Combine(runtimePath,"Adobe_Flash_Player_ActiveX_v34_0_0_251.exe")),"Flash修复组件完整性");

      string integrityDetail;
      AddResult(IntegrityVerifier.Verify(out integrityDetail),"登录器完整性："+integrityDetail);

      // The awaits above let the user close the dialog mid-run, so the summary and button are
      // touched only if the form still exists.
      if(IsDisposed || Disposing)return;
      // For example, five passes out of six rows shows 5 / 6 in red; only a full pass turns it
      // teal.
      summary.Text=passed.ToString()+" / "+results.Items.Count.ToString()+" 项正常";
      summary.ForeColor=passed==results.Items.Count?NotebookPaper.Teal:PaperDialog.Red;
      refresh.Text="重新检测";
      refresh.Enabled=true;
    }

    private void AddResult(bool success,string text) {
      // Results that arrive after the dialog is disposed are dropped instead of being added to a
      // disposed list.
      if(IsDisposed || Disposing)return;
      if(success)passed++;
      // The two-character status word plus two spaces forms the four-character prefix that
      // DrawResult relies on.
      results.Items.Add((success?"正常  ":"异常  ")+text);
    }

    private void DrawResult(object sender,DrawItemEventArgs e) {
      if(e.Index<0)return;
      string entry=(string)results.Items[e.Index];
      bool success=entry.StartsWith("正常",StringComparison.Ordinal);
      Rectangle rect=e.Bounds;
      // With a 39-pixel row, inset is max(7, 9) = 9 and the status column is 45 pixels wide at the
      // right edge. The label gets the rest of the width minus both insets.
      int inset=Math.Max(7,rect.Height/4);
      int markWidth=inset*5;
      using(SolidBrush background=new SolidBrush((e.State & DrawItemState.Selected)!=0?Color.FromArgb(238,232,208):NotebookPaper.Field))
        e.Graphics.FillRectangle(background,rect);
      TextFormatFlags flags=TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
      // Substring(4) drops the status prefix so only the check label is drawn on the left.
      TextRenderer.DrawText(e.Graphics,entry.Substring(4),results.Font,new Rectangle(rect.X+inset,rect.Y,rect.Width-markWidth-inset*2,rect.Height),NotebookPaper.Ink,flags);
      TextRenderer.DrawText(e.Graphics,entry.Substring(0,2),results.Font,new Rectangle(rect.Right-markWidth-inset,rect.Y,markWidth,rect.Height),success?NotebookPaper.Teal:PaperDialog.Red,flags | TextFormatFlags.Right);
      using(Pen rule=new Pen(NotebookPaper.Rule))
        e.Graphics.DrawLine(rule,rect.Left+inset,rect.Bottom-1,rect.Right-inset,rect.Bottom-1);
      e.DrawFocusRectangle();
    }
  }
}
