using System.Drawing;

namespace JalnoNor.Graphics
{
    /// <summary>
    /// Ready-made looks for a control's hover and click states (VisualStateCollection.SetupMouseHover
    /// and SetupMouseClick), or for all of its states at once (Setup).
    /// </summary>
    public enum VisualPresets
    {
        Levitate,
        LevitateNoLight = Levitate,
        LevitateWithLight,
        EnlargeWithBorder,
        /// <summary>Pressed look that marks the control as the active one.</summary>
        SetActive,
        /// <summary>A white face with a thin border, enlarged on hover and marked active on press.</summary>
        TripleVisualState,
        /// <summary>A white, shadowed panel that levitates on hover.</summary>
        PanelPreviewWhiteBackground
    }

    public static class VisualPresetsExtensions
    {
        /// <summary>
        /// Gives the control the normal, hover and pressed looks of the preset. With updateCurrent,
        /// the control shows the new normal look at once instead of at its next mouse transition.
        /// </summary>
        public static void Setup(this VisualPresets preset, DXControl control, bool updateCurrent)
        {
            VisualStateCollection vsc = control.VisualStates;
            VisualState normal = vsc.NormalVisualState;
            if (preset == VisualPresets.TripleVisualState)
            {
                normal.FaceColor = Color.White;
                normal.BorderColor = Color.LightGray;
                normal.BorderThickness = 1;
                normal.Radius = 5;
                vsc.SetupMouseHover(VisualPresets.EnlargeWithBorder, control.SharedResources);
                vsc.SetupMouseClick(VisualPresets.SetActive, control.SharedResources);
            }
            else if (preset == VisualPresets.PanelPreviewWhiteBackground)
            {
                normal.FaceColor = Color.White;
                normal.BorderThickness = 0;
                normal.Radius = 5;
                vsc.SetupMouseHover(VisualPresets.Levitate, control.SharedResources);
                vsc.SetupMouseClick(VisualPresets.Levitate, control.SharedResources);
            }
            else
            {
                vsc.SetupMouseHover(preset, control.SharedResources);
                vsc.SetupMouseClick(preset, control.SharedResources);
            }
            if (updateCurrent) vsc.InstantTransfer(normal);
        }
    }
}
