/*
 * Builds a page of eight logging columns for one cloud device and keeps their history scrolling.
 * begin finds the device's cloud header quantity and takes the eight quantities grouped with it in
 * the hardware list. It then lays out a scaled title image, a title box, a status patch, a config
 * icon and one CloudTableColumn per quantity. Dropping a quantity visual on a column header moves
 * that quantity there as its source. A background thread calls Feed on every column once per
 * "period" milliseconds until a stop flag is set. Sessions store only the device index, and
 * ResumeSession replays begin, which may run once per instance.
 */
using CSharpMath.Atom;
using FolderDialog.App.WinForms;
using GFX;
using GLFW;
using PridaTraCloudNET;
using Jalnonor.Controls;
using Jalnonor.Controls.Quantity;
using Jalnonor.Graphics;
using Jalnonor.Hardware;
using Jalnonor.PridaTraMath;
using Jalnonor.PridaTraMath.Graphing;
using Jalnonor.PridaTraMath.OutputQuantities;
using Jalnonor.PridaTraMath.PhysIntegration;
using Jalnonor.PridaTraMath.Programs;
using Jalnonor.PridaTraMath.Programs.Trig;
using Jalnonor.PridaTraMath.Quantity;
using Jalnonor.Widgets.Graphing;
using Jalnonor.Widgets.Graphing.Plots;
using Jalnonor.Wizard;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using String = Jalnonor.Graphics.DXString;

namespace Jalnonor.Widgets.Cloud
{
    class CloudWidget : DXControl, IPridaTraWidget {
        public PridaTraHW HW;
        /// <summary>
        /// Recomputed on every access by searching the device's quantities for the cloud header
        /// class ID, so it can only be read after begin has set CloudDevice.
        /// </summary>
        public LoggerTerminalQuantity CloudManager => CloudDevice.Quantities.Find(q => q.ClassID == ClassIDs.Defined.CloudHeader);
        PhysInstrumentDevice CloudDevice;

        int titleOffsetX, titleOffsetY;
        const int titleCloudWidth = 390;
        const int titleCloudHeight = 65;
        /// <summary>
        /// Title image width as a fraction of widget width: a 1200 px widget gives a 360 px wide,
        /// 60 px tall image at x = 420.
        /// </summary>
        const float titleWidthPercentage = 0.30f;
        private int offsetX;

        public event EventHandler RequestToRemoveTheWidget;
        public event EventHandler OnStateChanged;
        public WidgetClass ClassID => WidgetClass.CloudSetupWidget;
        /// <summary>
        /// Static so that the instance initializer of distanceX may read it; distanceX = 151 leaves
        /// a 1 px gap between columns.
        /// </summary>
        private static int columnWidth = 150;
        int columnHeight;
        int offsetY = 260;
        int distanceX = columnWidth + 1;

        /// <summary>
        /// Parsed from the header's "period" property and truncated to whole milliseconds for
        /// Thread.Sleep.
        /// </summary>
        double PacketPeriod = 0;

        public List<CloudTableColumn> Table = new List<CloudTableColumn>();
        public List<LoggerTerminalQuantity> CloudQuantities = new List<LoggerTerminalQuantity>();

        public bool IgnoreStateChanges { get; set; } = false;
        private bool beginCalled = false;
        /// <summary>
        /// Volatile because it is written on the UI side and polled by the feed thread.
        /// </summary>
        private volatile bool feedStopped = false;

        public CloudWidget(string name, SharedResources themedResources, PridaTraHW hw, float left, float top, float width, float height) : base(name, themedResources,
            new VisualState(left, top, width, height) { FaceColor = new ThemedColor(themedResources, "background") })
        {
            PridaTraAction.CreateWidget.Register(SharedResources, ClassID, Left, Top, Width, Height);
            this.HW = hw;
        }


