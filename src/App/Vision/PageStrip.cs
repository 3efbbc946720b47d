/*
 * Shows a borderless, always-on-top strip of round page buttons that does not take focus from the
 * active window. The constructor makes one button per page index, wires each click to the select
 * callback with that page, and labels the buttons. Layout is then called with an anchor rectangle.
 * It uses ComputeStripBounds to place the strip along the anchor's top, left or right edge. It
 * also sizes the buttons, clips the window to their circles and marks the button whose page
 * matches the highlight.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Automation;
using Controls;
namespace App.Vision
{
    internal sealed class PageStrip : System.Windows.Forms.Form
    {
        internal const int EdgeMargin = 10, MinimumIconSize = 24, MaximumIconSize = 64, MaximumTransparency = 80;
        private const int Gap = 6;
        private const int WsExToolWindow = 0x80, WsExNoActivate = 0x08000000;
        private const int WmMouseActivate = 0x21, MouseActivateNoActivate = 3;
        /// <summary>
        /// Page index shown by each button, kept parallel to buttons by position.
        /// </summary>
        private readonly int[] pages;
        private readonly IconButton[] buttons;
        private readonly System.Windows.Forms.ToolTip tips;
        /// <summary>
        /// Thickness and orientation of the last button arrangement; Layout rebuilds buttons and
        /// region only when either differs.
        /// </summary>
        private int displayedSize;
        private bool displayedHorizontal;
        internal PageStrip(int[] pageIndices, string[] labels, Action<int> select)
        {
            tips = new System.Windows.Forms.ToolTip { InitialDelay = 350, ReshowDelay = 100 };
            pages = pageIndices;
            buttons = new IconButton[pageIndices.Length];
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            ShowInTaskbar = false;
            TopMost = true;
            this.BackColor = Theme.Background;
            for (int buttonIndex = 0; buttonIndex < pageIndices.Length; buttonIndex++)
            {
                // Copied into a per-iteration local so each click handler selects its own page
                // rather than the loop's final value.
                int page = pageIndices[buttonIndex];
                var button = new IconButton(page, true) { TabStop = false };
                button.Click += (sender, eventArgs) => select(page);
                buttons[buttonIndex] = button;
                this.Controls.Add(button);
            }
            this.ApplyLabels(labels);
        }
        internal void ApplyLabels(string[] labels)
        {
            for (int index = 0; index < buttons.Length; index++)
            {
                // Labels are looked up by page index, not button position, so labels must cover
                // the largest page index passed in.
                var label = Localizer.Translate(labels[pages[index]]); buttons[index].Text = label;
                buttons[index].AccessibleName = label; tips.SetToolTip(buttons[index], label);
            }
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override System.Windows.Forms.CreateParams CreateParams
        {
            get
            {
                // The tool-window style keeps the strip out of the taskbar and Alt+Tab; the
                // no-activate style keeps it from becoming the foreground window.
                var parameters = base.CreateParams; parameters.ExStyle |= WsExToolWindow | WsExNoActivate; return parameters;
            }
        }
        protected override void WndProc(ref System.Windows.Forms.Message message)
        {
            // Answering mouse activation with "no activate" lets clicks reach the buttons without
            // stealing focus from the window underneath.
            if (message.Msg == WmMouseActivate) { message.Result = (IntPtr)MouseActivateNoActivate; return; }
            base.WndProc(ref message);
        }
        /// <summary>
        /// Only Top gives a horizontal strip; Left docks to the left and any other edge docks to
        /// the right. The square side is the requested size, shrunk so the strip leaves EdgeMargin
        /// across the anchor and fits its buttons plus gaps along it, and never below 1. For
        /// example, an 800x600 anchor with size 64, count 3 and edge Top gives gap 12, side min(64,
        /// 590, 262) = 64, and length 204, placed 298 px from the left and 10 px below the top.
        /// </summary>
        internal static Rectangle ComputeStripBounds(Rectangle anchor, int size, int count, DockSide edge)
        {
            bool horizontal = edge == DockSide.Top;
            int gap = Gap * (count - 1), along = horizontal ? anchor.Width : anchor.Height, across = horizontal ? anchor.Height : anchor.Width;
            int side = Math.Max(1, Math.Min(size, Math.Min(across - EdgeMargin, (along - gap) / count)));
            int length = count * side + gap;
            if (horizontal) return new Rectangle(anchor.Left + (anchor.Width - length) / 2, anchor.Top + EdgeMargin, length, side);
            int left = edge == DockSide.Left ? anchor.Left + EdgeMargin : anchor.Right - EdgeMargin - side;
            return new Rectangle(left, anchor.Top + (anchor.Height - length) / 2, side, length);
        }
        internal void Layout(Rectangle anchor, int size, int transparency, int highlight, DockSide edge)
        {
            bool horizontal = edge == DockSide.Top;
            var bounds = ComputeStripBounds(anchor, size, buttons.Length, edge);
            int thickness = horizontal ? bounds.Height : bounds.Width;
            if (this.Bounds != bounds) this.Bounds = bounds;
            // Transparency is a percentage: 30 gives opacity 0.7.
            double opacity = (100 - transparency) / 100.0;
            if (Opacity != opacity) Opacity = opacity;
            if (displayedSize != thickness || displayedHorizontal != horizontal)
            {
                displayedSize = thickness; displayedHorizontal = horizontal;
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    for (int index = 0; index < buttons.Length; index++)
                    {
                        // Buttons sit side by side as squares of the strip's thickness, separated
                        // by Gap.
                        int offset = index * (thickness + Gap) ;
                        var buttonBounds = new Rectangle(horizontal ? offset : 0, horizontal ? 0 : offset, thickness, thickness);
                        buttons[index].Bounds = buttonBounds;
                        path.AddEllipse(buttonBounds);
                    }
                    // Clipping to the ellipses hides the background between and around buttons.
                    // The old region is disposed only after the new one is in place.
                    var previous = this.Region; this.Region = new Region(path); if (previous != null) previous.Dispose();
                }
            }
            for (int index = 0; index < buttons.Length; index++)
            {
                bool selected = pages[index] == highlight;
                // Only buttons whose selection changed are updated and repainted.
                if (buttons[index].Selected != selected) { buttons[index].Selected = selected; buttons[index].VisualSelection = selected ? 1f : 0f; buttons[index].Invalidate(); }
            }
        }
        /// <summary>
        /// The tooltip component is not among the form's controls, so it is disposed here.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) tips.Dispose(); base.Dispose(disposing); }
    }
}
