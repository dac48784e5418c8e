using System.Collections.Generic;

namespace JalnoNor.Graphics
{
    /// <summary>
    /// Something that holds DX controls: a DXControl with its children, or a DXForm.
    /// </summary>
    public interface IDXContainer
    {
        List<DXControl> DXControls { get; set; }
        DXControl AddDXControl(DXControl control);
        void RemoveDXControl(DXControl control);
    }
}
