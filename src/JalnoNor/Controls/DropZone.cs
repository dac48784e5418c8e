/*
 * Runs a drop target that stays invisible until a drag package is offered to it.
 * AdvertizeDropZones asks subscribers whether to accept the package. On Accept, it stores the
 * package, hooks the mouse enter, leave and up handlers and fades the zone in. Enter and leave
 * raise preview and cancel events and animate the highlight. A mouse up or EndDropZones with the
 * pointer inside raises OnPackageDropped. StopAdvertisement then unhooks the handlers, fades the
 * zone out and clears the package.
 */
using JalnoNor.Graphics;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalnoNor.Controls
{
    public class DropEventArgs : EventArgs
    {
        /// <summary>
        /// Defaults to None, so a package is refused when no subscriber sets Accept.
        /// </summary>
        public DropResult Response { get; set; } = DropResult.None;
        public DXControl Control { get; set; } = null;
    }
    public class DropZone : RectangularPatch
    {
        public event DropEventHandler OnCheckPackageForAdvertisementRequest;
        public event DropEventHandler OnDropPreviewRequested;
        public event DropEventHandler OnDropPreviewCancel;
        public event DropEventHandler OnPackageDropped;

        public DXControl AdvertizedPackage { get; private set; } = null;

        private bool advertizing = false;
        public DropZone(string name, SharedResources themedResources, float left, float top, float width, float height)
            : base(name, themedResources, new VisualState()
            {
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                BorderColor = Color.Transparent,
                FaceColor = Color.FromArgb(100, 0, 162, 232),
                ShadowColor = Color.FromArgb(100, 0, 162, 232),
                Opacity = 0
            })
        {

        }

        private void DropZone_OnMouseEnter(object sender, MouseEventArgs e)
        {
            DropEventArgs d = new DropEventArgs { Control = AdvertizedPackage };
            OnDropPreviewRequested?.Invoke(this, d);

            // Animates from the current state toward the normal state made opaque with a wider
            // shadow; leaving animates back to opaque without that spread.
            VisualState visibile = VisualStates.NormalVisualState.Clone();
            visibile.ShadowSpread = 15;
            visibile.Opacity = 1;
            VisualStates.AnimateInto(visibile, VisualState.MixType.Linear, 300);
        }
        private void DropZone_OnMouseLeave(object sender, MouseEventArgs e)
        {
            VisualState visibile = VisualStates.NormalVisualState.Clone();
            visibile.Opacity = 1;
            VisualStates.AnimateInto(visibile, VisualState.MixType.EaseInEaseOut, 300);

            DropEventArgs d = new DropEventArgs { Control = AdvertizedPackage };
            OnDropPreviewCancel?.Invoke(this, d);
        }
        private void DropZone_OnMouseUp(object sender, MouseEventArgs e)
        {
            // Ignores a mouse up when no package is being offered.
            if (!advertizing) return;

            DropEventArgs d = new DropEventArgs { Control = AdvertizedPackage };
            OnPackageDropped?.Invoke(this, d);

            StopAdvertisement();
        }

        /// <summary>
        /// The guard makes repeated calls harmless, so EndDropZones can call this unconditionally
        /// after a drop has already stopped it.
        /// </summary>
        private void StopAdvertisement()
        {
            if (!advertizing) return;
            advertizing = false;

            // Unhooking stops pointer movement over the hidden zone from raising preview or drop
            // events until the next accepted offer.
            OnMouseEnter -= DropZone_OnMouseEnter;
            OnMouseLeave -= DropZone_OnMouseLeave;
            OnMouseUp -= DropZone_OnMouseUp;

            VisualState invisible = VisualStates.NormalVisualState.Clone();
            invisible.Opacity = 0;
            VisualStates.AnimateInto(invisible, VisualState.MixType.Linear, 300);

            // Attached after the animation starts, this forces the current opacity to exactly 0
            // once the fade finishes.
            invisible.OnAnimationComplete += (object s, EventArgs e) => {
                VisualStates.CurrentVisualState.Opacity = 0;
            };

            AdvertizedPackage = null;
        }

        public override void AdvertizeDropZones(DXControl package)
        {
            // A zone not yet placed on a form neither asks subscribers nor shows itself.
            if (ParentForm == null) return;
            DropEventArgs d = new DropEventArgs();
            d.Control = package;
            OnCheckPackageForAdvertisementRequest?.Invoke(this, d);

            // Any other response leaves the zone hidden and its handlers unhooked.
            if (d.Response == DropResult.Accept)
            {
                AdvertizedPackage = package;
                advertizing = true;
                OnMouseEnter += DropZone_OnMouseEnter;
                OnMouseLeave += DropZone_OnMouseLeave;
                OnMouseUp += DropZone_OnMouseUp;
                FadeIn(500);
            }
        }
        public override void EndDropZones()
        {
            // The drop event fires only if the pointer is inside the zone's bounds on the top
            // parent and an offer is active.
            if (BoundsOnTopParent.Contains(MousePosition))
            {
                var pkg = new DropEventArgs { Control = AdvertizedPackage };
                if (advertizing) OnPackageDropped?.Invoke(this, pkg);
            }
            StopAdvertisement();
        }
    }
}
