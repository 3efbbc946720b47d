/*
 * Provides a custom-drawn on/off switch and a hidden window that listens for a system-wide hotkey.
 * The switch paints its track, knob, two state icons and its caption itself, and repaints whenever
 * Checked changes. The listener registers one key combination at a time against its own window
 * handle. It raises Pressed when that combination's hotkey message arrives, and unregisters on
 * Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Automation {

class ToggleSwitch : CheckBox {
  internal bool Vertical;
  protected override bool ShowFocusCues { get { return false; } }
  
  /// <summary>
  /// UserPaint with double buffering means OnPaint draws the whole control, without the base check
  /// box showing through or flickering.
  /// </summary>
  public ToggleSwitch() {
    Text = Localizer.Translate("Оверлей");
    AutoSize = false;
    Cursor = Cursors.Hand;
    AccessibleName = Localizer.Translate("Оверлей");
    AccessibleRole = AccessibleRole.CheckButton;
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
  }

  protected override void OnCheckedChanged(EventArgs e) {
    base.OnCheckedChanged(e);
    // Repaints so the knob moves to match the new state.
    Invalidate();
  }

  protected override void OnPaint(PaintEventArgs e) {
    var g = e.Graphics;
    g.Clear(BackColor);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    // The track is 66x30, 4 px from the right edge and vertically centred; with Width 200 and
    // Height 40 it sits at X 130, Y 5 (integer division).
    var track = new RectangleF(Width - 70, (Height - 30) / 2, 66, 30);
    using(var path = Widgets.RoundedPath.CreateRoundedPath(track, 15)) {
      using(var brush = new SolidBrush(Theme.Surface)) g.FillPath(brush, path);
      if(Focused)
        using(var pen = new Pen(Theme.Gold)) g.DrawPath(pen, path);
    }
    // The 24 px knob sits 3 px in from the left when off, or 36 px in when on.
    float knobX = Checked ? track.X + 36 : track.X + 3;
    using(var brush = new SolidBrush(Theme.Gold)) g.FillEllipse(brush, knobX, track.Y + 3, 24, 24);
    // Each icon is drawn in Background when the knob covers it, so it shows dark on the gold knob:
    // the circle at the left when off, the arc and line at the right when on.
    using(var pen = new Pen(!Checked ? Theme.Background : Theme.Muted, 1.5f))
      g.DrawEllipse(pen, track.X + 10, track.Y + 10, 10, 10);
    using(var pen = new Pen(Checked ? Theme.Background : Theme.Muted, 1.5f)) {
      g.DrawArc(pen, track.X + 42, track.Y + 9, 12, 12, -50, 280);
      g.DrawLine(pen, track.X + 48, track.Y + 5, track.X + 48, track.Y + 13);
    }
    // The caption fills the space left of the track, at least 1 px wide so a very narrow control
    // still gets a valid rectangle.
    TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, Math.Max(1, Width - 76), Height),
      Theme.Gold, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
  }
}

class HotkeyListener : NativeWindow, IDisposable {
  public event Action Pressed;
  /// <summary>
  /// Holds the Win32 error of the last failed registration; it is reset to 0 after a success.
  /// </summary>
  public int LastError;
  /// <summary>
  /// 0 means nothing is registered; otherwise it is 10 or 11.
  /// </summary>
  int activeId;
  uint modifiers;
  uint key;

  [DllImport("user32.dll", SetLastError = true)]
  static extern bool RegisterHotKey(IntPtr windowHandle, int hotkeyId, uint hotkeyModifiers, uint virtualKey);

  [DllImport("user32.dll")]
  static extern bool UnregisterHotKey(IntPtr windowHandle, int hotkeyId);

  public bool IsRegistered { get { return activeId != 0; } }

  public HotkeyListener() { CreateHandle(new CreateParams { Caption = "PoEHub Shortcut" }); }

  /// <summary>
  /// The new hotkey is registered before the old one is released, so a failed change leaves the
  /// previous shortcut working. Ids alternate between 10 and 11 so old and new can briefly coexist.
  /// For example, active 10 registers 11, then unregisters 10. 0x4000 adds MOD_NOREPEAT.
  /// </summary>
  public bool ApplyShortcut(bool enabled, uint newModifiers, uint newKey) {
    if(!enabled) {
      if(activeId != 0) UnregisterHotKey(Handle, activeId);
      activeId = 0;
      return true;
    }
    // Re-applying the same combination is a no-op that keeps the current registration.
    if(activeId != 0 && modifiers == newModifiers && key == newKey) return true;

    var nextId = activeId == 10 ? 11 : 10;
    if(!RegisterHotKey(Handle, nextId, newModifiers | 0x4000, newKey)) {
      LastError = Marshal.GetLastWin32Error();
      return false;
    }
    LastError = 0;
    if(activeId != 0) UnregisterHotKey(Handle, activeId);
    activeId = nextId;
    modifiers = newModifiers;
    key = newKey;
    return true;
  }

  protected override void WndProc(ref Message m) {
    // 0x0312 is WM_HOTKEY, and WParam carries the hotkey id, so messages for a stale id fall
    // through. The handler is copied to a local so an unsubscribe between the check and the call
    // cannot leave it null.
    if(activeId != 0 && m.Msg == 0x0312 && m.WParam.ToInt32() == activeId) {
      Action handler = Pressed;
      if(handler != null) handler();
      return;
    }
    base.WndProc(ref m);
  }

  /// <summary>
  /// Releases the registration first so the key combination is freed even if destroying the window
  /// fails.
  /// </summary>
  public void Dispose() {
    if(activeId != 0) UnregisterHotKey(Handle, activeId);
    activeId = 0;
    // Mono's X11 layer casts every destroyed handle to a control's window and throws for a plain NativeWindow.
    try { DestroyHandle(); } catch(InvalidCastException) { }
  }
}
}
