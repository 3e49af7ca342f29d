/*
 * Lets a form be moved by dragging any control: Drag releases mouse capture and sends the window a
 * left-button-down on its caption, so Windows runs its own move.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
 
namespace torviria.Calibration
{
  public class MouseDrag
  {
    public const int WM_NCLBUTTONDOWN = 0xA1;
    public const int HT_CAPTION = 0x2;

    [DllImportAttribute("user32.dll")]
    public static extern int SendMessage(IntPtr hWnd,
                     int Msg, int wParam, int lParam);
    [DllImportAttribute("user32.dll")]
    public static extern bool ReleaseCapture();

    public static void Drag(Form parent)
    {
      ReleaseCapture();
      SendMessage(parent.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
    }
  }
}
