/*
 * Builds a quantity editor from a DataSaver description instead of hard-coded fields. The
 * constructor keeps the description and its folder root. If "measure menu presence" is true, it
 * preloads the wizard thumbnail and menu icon images named after the class ID, ignoring any load
 * failure. MakeEditorBasic walks the children of the "visual generator" node in order and maps
 * each tag head to an editor field. Input icons and the device image are loaded from the same root
 * folder.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using System.IO;
using System.Windows.Forms;

namespace JalnoNor.Controls.Quantity
{
    public class GenericQuantityVisualGenerator : QuantityVisualGenerator
    {
        public string QDataRoot { get; private set; }
        public DataSaver QData { get; private set; }
        public GenericQuantityVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity quantity, DataSaver qdata, string root) : base(themedResources, quantity)
        {
            QData = qdata;
            QDataRoot = root;
            // bool.Parse throws on text other than true or false, and this is outside the try
            // block, so a malformed flag fails construction.
            if (qdata.Args.ContainsKey("measure menu presence"))
                if (bool.Parse(qdata.Args["measure menu presence"]))
                    try
                    {
                        SharedResources.GetDXImage("WizardListThumbnail_" + quantity.ClassID, root);
                        SharedResources.GetDXImage("WizardMenuIcon_" + quantity.ClassID, root);
                    }
                    catch { }//tehres no thumbnail
        }
        protected override QuantityVisual MakeInputIcon(string classID, string imageName = null, string imageRoot = null)
        {
            // The caller's imageRoot is replaced with QDataRoot, so icons always come from the
            // description's folder.
            return base.MakeInputIcon(classID, imageName, QDataRoot);
        }
        public override DXImage GetDeviceImage()
        {
            // A quantity without a parent device has no device image.
            if (Quantity.ParentDevice == null) return null;
            string classID = Quantity.ParentDevice.TryGetClassID().ToString();
            try
            {
                // The device name in qDef.plf overrides the class ID. If reading fails, the class
                // ID is used for the icon file name.
                var devProp = DataSaver.Read(Path.Combine(QDataRoot, "qDef.plf"));
                classID = devProp.Args["device name"];
            }
            catch { }
            // No extension is appended. For example, a device name of "X" loads the file
            // "d_icon_X" under QDataRoot.
            return DXImage.FromFile(Path.Combine(QDataRoot, "d_icon_" + classID));
        }
        public override QuantityVisual MakeEditorBasic()
        {
            // The editor width defaults to 650 unless the visual generator node gives a "width"
            // argument.
            int width = 650;
            var visgen = QData.FindNode("visual generator");
            if (visgen != null)
                if (visgen.Args.ContainsKey("width"))
                    width = int.Parse(visgen.Args["width"]);
            QuantityVisual v = QuantityVisual.BeginEditor(SharedResources, Quantity, width);
            // Children are handled in order, so the field order in the editor follows the
            // description. Tag heads not listed below add nothing.
            foreach (var node in visgen.Nodes)
            {
                if (node.TagHead == "basic header")
                    v.AddDefaultHeader();
                else if (node.TagHead == "title")
                    v.AddTitle(node.Args["value"]);
                else if (node.TagHead == "symbol")
                    v.AddPropertyEditField("Symbol", "symbol", false);
                else if (node.TagHead == "unit editor")
                    v.AddUnitEditField();
                else if (node.TagHead == "color")
                    v.AddColorEditField();
                else if (node.TagHead == "property editor")
                {
                    string label = node.Args["label"]; bool isBool = false;
                    // "is boolean" is optional and defaults to a plain text field.
                    if (node.Args.ContainsKey("is boolean")) isBool = bool.Parse(node.Args["is boolean"]);
                    string propertyName = node.Args["property name"];
                    if (isBool)
                    {
                        // The stored values default to "1" for true and "0" for false. The field
                        // takes the false value before the true value.
                        string btrue = "1"; string bfalse = "0";
                        if (node.Args.ContainsKey("boolean true")) btrue = node.Args["boolean true"];
                        if (node.Args.ContainsKey("boolean false")) bfalse = node.Args["boolean false"];
                        v.AddBooleanPropertyEditField(label, propertyName, bfalse, btrue, "Click to Enable", "Click to Disable");
                    }
                    else
                    {
                        // For non-boolean editors, "numbers only" is required; a missing key
                        // throws.
                        bool numbersOnly = bool.Parse(node.Args["numbers only"]);
                        v.AddPropertyEditField(label, propertyName, numbersOnly);
                    }
                }
                else if (node.TagHead == "comm send")
                {
                    string label = node.Args["label"];
                    string propertyName = node.Args["property name"];
                    string defval = node.Args["value"];
                    v.AddCommSendField(label, propertyName, defval);
                }
                else if (node.TagHead == "output")
                {
                    // Both labels come from themed default texts unless the node overrides them.
                    string outLabel = SharedResources.GetDXText("default quantity source string").SingleCodedText();
                    if (node.Args.ContainsKey("source string")) outLabel = node.Args["source string"];
                    string enLabel = SharedResources.GetDXText("default quantity enabled string").SingleCodedText();
                    if (node.Args.ContainsKey("enable string")) enLabel = node.Args["enable string"];
                    bool canBeConstant = true;
                    if (node.Args.ContainsKey("can be constant")) canBeConstant = bool.Parse(node.Args["can be constant"]);
                    v.AddDependencyEditField(outLabel, 0, canBeConstant);
                    // An "output" node always yields two fields: the source bound to dependency 0
                    // and an enable toggle on "en".
                    v.AddBooleanPropertyEditField(enLabel, "en", "0", "1", "Click to Enable", "Click to Disable");
                }
            }
            v.Fit();
            return v;
        }
    }
}
