/*
 * Shows a scaled copy of another control. Its size is the target's size times scale. On each
 * paint, if no capture is running, it applies the last captured image. It then starts a background
 * thread that renders the target at Width / Target.Width.
 */
using JalnoNor.Graphics;
using SkiaSharp;
using System.Text;
using System.Threading;

namespace JalnoNor.Controls
{
    public class PreviewControl : RectangularPatch
    {
        public DXControl Target;
        Thread previewGenThread;
        DXImage prev;
        public PreviewControl(string name, SharedResources themedResources, float left, float top, float scale, DXControl copyTarget) : base(name, themedResources, new VisualState( left, top, copyTarget.Width * scale, copyTarget.Height * scale, 1)
        {
            FaceColor = System.Drawing.Color.Azure
        })
        {
            VisualStates.SetupMouseHover(VisualPresets.Levitate);
            VisualStates.SetupMouseClick(VisualPresets.Levitate);

            Target = copyTarget;
        }

        public override void OnPaint(HybridGraphics hyg, StringBuilder debugS)
        {
            base.OnPaint(hyg, debugS);
            // previewGenThread stays set until the thread ends, so only one capture runs at a
            // time.
            if (previewGenThread == null)
            {
                if (prev != null)
                {
                    VisualStates.SetImage(prev);
                    prev.Dispose();
                }
                previewGenThread = new Thread(() =>
                {
                    float scale = Width / Target.Width;
                    var bm = Target.TakeBitmap(scale);
                    prev = DXImage.FromImage(bm);
                    // The pause keeps previewGenThread set for another 100 ms, so paints in that
                    // time start no new capture.
                    Thread.Sleep(100);
                    previewGenThread = null;
                });
                previewGenThread.Start();
            }
        }
    }
}