        public void begin(PhysInstrumentDevice device)
        {
            // ResumeSession also calls begin, so a given widget is either begun directly or
            // resumed, never both.
            if (beginCalled) throw new Exception("To remove this exception, either correct the general create/resume scheme so that begin() isn't called multiple times confirm that multiple calls to begin() are safe.");
            beginCalled = true;

           
            // Must be set before any read of CloudManager below.
            this.CloudDevice = device;

            // The column loop reads CloudQuantities[0] to [7], so a group with fewer than eight
            // entries makes begin throw partway through building the controls.
            int index = HW.quantities.Qs.ToList().FindIndex((x) => x == CloudManager);
            CloudQuantities = HW.GetGroupedQuantities(index, 8).ToList();

            string title = CloudManager.getPropertyValue("cloud title");
            string status = CloudManager.getPropertyValue("status");
            // Parsed with double.Parse at the end of begin; a value that is not a number throws
            // after the columns have been added.
            string period = CloudManager.getPropertyValue("period");

            // The path is relative, so it resolves against the process working directory.
            System.Drawing.Image2 TitleImage = System.Drawing.Image2.FromFile("visuals\\default\\PhysCloud.png");

            int titleCloudWidthResized = (int) (titleWidthPercentage * Width);
            // Height is one sixth of the resized width, e.g. 360 px wide gives 60 px high.
            int titleCloudHeightResized = (int)((1.0/6.0) * titleCloudWidthResized);
            titleOffsetX = (int)((Width - titleCloudWidthResized) / 2.0f);
            titleOffsetY = 10;

            // The source image is redrawn at the resized size into a new bitmap before it is
            // wrapped as a DXImage.
            System.Drawing.Bitmap2 result = new System.Drawing.Bitmap2(titleCloudWidthResized, titleCloudHeightResized);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(result);
            g.DrawImage(TitleImage, 0, 0, titleCloudWidthResized, titleCloudHeightResized);
            AddDXControl(new RectangularPatch("title image", SharedResources, new VisualState(titleOffsetX, titleOffsetY, titleCloudWidthResized, titleCloudHeightResized) { Image = DXImage.FromImage(result)}));

            bool TrueIfStatusIsActive = status == "active";

            DXTextBoxWrapper titleBox = new DXTextBoxWrapper("cloud title", SharedResources, new PointF(30, 120), new SizeF(230, 40),
                System.Drawing.Color.LightGray, new String(SharedResources, title, 25) , FoldableButton.FoldingStyle.None, 7);
            // Every text change is written straight back to the header quantity's "cloud title"
            // property.
            titleBox.OnTextChanged += (s, e) => {
                CloudManager.setPropertyValue("cloud title", titleBox.Text);
            };
            AddDXControl(titleBox);

            RectangularPatch activeBox = new RectangularPatch("cloud status", SharedResources, new VisualState(30, 170, 230, 40)
            {
                Text = new String(SharedResources, "Status: ", 25),
                Radius = 7,
                FaceColor = System.Drawing.Color.LightGray,
            });
            AddDXControl(activeBox);

            // Added as a child of activeBox, so its position is relative to that patch, not to the
            // widget.
            RectangularPatch statusBox = new RectangularPatch("status", SharedResources, new VisualState(150, 10, 20, 20)
            {
                Radius = -1,
                FaceColor = System.Drawing.Color.Red
            });
            activeBox.AddDXControl(statusBox);

            // Placed 350 px from the right edge of the window, not of the widget.
            CloudConfigIcon sb =
                new CloudConfigIcon("cloud config", SharedResources, new VisualState(SharedResources.WindowSize.Width-350, 120, 250, 50));

            sb.begin(CloudManager);

            AddDXControl(sb);

            // Centres the eight columns, whose total span is 151 * 7 + 150 = 1207 px; a 1400 px
            // widget gives offsetX = 96.
            offsetX = (int)((Width - (distanceX * 7 + columnWidth)) / 2.0f);
            // Reserves 370 px of vertical space; a 900 px high widget gives 530 px columns.
            columnHeight = (int)(Height - 220f - 150f);

            for (int i = 0; i < 8; i++)
            {
                Table.Add(new CloudTableColumn(
                    "col" + (i + 1), SharedResources,
                    new VisualState(distanceX * i + offsetX, offsetY, columnWidth, columnHeight) { Radius = 15 },
                    CloudQuantities[i], HW));

                CloudTableColumn cell = Table[i];

                // The target column is found from the sender drop zone rather than from the loop
                // variable.
                cell.headerDropZone.OnPackageDropped += (s, e) =>
                {
                    if (e.Control != null)
                    {
                        if (e.Control is QuantityVisual)
                        {
                            LoggerTerminalQuantity q = ((QuantityVisual)e.Control).Quantity;
                            int columnIndex = Table.FindIndex((x) => x.headerDropZone == (DropZone)s);
                            if (columnIndex == -1) return;
                            // Removal comes first, so a quantity already feeding another active
                            // column is moved rather than shown twice. A drop on the column
                            // already fed by it is rejected by that column's advertisement
                            // handler.
                            RemoveFromOldColumn(q);
                            AddToNewColumn(q, columnIndex);
                        }
                    }
                };

                AddDXControl(cell);
            }

            PacketPeriod = double.Parse(period);

            // This loop runs until the widget is removed and shifts every column's history
            // once per period. Disabled columns return immediately from Feed.
            new Thread(() => { 
                while(!feedStopped)
                {
                    foreach (CloudTableColumn tableElement in Table) {
                        tableElement.Feed();
                    }
                    // A fractional period is truncated, e.g. 250.7 sleeps 250 ms. A period of 0
                    // makes the loop run with Sleep(0).
                    Thread.Sleep((int)PacketPeriod);
                }
            }) { IsBackground = true }.Start();
        }

