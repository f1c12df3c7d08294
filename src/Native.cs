/*
 * Declares the enum values for chrome marks and classic-layout actions, and the COM dispatch
 * interface through which an ActiveX control raises its FSCommand event.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
namespace PritaTia
{
    enum ChromeMark
    {
        News = 0,
        Tools = 1,
        Minimize = 2,
        Size = 3,
        Close = 4
    }

    enum ClassicAction
    {
        Bar = 0,
        Quiet = 1,
        Submit = 2,
        Secondary = 3,
        Minimize = 4,
        Close = 5,
        Menu = 6
    }

    /// <summary>
    /// The Guid and the IDispatch interface type must match the control's event source, and DispId
    /// 150 routes its callback to FSCommand.
    /// </summary>
    [Guid("D27CDB6D-AE6D-11CF-96B8-444553540000")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IShockwaveFlashEvents
    {
        [DispId(150)]
        void FSCommand(string command, string args);
    }
}
