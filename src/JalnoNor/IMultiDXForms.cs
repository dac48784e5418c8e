using System;
using JalnoNor.Forms;

namespace JalnoNor
{
    /// <summary>
    /// A form that runs on its own thread beside the other forms of the program (see
    /// Program_DNC.showForm). A form asks for another one to be shown through OnShowFormRequest.
    /// </summary>
    public interface IMultiDXForms
    {
        event EventHandler OnShowFormRequest;
        void DXFormInit();
        void ShowThis();
        DXForm AsDxForm();
    }
}