        private void AddToNewColumn(LoggerTerminalQuantity q, int index)
        {
            Table[index].AddDependency(q);
        }

        private void RemoveFromOldColumn(LoggerTerminalQuantity q)
        {
            // Matches only active columns whose dependency 0 is q, and clears just the first such
            // column.
            int index = Table.FindIndex((x) => x.Quantity.getDynamicDependency(0) == q && x.Quantity.IsActive);
            if (index == -1) return;
            Table[index].RemoveSource();
        }

        public UIExtension UIExtension { 
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public int UIExtensionSharedQuantityStackUserIndex { 
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public int UIExtensionOutputQuantityUserIndex { 
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public void AddedToPage(WidgetHolder widgetHolder, bool forceDontAddToExtension) { }

        public DXControl AsDXControl() => this;

        public void AttachToExternalUI(UIExtension uiExtension)
        {

        }

        public void FeedData(uint dataID) { }

        /// <summary>
        /// Accepts only the current size, so any other requested height or width is refused.
        /// </summary>
        public bool IsHeightValid(float v)
        {
            return v == Height;
        }

        public bool IsWidthValid(float v)
        {
            return v == Width;
        }

        public void NotifyRemoved() {
            // The feed thread sees this flag only after its current sleep ends, so one more Feed
            // pass may run.
            feedStopped = true;
        }

        public void NotifyTimeStopped() { }

        public void NotifyUserResized() { }

        public void SaveSession(DataSaver data)
        {
            // Only the device position is saved here; the column sources and the title are not
            // written by this method. A device missing from HW.Devices stores -1, and that value
            // makes the indexer throw on resume.
            data.Args["d index"] = HW.Devices.IndexOf(CloudDevice).ToString();
        }

        public void ResumeSession(DataSaver data)
        {
            // Resume needs HW.Devices in the same order as when the session was saved.
            PhysInstrumentDevice d = HW.Devices[int.Parse(data.Args["d index"])];
            begin(d);
        }

        public void NotifyWidgetRemoved()
        {
            feedStopped = true;
        }

        public void OnQuantityRemovedFromHW(LoggerTerminalQuantity q)
        {
            // Removing the header quantity stops the feed thread, because every column depends on
            // that device.
            if (q == CloudManager)
            {
                NotifyWidgetRemoved();
            }
        }

        public void SaveSharedUIQStackUserID(int uIExtensionUserIndex)
        {
            throw new NotImplementedException();
        }

        public int GetSharedUIQStackSaveID()
        {
            throw new NotImplementedException();
        }

        public void SaveOutputQuantittiesUserID(int uIExtensionUserIndex)
        {
            throw new NotImplementedException();
        }

        public int GetOutputQuantitiesSaveID()
        {
            throw new NotImplementedException();
        }

        public void OnDeviceRemovedFromHW(PhysInstrumentDevice d)
        {
        }

        /// <summary>
        /// One column of the table, bound to one cloud slot quantity. Dependency 0 of that quantity
        /// is the source, and the "is logging" property switches recording on and off. The header
        /// shows the source's icon and wrapped title, and the data area shows a fixed-length
        /// history with the newest value at the top.
        /// </summary>
        public class CloudTableColumn : QuantityVisual
        {
            /// <summary>
            /// Number of history rows: column height divided by the data font height, minus two.
            /// </summary>
            int maxRows;
            public static string CloudUsageString = "";

            private RectangularPatch dataControl;
            private DXControl header;
            public DropZone headerDropZone;

            private String defaultString;

            /// <summary>
            /// Changed only by the "is logging" handler, so Feed does nothing until the column is
            /// enabled.
            /// </summary>
            public bool isLogging = false;

            private List<string> data = new List<string>();
            private Icon qicon = null;

            char[] splitChars = new char[] { ' ', '-', '\t' };

            public CloudTableColumn(string name, SharedResources themedResources, VisualState visualState, LoggerTerminalQuantity cloudQuantity, PridaTraHW hw) : base(name, themedResources, cloudQuantity, visualState)
            {

                #region header group
                // Written before the change handler is subscribed, so this reset does not reach
                // isLogging.
                Quantity.setPropertyValue("is logging", "0");

                header = new RectangularPatch("header", themedResources, new VisualState()
                {
                    Width = Width - 6f,
                    Height = 70,
                    Radius = (CurrentVisualState.Radius - 3f),
                    Left = 3f,
                    Top = 3f,
                    FaceColor = themedResources.GetColor("cloud column header")
                }) { ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnLeft, ImageToTextPadding = 6 };

                header.VisualStates.SetupMouseHover(VisualPresets.Levitate);
                header.VisualStates.SetupMouseClick(VisualPresets.Levitate);
                header.Cursor = Cursors.Hand;

                defaultString = new String(SharedResources, "+", 30);

                header.VisualStates.SetText(defaultString);

                // Covers the header's rectangle, so drops land on the header area only.
                headerDropZone = base.AddDropZone("header dropzone", new RectangleF(header.Left, header.Top, header.Width, header.Height));

                headerDropZone.VisualStates.SetRadius(header.CurrentVisualState.Radius);
                headerDropZone.ZOrder = 20;
                headerDropZone.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

                // Rejects a quantity that is already this column's active source and accepts any
                // other quantity visual. Other packages get no response set.
                headerDropZone.OnCheckPackageForAdvertisementRequest += (s, e) => {
                    if (e.Control is QuantityVisual)
                    {
                        if (Quantity.IsActive && Quantity.getDynamicDependency(0) == ((QuantityVisual)e.Control).Quantity) e.Response = DropResult.Reject;
                        else e.Response = DropResult.Accept;
                    }
                };
                headerDropZone.OnDropPreviewRequested += (s, e) =>
                {
                };
                headerDropZone.OnDropPreviewCancel += (s, e) =>
                {
                };

                // Sits 3 px below the header, starting at y = 76, with a height of Height - 53.
                dataControl = new RectangularPatch("data", themedResources, new VisualState()
                {
                    Width = Width - 6f,
                    Height = Height - 53f,
                    Radius = CurrentVisualState.Radius - 3f,
                    Left = 3f,
                    Top = header.Bottom + 3f,
                    FaceColor = themedResources.GetColor("cloud column data"),
                    Text = new String(SharedResources, "", 20)
                }) { ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnRight };

                // Must be computed before FillWithoutData; e.g. a 530 px column with a 20 px font
                // gives 26 - 2 = 24 rows.
                maxRows = (int)(Height / dataControl.CurrentVisualState.Text.DXFont.Height) - 2;

                FillWithoutData();

                #endregion

                #region quantity group

                // One editor is built per column and reused for every header click.
                QuantityVisual editor = Jalnonor.Controls.Quantity.QuantityVisual.BeginEditor(themedResources, this.Quantity, 600, 575);

                editor.AddTitle("Edit");
                editor.AddPropertyEditField("Title", "name");
                // Edits the same dependency slot 0 that drops and AddDependency set.
                QuantitySelector cqSelector = editor.AddDependencyEditField("Source Quantity", 0);
                editor.AddBooleanPropertyEditField("Enabled", "is logging", "0", "1", "Click to Enable", "Click to Disable");

                editor.Fit();

                string start = Quantity.getPropertyValue("is logging");
                CurrentVisualState.Opacity = start == "1" ? 1f : 0.4f;

                // Enabling clears the history so recording starts blank. Disabling keeps the rows
                // but stops Feed from shifting them.
                Quantity.OnPropertyChanged.Subscribe(null, "is logging", (a) =>
                {
                    if (a.NewValue == "1")
                    {
                        isLogging = true;
                        CurrentVisualState.Opacity = 1f;
                        Reset();
                    }
                    else
                    {
                        isLogging = false;
                        CurrentVisualState.Opacity = 0.4f;
                    }
                });

                // A rename refreshes the header; AddQuantityIcon returns early when the title and
                // image are unchanged.
                Quantity.OnPropertyChanged.Subscribe(null, "name", (a) =>
                {
                    LoggerTerminalQuantity q = Quantity.getDynamicDependency(0);
                    AddQuantityIcon(q);
                });

                // Runs for any change to slot 0, from the editor or from AddDependency, clearing
                // the history and activating the column for the new source.
                Quantity.OnDependencyChanged += (index) =>
                {
                    if (index == 0)
                    {
                        LoggerTerminalQuantity q = Quantity.getDynamicDependency(0);
                        Reset();
                        UpdateQtyProperties(q);
                    }
                };

                header.OnClick += (s, e) => {
                    editor.ShowDialog();
                };
                #endregion

                AddDXControl(header);
                AddDXControl(dataControl);
            }

            /// <summary>
            /// Breaks text into lines no wider than width. Text with explicit newlines is split,
            /// and each piece is wrapped recursively and followed by CRLF. Otherwise Explode pieces
            /// are measured and appended greedily. Example at width 100: "Air"(30), " "(5),
            /// "temp-"(50) fit at 85; "sensor"(60) would reach 145, so it starts a new line, giving
            /// "Air temp-\r\nsensor".
            /// </summary>
            string WordWrap(HybridGraphics g, String str, float width)
            {
                if (str.Text.Contains("\n"))
                {
                    StringBuilder result1 = new StringBuilder();

                    var splitted1 = str.Text.Split(new[] {'\n'}).Select(
                        (txt) => new String(SharedResources, "", 10) { Text = txt, Color = str.Color, DXFont = str.DXFont }).ToArray();

                    foreach (String text in splitted1) result1.Append(WordWrap(g, text, width) + "\r\n");

                    return result1.ToString();
                }

                var parts = Explode(str.Text, splitChars)
                    .Select((txt) => new String(SharedResources, "", 10) { Text = txt, Color = str.Color, DXFont = str.DXFont })
                    .ToArray();

                RectangleF[] SizesOfParts = parts.Select((w) => g.MeasureString(w)).ToArray();

                RectangleF sizeOfSpace = g.MeasureString(new String(SharedResources, "", 10) { Text = " ", Color = str.Color, DXFont = str.DXFont });

                var result = new StringBuilder();
                float lineWidth = 0;

                for (int i = 0; i < parts.Length; i++)
                {
                    // An empty line always takes the next piece, even one wider than width;
                    // without this the retry below would repeat forever.
                    if (lineWidth == 0 || lineWidth + SizesOfParts[i].Width <= width)
                    {
                        if (lineWidth == 0)
                            if (result.Length != 0) result.Append("\r\n");

                        result.Append(parts[i]);
                        lineWidth += SizesOfParts[i].Width;
                    }
                    else
                    { // overflow

                        lineWidth = 0;
                        // Retries the same piece on the fresh line.
                        i--;
                    }
                }
                return result.ToString();
            }

            /// <summary>
            /// Splits on splitChars but keeps the separators. Whitespace becomes its own part,
            /// while '-' stays attached to the word before it. For example, "a-b c" gives "a-",
            /// "b", " ", "c"; adjacent separators yield empty words, and an empty string yields one
            /// empty part.
            /// </summary>
            string[] Explode(string str, char[] splitChars)
            {
                List<string> parts = new List<string>();
                int startIndex = 0;
                while (true)
                {
                    int index = str.IndexOfAny(splitChars, startIndex);

                    if (index == -1)
                    {
                        parts.Add(str.Substring(startIndex));
                        return parts.ToArray();
                    }

                    string word = str.Substring(startIndex, index - startIndex);
                    char nextChar = str.Substring(index, 1)[0];

                    if (char.IsWhiteSpace(nextChar))
                    {
                        parts.Add(word);
                        parts.Add(nextChar.ToString());
                    }
                    else
                    {
                        parts.Add(word + nextChar);
                    }

                    startIndex = index + 1;
                }
            }

            /// <summary>
            /// Sets the source and then refreshes directly, so the OnDependencyChanged handler may
            /// repeat the same reset and update.
            /// </summary>
            public void AddDependency(LoggerTerminalQuantity q) {
                Quantity.setDependency(0, q);
                Reset();
                UpdateQtyProperties(q);
            }

            public void UpdateQtyProperties(LoggerTerminalQuantity q) {
                // Marks the slot active, which the drop rejection test and RemoveFromOldColumn
                // both check.
                Quantity.ActivateFor(this);
                AddQuantityIcon(q);
            }

            public void AddQuantityIcon(LoggerTerminalQuantity q)
            {
                if (q == null) return;
                // Skips rebuilding when the same title is shown with the image already on the
                // header.
                if (qicon != null && qicon.iconText.Text == (string)q.Title && qicon.image == header.CurrentVisualState.Image) return;

                Quantity.setPropertyValue("name", (string)q.Title);

                qicon = new Icon((string)q.Title, q.ClassID.ToString(), SharedResources, 20);

                // Wraps to half the header width minus 3 px, because the image sits to the left of
                // the text.
                qicon.iconText.Text = WordWrap(HybridGraphics.DummyGraphics(), qicon.iconText, header.Width / 2f - 3f);

                header.VisualStates.SetText(qicon.iconText);
                header.VisualStates.SetImage(qicon.image);
            }

            public void RemoveSource()
            {
                // Replaces slot 0 with 0f and deactivates the slot, so RemoveFromOldColumn no
                // longer matches this column.
                Quantity.setDependency(0, 0f);
                Quantity.DeactivateFor(this);

                Reset();
                ResetQuantityIcon();
            }

            public void ResetQuantityIcon()
            {
                if (qicon != null)
                {
                    header.VisualStates.SetText(defaultString);
                    header.VisualStates.SetImage(null);
                    qicon = null;
                }
            }

            /// <summary>
            /// Called on the feed thread once per period. An enabled column without an active
            /// source still pushes a blank row, so its history keeps scrolling in step with the
            /// others.
            /// </summary>
            public void Feed()
            {
                if (!isLogging) return;

                if (Quantity.IsActive) {

                    string newestValueSent = Quantity.getPropertyValue("last value sent");

                    UpdateData(newestValueSent);
                }
                else UpdateData(" ");

                // Rows are joined top-down, so the newest value appears first.
                dataControl.CurrentVisualState.Text.Text = string.Join("\n", data);
            }

            public void Reset()
            {
                FillWithoutData();
            }

            private void FillWithoutData()
            {
                // maxRows of zero gives an empty list, and a negative value makes
                // Enumerable.Repeat throw.
                data = Enumerable.Repeat(" ", maxRows).ToList();
            }

            private void UpdateData(string f)
            {
                // Shifts from the end so that each row is read before it is overwritten, dropping
                // the oldest: [a, b, c] with f becomes [f, a, b].
                for (int i = data.Count - 1; i > 0; i--) data[i] = data[i - 1];
                data[0] = f;
            }

            #region Icons
            /// <summary>
            /// Pairs the title text with the themed image looked up under "q_icon_" plus the
            /// quantity's class ID.
            /// </summary>
            private class Icon
            {
                public String iconText;
                public DXImage image;
                public Icon(string qtitle, string classid, SharedResources themedResources, int textsize = 10)
                {
                    iconText = new String(themedResources, qtitle, textsize);
                    image = themedResources.GetDXImage("q_icon_" + classid, null);
                }
            }
            #endregion
        }
    }
}
