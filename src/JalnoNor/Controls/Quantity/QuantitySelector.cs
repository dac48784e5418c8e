/*
 * Shows and edits one dependency slot of a logger quantity, either as a typed constant or as a
 * link to another quantity picked from a dropdown. The constructor builds a dropdown with widget
 * icons on the left and a scrolling quantity menu on the right. It hooks OnDependencyChanged so
 * the selector's face is rebuilt to match the slot's current type, and hooks the hardware's
 * quantity added and removed events so the menu follows the quantities the logger holds. Clicking
 * the face opens or closes the dropdown through DynamicQIcon_OnClick. Picking a menu entry or a
 * widget, typing a constant, or a mouse-up on the selector all end in setDependency on the edited
 * quantity.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using System.Drawing;
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using JalnoNor.Forms;
using JalnoNor.Widgets;

namespace JalnoNor.Controls.Quantity;

/// <summary>
/// The selector itself is the collapsed face. The dropdown is a separate patch that is only
/// inserted into the parent's controls when it opens, so it can reach outside the selector's
/// bounds.
/// </summary>
public class QuantitySelector : RectangularPatch
{
    /// <summary>
    /// A 350 by 350 panel holding the widget column and the quantity menu. It is created fully
    /// transparent and is faded in or out by the click handlers.
    /// </summary>
    RectangularPatch DropDownContainer;
    /// <summary>
    /// Holds one QuantityVisual per offered quantity. It is searched by Quantity reference both to
    /// skip duplicates and to find the entry to drop on removal.
    /// </summary>
    DXScrollingContainer DropDownMenu;
    ClassIDs filterClassIDs;

    /// <summary>
    /// Which slot of Quantity this selector edits. It is fixed after construction, so it equals the
    /// constructor's dependencyIndex parameter that several handlers read directly.
    /// </summary>
    public int DependencyIndex { get; private set; }
    public bool AllowConstants { get; private set; }
    public LoggerTerminalQuantity Quantity { get; private set; }
    /// <summary>
    /// Every hardware quantity offered to this selector except Quantity itself, in arrival order.
    /// This includes quantities filtered out of the menu or still waiting for a visual.
    /// </summary>
    public List<LoggerTerminalQuantity> QuantityList { get; private set; }

    /// <summary>
    /// Editor used while the slot is constant. Its text is parsed to a float on each change and
    /// written into the slot.
    /// </summary>
    DXTextBoxWrapper constEditorTB;

    /// <summary>
    /// Editor-row form: a selector 30 high for dependency dependencyIndex of Quantity.
    /// filterEmptyQuantityOut limits the menu to one class id (Unknown lists every quantity).
    /// </summary>
    public QuantitySelector(string seed, SharedResources themedResources, float x, float y, float width, LoggerTerminalQuantity Quantity,
        int dependencyIndex = 0, bool canBeConstant = true, ClassIDs.Defined filterEmptyQuantityOut = ClassIDs.Defined.Unknown)
        : this(seed, themedResources, Quantity, filterEmptyQuantityOut, dependencyIndex, x, y, width, 30, canBeConstant)
    {
    }

    public QuantitySelector(string seed, SharedResources themedResources, LoggerTerminalQuantity Quantity, ClassIDs.Defined filterQuantitites, int dependencyIndex,
        float x, float y, float width, float height, bool canBeConstant = true) : base(seed, themedResources, new VisualState()
    {
        Width = width,
        Height = height,
        Radius = -1,
    })
    {
        // Hover and click use the Levitate preset so the face reacts to the pointer as a button.
        VisualStates.SetupMouseHover(VisualPresets.Levitate, themedResources);
        VisualStates.SetupMouseClick(VisualPresets.Levitate, themedResources);
        VisualStates.SetLocation(x, y);

        this.Quantity = Quantity;
        QuantityList = [];
        filterClassIDs = filterQuantitites;
        DependencyIndex = dependencyIndex;

        // canBeConstant false, or an index of -1, turns off constants: the type button shows no
        // text and no widget icons are created.
        AllowConstants = canBeConstant && dependencyIndex != -1;

        // Opacity 0 makes the panel start invisible. DynamicQIcon_OnClick adds it to the parent
        // and fades it in.
        DropDownContainer = new RectangularPatch("Dropdown Container", SharedResources, new VisualState()
        {
            FaceColor = Color.White,
            BorderColor = Color.Black,
            BorderThickness = 2,
            Width = 350,
            Height = 350,
            Radius = 5,
            Opacity = 0,
        });

        // Same size as the container. It splits into a 100-wide widget column and a 250-wide menu
        // column.
        var layout1 = new RectangularPatch("Layout 1", SharedResources, new VisualState()
        {
            Width = DropDownContainer.Width,
            Height = DropDownContainer.Height,
            Radius = -1
        });
        DropDownContainer.AddDXControl(layout1);


        // bw is the unfolded width of the type button; folded, it is a square stub that unfolds
        // to the left, keeping its right edge.
        float bw = 180;
        // Label names the mode the slot would switch to. Without constants it has no text.
        var typeB = new FoldableButton("Type Button", SharedResources, new PointF(0, 0), new SizeF(bw, 25), Color.DodgerBlue,
            new DXString(SharedResources, AllowConstants ? "Make Dynamic" : "", 18), FoldableButton.FoldingStyle.FoldToRight, -1);
        typeB.VisualStates.MouseHoverState.FaceColor = Color.DeepSkyBlue;

        // Offset so the button's left edge sits 120 left of the selector and 3 above its top.
        typeB.VisualStates.SetLocation(-120, -3);

        {
            {
                // Left column of the dropdown, 100 wide and 350 high, holding the widget icons.
                var visualSelect = new RectangularPatch("Visual Select Seciton", SharedResources, new VisualState()
                {
                    Width = 100,
                    Height = layout1.Height,
                    FaceColor = Color.DeepSkyBlue,
                    Radius = -1
                });
                layout1.AddDXControl(visualSelect);


                var wIcons = new RectangularPatch("layer 0", SharedResources, new VisualState()
                {
                    Width = visualSelect.Width,
                    Height = visualSelect.Height
                });
                visualSelect.AddDXControl(wIcons);

                {
                    // The widget icons are stacked top to bottom in wIcons2, which is then centred
                    // in wIcons.
                    var wIcons2 = new RectangularPatch("layer 0", SharedResources, new VisualState() { Width = 50 });

                    {
                        // Builds one 50 by 50 icon from the image named q_icon_ plus the seed and
                        // stacks it under the previous one. On click it closes the dropdown and
                        // hands MainForm a factory. Whenever MainForm runs that factory, it builds
                        // the widget, starts it, titles the widget's quantity after Quantity,
                        // registers it in quantitiesHolder and links this slot to it.
                        void AddIcon(string iconSeed, Func<UserControlledQuantityDXControl> maker)
                        {
                            RectangularPatch wi = new RectangularPatch(
                                $"widget icon {iconSeed}",
                                SharedResources,
                                new VisualState()
                                {
                                    Width = 50,
                                    Height = 50,
                                    Radius = 5,
                                    Image = SharedResources.GetDXImage($"q_icon_{iconSeed}")
                                }
                            );
                            wi.Cursor = Cursors.Hand;
                            // Each icon overlaps the one above by 15, so tops run 0, 35, 70, 105,
                            // 140 for five icons.
                            wi.VisualStates.SetTop(wIcons2.DXControls.Count == 0 ? 0 : wIcons2.DXControls.Last().Bottom - 15);
                            wi.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
                            wi.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);

                            // The factory closes over maker, so each icon produces its own widget
                            // type only when invoked.
                            wi.OnClick += delegate (object? s, MouseEventArgs e)
                            {
                                DropDownContainer.FadeOut(300);
                                ((MainForm)ParentForm!).AddSelectedWidget(iconSeed, () =>
                                {
                                    UserControlledQuantityDXControl h = maker.Invoke();
                                    h.begin(null);

                                    h.TargetQuantity.Title = MultilingualText.Parse(SharedResources, Quantity.TitleForUI);

                                    ((MainForm)ParentForm!).quantitiesHolder.AddQuantity(h.TargetQuantity);
                                    // Passing a quantity makes the slot dynamic on the new
                                    // widget's quantity, so OnDepChange shows that quantity's
                                    // icon.
                                    Quantity.setDependency(DependencyIndex, h.TargetQuantity);

                                    return h;
                                });
                            };

                            wIcons2.AddDXControl(wi);
                        }

                        // Widgets exist only when constants are allowed. Otherwise wIcons2 gets no
                        // children and its height becomes 0.
                        if (AllowConstants)
                        {
                            AddIcon("horizontal_slider", () => new HorizontalSlider("quick horizontal slider", SharedResources, Quantity.HW, 0, 0, 300, 75));
                            AddIcon("vertical_slider", () => new VerticalSlider("quick vertical slider", SharedResources, Quantity.HW, 0, 0, 75, 300));
                            AddIcon("toggle", () => new ToggleSwitch("quick toggle switch", SharedResources, Quantity.HW, 0, 0, 350, 80));
                            AddIcon("push_button", () => new PushButton("quick push button", SharedResources, Quantity.HW, 0, 0, 350, 30));
                            AddIcon("textfield", () => new ManualTextEntryWidget("quick manual text entry widget", SharedResources, Quantity.HW, 0, 0, 350, 60));
                        }
                    }

                    // Height is the last icon's bottom: with five icons it is 140 + 50 = 190, so
                    // centring in the 100 by 350 column places the stack at left 25 and top 80.
                    wIcons2.VisualStates.SetHeight(wIcons2.DXControls.Count == 0 ? 0 : wIcons2.DXControls.Last().Bottom);
                    wIcons.AddDXControl(wIcons2);
                    wIcons.CenterAllignCentersVertically(wIcons2);
                    wIcons.CenterAllignCentersHorizontally(wIcons2);
                }

                {
                    // The rest of the dropdown, right of the widget icons, holds the quantity
                    // menu: one entry per row, 5 apart, inset by 5 on every side.
                    var _a = new RectangularPatch("layer 1", SharedResources, new VisualState()
                    {
                        Left = visualSelect.Width,
                        Width = layout1.Width - visualSelect.Width,
                        Height = layout1.Height
                    });

                    // The menu column is 350 - 100 = 250 wide, so the inset menu is 240 by 340,
                    // with entries 5 apart.
                    DropDownMenu = new DXScrollingContainer("Dropdown Menu", SharedResources, new VisualState()
                    {
                        Left = 5,
                        Top = 5,
                        Width = _a.Width - 10,
                        Height = _a.Height - 10,
                        FaceColor = Color.White
                    }, Orientation.Vertical, 5);
                    _a.AddDXControl(DropDownMenu);

                    layout1.AddDXControl(_a);
                }
            }

            // Starting face, replaced by OnDepChange. It is a local captured and reassigned by
            // that function, so every branch works on whichever icon is current.
            DXControl dynamicQIcon = new RectangularPatch("click to select", SharedResources, new VisualState()
            {
                FaceColor = Color.DodgerBlue,
                BorderColor = Color.Black,
                BorderThickness = 2,
                Radius = -1,
                Text = new DXString(SharedResources, "Click to select", 22),
            })
            {
                ImageAllignment = ContentAllignment.Center_ImageOnBottom,
            };

            // Same width as the type button's unfolded width, 180, and 20 high.
            constEditorTB = new DXTextBoxWrapper("constant", SharedResources, new VisualState()
            {
                Width = bw,
                Height = 20,
                FaceColor = Color.White,
                Text = new DXString(SharedResources, "0", 18)
            });
            // The constant editor sits at the left of the selector, where "Click to select" goes,
            // centred in its height.
            constEditorTB.VisualStates.SetLocation(0, HalfHeight - constEditorTB.HalfHeight, true);

            // Rebuilds the face for the slot's current type and ignores changes to other indices.
            // It detaches itself at the start and reattaches at the end, so any dependency change
            // raised while it rebuilds, such as the text write in the constant branch, does not
            // call it again midway.
            void OnDepChange(int ind)
            {
                if (ind != DependencyIndex)
                    return;

                Quantity.OnDependencyChanged -= OnDepChange;

                // With constants allowed, the constant type keeps only the text box as a child and
                // any other type keeps only the icon, and the button is labelled with the opposite
                // mode.
                if (AllowConstants)
                {
                    if (Quantity.GetDependencyType(DependencyIndex) == LoggerTerminalQuantity.DependencyType.Constant)
                    {
                        typeB.VisualStates.SetText("Make Dynamic");
                        if (DXControls.Contains(dynamicQIcon))
                            RemoveDXControl(dynamicQIcon);

                        if (AllowConstants)
                            AddDXControl(constEditorTB);
                    }
                    else
                    {
                        typeB.VisualStates.SetText("Make Constant");

                        if (DXControls.Contains(constEditorTB))
                            RemoveDXControl(constEditorTB);

                        AddDXControl(dynamicQIcon);
                    }

                    typeB.VisualStates.NormalVisualState.Text = new DXString(SharedResources, "", 18);
                    typeB.VisualStates.CurrentVisualState.Text = new DXString(SharedResources, "", 18);
                }

                // Dynamic: the face becomes the linked quantity's list icon. If that quantity has
                // no real visual generator, one is created for the icon only and is not stored on
                // the quantity.
                if (Quantity.GetDependencyType(DependencyIndex) == LoggerTerminalQuantity.DependencyType.Dynamic)
                {
                    if (dynamicQIcon != null)
                        RemoveDXControl(dynamicQIcon);

                    LoggerTerminalQuantity q = Quantity.getDynamicDependency(DependencyIndex);
                    QuantityVisualGenerator Visual = q.Visual!;
                    if (q.Visual is NullQuantityVisualGenerator || q.Visual == null)
                    {
                        Visual = QuantityVisualGenerator.Create(themedResources, q);
                    }

                    dynamicQIcon = Visual.MakeListItemIcon()!;
                    AddDXControl(dynamicQIcon);

                    // Removing and then appending typeB puts it last in the child list, so it
                    // draws above the icon just added.
                    if (AllowConstants)
                    {
                        RemoveDXControl(typeB);
                        DXControls.Add(typeB);
                    }

                    dynamicQIcon.FadeIn(200);
                    constEditorTB.FadeOut(200);

                    // Detaching before attaching keeps the handler attached once even if the same
                    // icon object comes through here again.
                    dynamicQIcon.OnClick -= DynamicQIcon_OnClick;
                    dynamicQIcon.OnClick += DynamicQIcon_OnClick;
                }
                else if (Quantity.GetDependencyType(DependencyIndex) == LoggerTerminalQuantity.DependencyType.Constant)
                {
                    // Constant: the editor is shown with the stored value. The icon only fades and
                    // stays a child.
                    if (AllowConstants)
                    {
                        dynamicQIcon?.FadeOut(200);

                        constEditorTB.Text = Quantity.getConstantDependency(dependencyIndex).ToString();
                        constEditorTB.FadeIn(200);
                    }
                }
                else
                {
                    if (dynamicQIcon != null)
                        RemoveDXControl(dynamicQIcon);

                    dynamicQIcon = new RectangularPatch("click to select", SharedResources, new VisualState()
                    {
                        Width = Width - bw - 10,
                        Height = Height,
                        Text = new DXString(SharedResources, "Click to select", 22),
                        Radius = -1,
                        FaceColor = Color.White
                    }
                    )
                    {
                        ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                        ImageToTextPadding = 20,
                    };

                    AddDXControl(dynamicQIcon);

                    if (AllowConstants)
                    {
                        RemoveDXControl(typeB);
                        DXControls.Add(typeB);
                    }

                    dynamicQIcon.VisualStates.SetupMouseHover(VisualPresets.Levitate);
                    dynamicQIcon.VisualStates.SetupMouseClick(VisualPresets.Levitate);

                    dynamicQIcon.OnClick -= DynamicQIcon_OnClick;
                    dynamicQIcon.OnClick += DynamicQIcon_OnClick;
                }

                Quantity.OnDependencyChanged += OnDepChange;
            }

            // Called once right away so the face matches the slot before any change arrives. The
            // text handler below is attached afterwards, so this first text write does not reach
            // setDependency.
            Quantity.OnDependencyChanged += OnDepChange;
            OnDepChange(dependencyIndex);
        }

        // Text that does not parse as a float under the current culture, for example "abc", resets
        // the box to "0" and stores 0. Valid text stores its value.
        constEditorTB.OnTextChanged += delegate {
            float val = 0f;

            try
            {
                val = float.Parse(constEditorTB.Text);
            }
            catch
            {
                constEditorTB.Text = "0";
            }

            Quantity.setDependency(dependencyIndex, val);
        };

        // Offers q to the menu once q has a real visual. While its visual is null or a
        // NullQuantityVisualGenerator, it waits for OnVisualChanged and tries again.
        void AddQuantity(LoggerTerminalQuantity q)
        {
            void OnVisualChanged(object? sender, EventArgs ee) => AddQuantity(q);

            if (q.Visual == null)
            {
                q.OnVisualChanged += OnVisualChanged;
            }
            else if (q.Visual is NullQuantityVisualGenerator)
            {
                q.OnVisualChanged += OnVisualChanged;
            }
            else
            {
                q.OnVisualChanged -= OnVisualChanged;
                // With a filter other than Unknown, only quantities of that exact class id get an
                // entry.
                if (filterQuantitites != ClassIDs.Defined.Unknown)
                    if (q.ClassID.ID != filterQuantitites)
                        return;

                QuantityVisual v = q.Visual.MakeListItemIcon()!;

                if (v == null) 
                    return;

                // Keeps at most one entry per quantity, since visual changes can bring the same
                // quantity back here.
                if (DropDownMenu.Items.ToList().FindAll(c => c is QuantityVisual).Select(c => (QuantityVisual)c).ToList().Find(qv => qv.Quantity == q) != null)
                    return;

                // Redraws the hovered entry above its neighbours.
                v.OnMouseEnter += delegate (object? s, MouseEventArgs e) { v.BringOnTop(); };
                // Choosing an entry closes the dropdown and makes the slot dynamic on that entry's
                // quantity.
                v.OnClick += delegate (object? s, MouseEventArgs e)
                {
                    DropDownContainer.FadeOut(300);
                    Quantity.setDependency(dependencyIndex, v.Quantity);
                };

                DropDownMenu.AddItem(v);
            }
        }

        // Runs for each quantity the hardware reports. Every one is appended to QuantityList, even
        // when the menu later skips it.
        JalnoNor.Hardware.PhysLoggerHW.QuantityChangeEventHandler QuantityAdded = (q) =>
        {
            if (q == this.Quantity) return; //Prevent Infinite Loops

            QuantityList.Add(q);

            AddQuantity(q);
        };
        // The logger announces the quantities it makes; those it already holds are offered first.
        foreach (var existing in Quantity.HW.quantities.Qs.ToList())
            QuantityAdded(existing);
        // The list of quantities already held is copied before the loop, and the handler is
        // attached only after it finishes.
        Quantity.HW.OnHWQuantityAdded += QuantityAdded;

        // Drops the menu entry for a removed quantity if there is one. QuantityList keeps it.
        JalnoNor.Hardware.PhysLoggerHW.QuantityChangeEventHandler QuantityRemoved = delegate (LoggerTerminalQuantity q)
        {
            if (q == this.Quantity) return; //Prevent Infinite Loops

            var qv = DropDownMenu.Items.ToList().FindAll(c => c is QuantityVisual).Select(c => (QuantityVisual)c).ToList().Find(qv => qv.Quantity == q);

            if (qv == null)
                return;

            DropDownMenu.RemoveItem(qv);
        };
        Quantity.HW.OnHWQuantityRemoved += QuantityRemoved;

        // Flips the slot's type on mouse-up: a constant becomes a null quantity link, and anything
        // else becomes the constant 0.
        OnMouseUp += delegate (object? s, MouseEventArgs e)
        {
            if (Quantity.GetDependencyType(DependencyIndex) == LoggerTerminalQuantity.DependencyType.Constant)
                Quantity.setDependency(dependencyIndex, (LoggerQuantity)null);
            else
                Quantity.setDependency(dependencyIndex, 0f);
        };
    }

    /// <summary>
    /// Toggles the dropdown. When it opens, it is moved to the end of the parent's controls so it
    /// draws on top, and placed under this selector's bottom-left corner, or above its top-left
    /// corner when below it would run past the form's bottom edge.
    /// </summary>
    private void DynamicQIcon_OnClick(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (DropDownContainer.IsVisible())
        {
            DropDownContainer.FadeOut(300);
        }
        else
        {
            // Removing before adding guarantees exactly one copy, placed last in the parent's
            // list.
            if (Parent.DXControls.Contains(DropDownContainer))
                Parent.RemoveDXControl(DropDownContainer);

            Parent.AddDXControl(DropDownContainer);
            // Example: a selector whose bottom is 600 on the top parent, in an 800-high form,
            // needs 600 + 350 = 950 > 800, so the dropdown goes to Top - 350.
            DropDownContainer.VisualStates.SetLocation(Left, BoundsOnTopParent.Bottom + DropDownContainer.Height > ParentForm.Height ? Top - DropDownContainer.Height : Bottom);
            DropDownContainer.FadeIn(500);

            // Moves the pointer to 2 below the dropdown's top edge at the same x. With a
            // right-to-left language, x is mirrored to the form width minus x.
            if (SharedResources.SelectedLanguage.IsRTL)
                Cursor.Position = new Point(SharedResources.ParentForm.Width - (int)MousePosition.X, (int)(DropDownContainer.BoundsOnTopParent.Y + 2));
            else
                Cursor.Position = new Point((int)MousePosition.X, (int)(DropDownContainer.BoundsOnTopParent.Y + 2));
        }
    }
}
