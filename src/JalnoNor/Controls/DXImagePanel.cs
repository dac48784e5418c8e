/*
 * Shows a DXImage as the panel's BackgroundImage, double-buffered and drawn unscaled at the top
 * left. Assigning DXImage unhooks the previous image and disposes it, then hooks the new one's
 * redraw event. A DXImageSequence starts its animation thread and appears as redraw events arrive,
 * while a DXImageFrame is assigned at once.
 */
using JalnoNor.Graphics;
using System;
using System.Windows.Forms;

namespace JalnoNor.Controls
{
    /// <summary>
    /// A Form.Panel that renders a DXImage
    /// </summary>
    public class DXImagePanel : Panel
    {
        public event EventHandler OnBackgroundImageUpdated;
        private DXImage? _dxi = null;
        public DXImage? DXImage
        {
            get
            {
                return _dxi;
            }
            set
            {
                if (_dxi != null)
                {
                    _dxi.OnRedrawRequired -= _dxi_OnRedrawRequired;
                    // The panel owns its image: replacing it, or assigning null, disposes the old
                    // one.
                    _dxi.Dispose();
                }
                _dxi = value;
                if (_dxi == null)
                    return;
                _dxi.OnRedrawRequired += _dxi_OnRedrawRequired;
                if (_dxi is DXImageSequence)
                {
                    ((DXImageSequence)_dxi).StartAnimationThread();
                }
                else if (_dxi is DXImageFrame)
                {
                    this.BackgroundImage = _dxi.Image;
                }
            }
        }

        private void _dxi_OnRedrawRequired(object? sender, EventArgs e)
        {
            try
            {
                // Redraw events can come from the animation thread, so the update is marshalled
                // through Invoke. Any exception is swallowed and that frame is simply not shown.
                this.Invoke((MethodInvoker)(() =>
                {
                    this.BackgroundImage = DXImage.Image;
                    OnBackgroundImageUpdated?.Invoke(this, new EventArgs());
                }));
            }
            catch { }
        }

        public DXImagePanel() : base()
        {
            this.DoubleBuffered = true;
            this.BackgroundImageLayout = ImageLayout.None;
        }
    }
}
