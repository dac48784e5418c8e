/*
 * Builds a quantities menu, a vertical-tabs dialog, and shows it. The menu has four tabs:
 * arithmetic, signal generators, advanced and widgets. The menu is created on the first call,
 * stored in the QMenu field and reused by every later call. Each item on the first three tabs
 * follows the same steps. It creates a quantity of one class ID through HW, gives its visual
 * default settings and adds it to quantitiesHolder. It then closes the menu and forwards a click
 * to the control that quantitiesHolder returned. Each widget item passes a factory lambda to
 * MakeWidgetEntry together with the widgets tab and the menu.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using JalnoNor.Widgets.Cloud;
using JalnoNor.Widgets.ManualQuantityValue;
using JalnoNor.Widgets.Plotting;

namespace JalnoNor.Forms;

public partial class MainForm : DXForm
{
    /// <summary>
    /// The parameters match a mouse event handler, but neither the sender nor the event args are
    /// read anywhere in the method.
    /// </summary>
    internal void ShowChoosePlotsMenu(object s, MouseEventArgs e)
    {
        // Every patch in Dialogs is asked to close before the quantities menu is built or shown.
        foreach ( RectangularPatch d in Dialogs )
            d.CloseDialog();

        // Tabs, items and click handlers are created only while QMenu is null. Later calls go
        // straight to ShowDialog at the end, so each handler stays registered once however many
        // times the menu is opened.
        if (QMenu == null)
        {
            QMenu = new DXVerticalTabsControl( "quantities menu", 
                                               SharedResources, 
                                               0, 0, 
                                               850, 600, 
                                               250 );
            // Each AddTab result is cast to DXScrollingContainer, so the cast throws if AddTab
            // returns another control type. Each tab gets its own label and colour.
            DXScrollingContainer arithTab =
                (DXScrollingContainer)QMenu.AddTab(new DXString( SharedResources, "arithmetic", 26, true),
                null,Color.FromArgb( 166, 195, 137 ), true);string arthListName = SharedResources.GetDXText("arithmetic").ActiveString;
            DXScrollingContainer genTab =
                (DXScrollingContainer)QMenu.AddTab(new DXString( SharedResources, "signal generators", 26, true),
                                       null,Color.FromArgb( 163, 200, 200 ), true);
            DXScrollingContainer advTab =
                (DXScrollingContainer)QMenu.AddTab(new DXString( SharedResources, "advanced", 26, true),
                null,Color.FromArgb( 213, 180, 180 ), true);
            DXScrollingContainer widgetsTab =
                (DXScrollingContainer)QMenu.AddTab(new DXString( SharedResources, "widgets", 26, true),
                                       null,Color.FromArgb( 160, 140, 200 ), true);
            //--------------------------- Arithmetic ---------------------------
            arithTab.AddItem( QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.BAND) )
                .OnClick += (_, _) =>
            {
                // Passing false is common to every quantity item in this menu. Visual defaults are
                // set before the quantity is handed to quantitiesHolder, which returns the control
                // that is clicked afterwards.
                LoggerTerminalQuantity quant =HW.MakeNewQuantity( ClassIDs.Defined.BAND, false);
                quant.Visual.SetDefaults();
                DXControl adder = quantitiesHolder.AddQuantity(quant);
                // The menu is closed before the click is forwarded, so whatever the new control
                // opens in response to that click appears without the menu still open.
                QMenu.CloseDialog(false);
                
                // Sends the new control a click with this form as sender and null event args, as
                // if the user had clicked it.
                adder.NotifyClick(this,null);
            };
            arithTab.AddItem( QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.BOR) )
                .OnClick += (_, _) =>
            {
                // Same sequence as the BAND item, with only the class ID changed.
                LoggerTerminalQuantity quant =HW.MakeNewQuantity( ClassIDs.Defined.BOR, false);
                quant.Visual.SetDefaults();
                DXControl adder = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);
                
                adder.NotifyClick(this,null);
            };
            arithTab.AddItem( QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.BXOR) )
                .OnClick += (_, _) =>
            {
                // Same sequence as the BAND item, with only the class ID changed.
                LoggerTerminalQuantity quant =HW.MakeNewQuantity( ClassIDs.Defined.BXOR, false);
                quant.Visual.SetDefaults();
                DXControl adder = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);
                
                adder.NotifyClick(this,null);
            };
            arithTab.AddItem( QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.BNOT)).OnClick += 
                (_, _) =>
                {
                    LoggerTerminalQuantity quant =HW.MakeNewQuantity( ClassIDs.Defined.BNOT, false);
                    quant.Visual.SetDefaults();
                    DXControl adder = quantitiesHolder.AddQuantity(quant);
                    // The BNOT entry is the only item in the menu that calls setDependency, and it
                    // does so after AddQuantity has returned and before the menu closes.
                    quant.setDependency(1,(1));
                    QMenu.CloseDialog(false);
                    
                    adder.NotifyClick(this,null);
                };
            arithTab.AddItem( QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.add)).OnClick += 
                (_, _) =>
            {
                // Same create, default, add, close and click sequence, for the add class ID.
                LoggerTerminalQuantity quant =HW.MakeNewQuantity( ClassIDs.Defined.add, false);
                quant.Visual.SetDefaults();
                DXControl adder = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);
                
                adder.NotifyClick(this,null);
            };
            arithTab.AddItem( QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.SUB ))
                .OnClick += (_, _) =>
            {
                // Same sequence for SUB. The advanced tab further down also offers SUB and PROD,
                // and both entries run identical steps.
                LoggerTerminalQuantity quant = HW.MakeNewQuantity( ClassIDs.Defined.SUB, false);
                quant.Visual.SetDefaults();
                DXControl adder = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);
                
                adder.NotifyClick(this,null);
            };   
            arithTab.AddItem( QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.PROD ))
                .OnClick += (_, _) =>
            {
                // Same sequence for PROD.
                LoggerTerminalQuantity quant = HW.MakeNewQuantity( ClassIDs.Defined.PROD, false);
                quant.Visual.SetDefaults();
                DXControl adder = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);
                
                adder.NotifyClick(this,null);
            };
            arithTab.AddItem( QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.QUOTIENT ))
                .OnClick += (_, _) =>
            {
                // Same sequence for QUOTIENT.
                LoggerTerminalQuantity quant = HW.MakeNewQuantity( ClassIDs.Defined.QUOTIENT, false);
                quant.Visual.SetDefaults();
                DXControl adder = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);
                
                adder.NotifyClick(this,null);
            };
            arithTab.AddItem( QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.POWER ))
                .OnClick += (_, _) =>
            {
                // Same sequence for POWER, the last arithmetic entry.
                LoggerTerminalQuantity quant = HW.MakeNewQuantity( ClassIDs.Defined.POWER, false);
                quant.Visual.SetDefaults();
                DXControl adder = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);
                
                adder.NotifyClick(this,null);
            };
            //-------------------------------------------------

            //-------------------------- Generators -----------------------------

            genTab.AddItem(QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.genSin))
                .OnClick += (_, _) =>
            {
                // Generator items repeat the arithmetic sequence exactly; only the class ID and
                // the local name of the returned control differ.
                LoggerTerminalQuantity quant =
                    HW.MakeNewQuantity( ClassIDs.Defined.genSin, false);
                quant.Visual.SetDefaults();
                DXControl gener = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);

                gener.NotifyClick(this, null);
            };
             genTab.AddItem(QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.genTri))
            .OnClick += (_, _) =>
            {
                LoggerTerminalQuantity quant =
                    HW.MakeNewQuantity( ClassIDs.Defined.genTri, false);
                // Same sequence for the triangle generator class ID.
                quant.Visual.SetDefaults();
                DXControl gener = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);

                gener.NotifyClick(this, null);
            };
            genTab.AddItem(QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.genSquare))
                .OnClick += (_, _) =>
            {
                LoggerTerminalQuantity quant =
                    HW.MakeNewQuantity( ClassIDs.Defined.genSquare, false);
                // Same sequence for the square generator class ID.
                quant.Visual.SetDefaults();
                DXControl gener = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);

                gener.NotifyClick(this, null);
            };
            genTab.AddItem(QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.genSawtooth))
                .OnClick += (_, _) =>
            {
                LoggerTerminalQuantity quant =
                    HW.MakeNewQuantity( ClassIDs.Defined.genSawtooth, false);
                // Same sequence for the sawtooth generator class ID.
                quant.Visual.SetDefaults();
                DXControl gener = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);

                gener.NotifyClick(this, null);
            };
            //========================================================================



            //--------------------------- Advenced -----------------------------

             advTab.AddItem(QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.ALTERNATOR))
                .OnClick += (_, _) =>
            {
                // Advanced items use the same sequence as the arithmetic items, keeping the
                // returned control in a local named adv.
                LoggerTerminalQuantity quant =
                    HW.MakeNewQuantity( ClassIDs.Defined.ALTERNATOR, false);
                quant.Visual.SetDefaults();
                DXControl adv = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);

                adv.NotifyClick(this, null);
            };
             advTab.AddItem(QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.SAMPLE_AND_HOLD))
                .OnClick += (_, _) =>
            {
                LoggerTerminalQuantity quant =
                    HW.MakeNewQuantity( ClassIDs.Defined.SAMPLE_AND_HOLD, false);
                // Same sequence for SAMPLE_AND_HOLD.
                quant.Visual.SetDefaults();
                DXControl adv = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);

                adv.NotifyClick(this, null);
            };
             advTab.AddItem(QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.SUB))
                .OnClick += (_, _) =>
            {
                // This builds exactly the same quantity as the SUB item on the arithmetic tab.
                LoggerTerminalQuantity quant =
                    HW.MakeNewQuantity( ClassIDs.Defined.SUB, false);
                quant.Visual.SetDefaults();
                DXControl adv = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);

                adv.NotifyClick(this, null);
            };
             advTab.AddItem(QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.PROD))
                .OnClick += (_, _) =>
            {
                // This builds exactly the same quantity as the PROD item on the arithmetic tab.
                LoggerTerminalQuantity quant =
                    HW.MakeNewQuantity( ClassIDs.Defined.PROD, false);
                quant.Visual.SetDefaults();
                DXControl adv = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);

                adv.NotifyClick(this, null);
            };
             advTab.AddItem(QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.EQUALS))
                .OnClick += (_, _) =>
            {
                // Same sequence for EQUALS.
                LoggerTerminalQuantity quant =
                    HW.MakeNewQuantity( ClassIDs.Defined.EQUALS, false);
                quant.Visual.SetDefaults();
                DXControl adv = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);

                adv.NotifyClick(this, null);
            };
             advTab.AddItem(QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.CLOG))
                .OnClick += (_, _) =>
            {
                LoggerTerminalQuantity quant =
                    HW.MakeNewQuantity( ClassIDs.Defined.CLOG, false);
                // Same sequence for CLOG.
                quant.Visual.SetDefaults();
                DXControl adv = quantitiesHolder.AddQuantity(quant);
                QMenu.CloseDialog(false);

                adv.NotifyClick(this, null);
            };
             advTab.AddItem(QuantityVisualGenerator.CreateMenuPreview(SharedResources, ClassIDs.Defined.BOOLSWITCH)).OnClick += (_, _) =>
             {
                 // Same sequence for BOOLSWITCH, the last item on the advanced tab.
                 LoggerTerminalQuantity quant = HW.MakeNewQuantity(ClassIDs.Defined.BOOLSWITCH, false);
                 quant.Visual.SetDefaults();
                 DXControl adv = quantitiesHolder.AddQuantity(quant);
                 QMenu.CloseDialog(false);
                 adv.NotifyClick(this, null);
             };
             
             
            
            //========================================================================
            //========================================================================
            //------------------------- Widgets


            //--------------------------- Analog plot -----------------------------
            MakeWidgetEntry(widgetsTab, QMenu, "liveplots", () =>
            {
                // The size is read from SharedResources.WindowSize each time this lambda runs, not
                // when the menu is built. For example, a 1280 by 800 window gives a widget 1255
                // wide and 710 high.
                LivePlots widget = new LivePlots("xy plot group", SharedResources, HW,
                                                 0, 0,
                                                 SharedResources.WindowSize.Width - 25,
                                                 SharedResources.WindowSize.Height  -90);
                // The plot group is given one plotter before it is returned.
                widget.AddNewPlotter();
                return widget;
            });

            //------------------------------------------------------------------------



            //--------------------------- Manual Quantity Value -----------------------------
            MakeWidgetEntry(widgetsTab, QMenu, "ManualDataTable", () =>
            {
                // The data table is created at a fixed 500 by 600 size and its begin method is
                // called before it is returned.
                ManualDataTable dataTable =
                    new ManualDataTable( "ManualDataTable", SharedResources,HW, 0, 0, 500, 600);
                dataTable.begin();
                return dataTable;
            });
            
            //--------------------------------------------------------------
            
            //--------------------------- Cloud -----------------------------
            MakeWidgetEntry( widgetsTab,QMenu, "PhysCloud", () =>
            {
                // The cloud widget is only offered when some device in HW.Devices reports the
                // CloudHeader class ID. Otherwise an inform box is shown and the factory returns
                // null.
                if ( !HW.Devices.Any( d => d.TryGetClassID() == ClassIDs.Defined.CloudHeader ) )
                {
                    DXMessageBox.Build( SharedResources, DXMessageBox.Style.Inform, false )
                                .SetTitle( "Something is missing...", false )
                                .SetMessage( "You need to attach a PhysCloud to use this widget", false )
                                .AddButton( "OK", DXMessageBox.ButtonStyle.OK, true )
                                .ShowDialog( 800 );
                    // Returns null instead of a widget when no cloud device is attached.
                    return null;
                }
                else
                {
                    // The null-forgiving operator relies on the Any check above, which used the
                    // same predicate, so Find has a device to return on this branch.
                    PhysInstrumentDevice cloud = HW.Devices.Find( d =>
                                                     d.TryGetClassID() == ClassIDs.Defined.CloudHeader )!;
                    // The manager quantity's Usages list decides whether a new cloud widget is
                    // built at all.
                    LoggerTerminalQuantity cloudManager = cloud.TryGetManager();
                    // When the manager already has usages, no second widget is built. The first
                    // page holding a CloudSetupWidget is opened instead, and the factory returns
                    // null.
                    if ( cloudManager.Usages.Count > 0 )
                    {
                        // There are widgets already referencing this widget, go to those pages
                        Pages.GotoPage( Pages.Pages.Find( p =>
                                                      p.Widgets.Any( w =>
                                                          w.ClassID == WidgetClass.CloudSetupWidget ) ) );
                        // Returns null so that no widget is produced on this path.
                        return null;
                    }
                    else
                    {
                        // The busy box stays up while the cloud widget is constructed and bound.
                        // It is closed only after begin returns, so it covers the whole time the
                        // widget takes to set up.
                        DXMessageBox box = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "", false).ShowDialog(800);
                        CloudWidget2 widget =
                            new CloudWidget2( "PhysCloud", SharedResources, HW, 0, 0,
                                                 SharedResources.WindowSize.Width - 25,
                                                 SharedResources.WindowSize.Height - 90 );
                        // Binds the new widget to the cloud device found above. That same device's
                        // manager was checked for usages before this point.
                        widget.begin( cloud );
                        box.CloseDialog();
                        return widget;
                    }
                }
            });
            
            MakeWidgetEntry(widgetsTab, QMenu, "Extrema", () =>
            {
                // Returned as constructed, without a begin call or any quantity registration.
                return new Extrema( "numeric indicator", SharedResources, HW, 0, 0, 400, 300 );
            });
            
            
            MakeWidgetEntry(widgetsTab, QMenu, "gauge", () =>
            {
                        // Like Extrema, the gauge is returned without a begin call and adds
                        // nothing to quantitiesHolder.
                        return new AnalogGauge( "analog gauge", SharedResources, HW, 0, 0, 400, 300 );
            });

            
            //--------------------------- manual text entry -----------------------------
            MakeWidgetEntry( widgetsTab, QMenu, "ManualTextEntryWidget", () =>
            {
                // The manual text entry, push button, toggle switch and both sliders use the same
                // pattern. Each is constructed, begin is called with null, and then its
                // TargetQuantity is added to quantitiesHolder.
                ManualTextEntryWidget manualTextEntry =
                    new ManualTextEntryWidget( "manual text entry widget", SharedResources, HW, 0, 0, 350, 60);
                // TargetQuantity is read only after begin has run, and that order is repeated for
                // each widget that uses this pattern.
                manualTextEntry.begin( null );
                quantitiesHolder.AddQuantity(manualTextEntry.TargetQuantity);
                return manualTextEntry;
            });
            //--------------------------------------------------------------
            //--------------------------------------------------------------
            //===============================================================
            //===============================================================

            //------------------------- Pushbuttons


            //--------------------------- push button -----------------------------
            MakeWidgetEntry( widgetsTab, QMenu, "PushButton", () =>
            {
                // Fixed 350 by 30 size, then the same begin and TargetQuantity registration as the
                // text entry.
                PushButton pushButton = new PushButton( "push button", SharedResources, HW, 0, 0, 350, 30);
                pushButton.begin( null );
                quantitiesHolder.AddQuantity(pushButton.TargetQuantity);
                return pushButton;
            });
            //--------------------------------------------------------------


            //--------------------------- toggle switch -----------------------------
            MakeWidgetEntry( widgetsTab, QMenu, "toggleSwitch", () =>
            {
                // Fixed 350 by 80 size, then the same begin and TargetQuantity registration.
                ToggleSwitch toggleSwitch = new ToggleSwitch( "toggle switch", SharedResources, HW, 0, 0, 350, 80);
                toggleSwitch.begin( null );
                quantitiesHolder.AddQuantity(toggleSwitch.TargetQuantity);
                return toggleSwitch;
            });
            //--------------------------------------------------------------

            //--------------------------- horizontal slider -----------------------------
            MakeWidgetEntry( widgetsTab, QMenu, "horizontalslider", () =>
            {
                // A 300 wide by 75 high slider, registered through its TargetQuantity like the
                // other input widgets.
                HorizontalSlider sliderBox = new HorizontalSlider( "horizontal slider", SharedResources, HW, 0, 0, 300, 75);
                sliderBox.begin( null );
                quantitiesHolder.AddQuantity(sliderBox.TargetQuantity);
                return sliderBox;
            });
            //--------------------------------------------------------------

            //--------------------------- vertical slider -----------------------------
            MakeWidgetEntry( widgetsTab, QMenu, "verticalslider", () =>
            {
                // The vertical slider swaps the horizontal one's dimensions to 75 wide by 300
                // high.
                VerticalSlider sliderBox = new VerticalSlider( "vertical slider", SharedResources, HW, 0, 0, 75, 300);
                sliderBox.begin( null );
                quantitiesHolder.AddQuantity(sliderBox.TargetQuantity);
                return sliderBox;
            });
            //--------------------------------------------------------------
            
            MakeWidgetEntry(widgetsTab, QMenu, "xyjoypad", () =>
            {
                // The joypad is the only widget in this menu that feeds two quantities.
                XYJoyPad xyJoypad = new XYJoyPad("xyjoypad", 
                                             SharedResources, HW, 
                                             0, 0,
                                             300, 300);
                // The joypad calls beginQuantities rather than begin. Its XSource and YSource are
                // both added to quantitiesHolder afterwards, X before Y.
                xyJoypad.beginQuantities( null );
                quantitiesHolder.AddQuantity(xyJoypad.XSource);
                quantitiesHolder.AddQuantity(xyJoypad.YSource);
                return xyJoypad;
            });


        }
        
        // Runs on every call, whether the menu was just built above or reused from an earlier
        // call.
        QMenu.ShowDialog(true, false);
    }
}
