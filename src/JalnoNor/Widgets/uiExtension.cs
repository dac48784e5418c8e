/*
 * Mirrors the layout of widget pages onto an external UI by writing coded command strings to the
 * "w" and "p" properties of a base quantity. It also hands out the slots of a fixed quantity
 * stack, either to carry a hardware quantity shared by widgets or to take values written by a
 * widget. An extension is built by ExtendUI for a new setup or by ResumeObject from saved data.
 * When resuming, RebuildSharedStackTables must then be called to restore the sharing and output
 * tables that SaveObject wrote. Page and widget events send commands that identify pages and
 * widgets by their list positions, so those positions have to match on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalnoNor.Controls;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;

namespace JalnoNor.Widgets;

/// <summary>
/// Keeps the Pages list, the sharing and output tables for the stack, and the area size used to
/// scale widget coordinates.
/// </summary>
public class UIExtension {
    /// <summary>
    /// Restores SharedWith and OutputQuantities from the nodes SaveObject writes; user IDs are
    /// positions in the two lists passed in, so those lists must be ordered by the IDs handed to
    /// each widget when saving. HW must already be set, since saved indexes are looked up in
    /// HW.quantities.Qs.
    /// </summary>
    internal void RebuildSharedStackTables(
        DataSaver uiExtDS,
        List<IPhysLoggerWidget> sharedStackUsers,
        List<IPhysLoggerWidget> outputQSUsers
        ) {
            DataSaver sharedWithDS = uiExtDS.FindNode("sharedwith");

            int sharedwithCount = int.Parse(sharedWithDS.Args["count"]);

            for (int i = 0; i < sharedwithCount; ++i) {
                DataSaver sharingXDS = sharedWithDS.FindNode("sharing" + i);
                int qIndex = int.Parse(sharingXDS.Args["q index"]);
                int usersCount = int.Parse(sharingXDS.Args["user count"]);

                // Assigning a new list replaces any users already registered for that quantity.
                this.SharedWith[HW.quantities.Qs[qIndex]] = new List<IPhysLoggerWidget>();
                for (int j = 0; j < usersCount; ++j) {
                    this.SharedWith[HW.quantities.Qs[qIndex]].Add(sharedStackUsers[int.Parse(sharingXDS.Args["user" + j])]);
                }
            }

            DataSaver outputqsDS = uiExtDS.FindNode("outputqs");
            int outputCount = int.Parse(outputqsDS.Args["count"]);
            for (int i = 0; i < outputCount; ++i) {
                DataSaver outputXDS = outputqsDS.FindNode("output" + i);
                int qIndex = int.Parse(outputXDS.Args["q index"]);
                int userIndex = int.Parse(outputXDS.Args["user index"]);

                this.OutputQuantities[HW.quantities.Qs[qIndex]] = outputQSUsers[userIndex];
            }
        }
    /// <summary>
    /// Writes the area size, the base quantity index, and both tables as numbered child nodes. Each
    /// widget is stored as an ID, its position in a de-duplicated user list, and is told its own ID
    /// so the lists can be rebuilt in the same order.
    /// </summary>
    public void SaveObject(DataSaver uiExtDS) {
            uiExtDS.Args["q index"] = this.BaseQuantity.QIndex.ToString();
            uiExtDS.Args["width"] = ExtensionAreaWidth.ToString();
            uiExtDS.Args["height"] = this.ExtensionAreaHeight.ToString();

            DataSaver sharedWithDS = new("sharedwith");
            uiExtDS.Nodes.Add(sharedWithDS);

            sharedWithDS.Args["count"] = this.SharedWith.Count.ToString();
            List<IPhysLoggerWidget> sharedStackUsers = new List<IPhysLoggerWidget>();
            foreach (List<IPhysLoggerWidget> sharingWithUsers in this.SharedWith.Values) {
                sharedStackUsers.AddRange(sharingWithUsers);
            }
            // A widget that shares several quantities gets one ID. For example, if A shares q1 and
            // q2 and B shares q2, the users are [A, B] and q2 is saved as user0=0, user1=1.
            sharedStackUsers = sharedStackUsers.Distinct().ToList();

            for (int i = 0; i < this.SharedWith.Count; ++i) {
                DataSaver sharingXDS = new("sharing" + i);
                sharedWithDS.Nodes.Add(sharingXDS);
                
                sharingXDS.Args["q index"] = this.SharedWith.ElementAt(i).Key.QIndex.ToString();
                sharingXDS.Args["user count"] = this.SharedWith.ElementAt(i).Value.Count.ToString();
                for (int j = 0; j < this.SharedWith.ElementAt(i).Value.Count; ++j) {
                    sharingXDS.Args["user" + j] = sharedStackUsers.IndexOf(SharedWith.ElementAt(i).Value[j]).ToString();
                }
            }
            foreach (IPhysLoggerWidget sharedStackUser in sharedStackUsers) {
                // ExtendUI registers a null user, so null can be in the list and gets an ID, but
                // it cannot be told that ID.
                if (sharedStackUser == null)
                    continue;

                sharedStackUser.SaveSharedUIQStackUserID(sharedStackUsers.IndexOf(sharedStackUser));
            }

            DataSaver outputqsDS = new("outputqs");
            uiExtDS.Nodes.Add(outputqsDS);

            outputqsDS.Args["count"] = this.OutputQuantities.Count.ToString();
            // OfType drops null values, and Distinct gives one ID to a widget that owns several
            // output slots.
            List<IPhysLoggerWidget> outputqsUsers = this.OutputQuantities.Values.OfType<IPhysLoggerWidget>().ToList();
            outputqsUsers = outputqsUsers.Distinct().ToList();

            for (int i = 0; i < OutputQuantities.Count;++i) {
                DataSaver outputXDS = new("output" + i);
                outputqsDS.Nodes.Add(outputXDS);

                outputXDS.Args["q index"] = this.OutputQuantities.ElementAt(i).Key.QIndex.ToString();
                outputXDS.Args["user index"] = outputqsUsers.IndexOf(OutputQuantities.ElementAt(i).Value).ToString();
            }

            foreach (IPhysLoggerWidget outputqUser in outputqsUsers)
                outputqUser.SaveOutputQuantittiesUserID(outputqsUsers.IndexOf(outputqUser));
        }
    /// <summary>
    /// Sets up an extension from saved data. Like ExtendUI, it stops the base and managed
    /// quantities from having values, but it does not claim Qs[0] and does not restore the tables;
    /// RebuildSharedStackTables does that.
    /// </summary>
    public static UIExtension ResumeObject(LoggerTerminalQuantity baseUIQuantity, WidgetPagesCollection container, DataSaver ds) {
            LoggerTerminalQuantity[] sharedComQStack = baseUIQuantity.GetManagedQuantities();
            foreach (LoggerTerminalQuantity q in sharedComQStack)
                q.CanHaveValue = false;
            baseUIQuantity.CanHaveValue = false;

            UIExtension uiExtension = new UIExtension();
            uiExtension.HW = baseUIQuantity.HW;

            uiExtension.BaseQuantity = baseUIQuantity;
            uiExtension.QuantityStack = sharedComQStack;
            container.AddExtensionAdditionButton(uiExtension);

            uiExtension.ExtensionAreaWidth = int.Parse(ds.Args["width"]);
            uiExtension.ExtensionAreaHeight = int.Parse(ds.Args["height"]);

            return uiExtension;
        }
    /// <summary>
    /// Does nothing if the container already has a default extension. Otherwise it sets up the
    /// stack and claims a slot for the first hardware quantity with a null user.
    /// </summary>
    public static void ExtendUI(LoggerTerminalQuantity baseUIQuantity, WidgetPagesCollection container) {
            if (container.DefaultUIExtension != null)
                return;

            LoggerTerminalQuantity[] sharedComQStack = baseUIQuantity.GetManagedQuantities();
            foreach (LoggerTerminalQuantity q in sharedComQStack) {
                q.CanHaveValue = false;
            } baseUIQuantity.CanHaveValue = false;

            UIExtension uiExtension = new UIExtension();
            uiExtension.HW = baseUIQuantity.HW;

            uiExtension.BaseQuantity = baseUIQuantity;

            uiExtension.QuantityStack = sharedComQStack;
            container.AddExtensionAdditionButton(uiExtension);

            uiExtension.GetSharedComStackQuantity(baseUIQuantity.HW.quantities.Qs[0], null);

            String w = "";
            String h = "";
            // Each property is read up to three times until it is not empty; int.Parse throws if
            // it is still empty.
            for (int i = 0; i < 3; ++i) {
                if (w == "")
                    w = baseUIQuantity.getPropertyValue("width");
                if (h == "")
                    h = baseUIQuantity.getPropertyValue("height");
            }
            uiExtension.ExtensionAreaWidth = int.Parse(w);
            uiExtension.ExtensionAreaHeight = int.Parse(h);
        }

    /// <summary>
    /// Registers the user as sharing the quantity, which can claim a free slot, and sends the slot
    /// index. For example, page 0, widget 2, slot 1 and msg "target" give "setqp0i2q1mtarget". The
    /// user must be on one of the Pages, or wH is null.
    /// </summary>
    internal void SetSourceQuantity(IPhysLoggerWidget user, LoggerTerminalQuantity quantity, string msg) {
            WidgetHolder wH = this.Pages.Find(p_ => p_.Widgets.Contains(user));

            int pageID = this.Pages.IndexOf(wH);
            int widgetID = wH.Widgets.IndexOf(user);

            LoggerTerminalQuantity comTkq = this.GetSharedComStackQuantity(quantity, user);
            int qid = this.QuantityStack.ToList().IndexOf(comTkq);

            this.BaseQuantity.setPropertyValue("w", "setqp" + pageID + "i" + widgetID + "q" + qid + "m" + msg);
        }
    /// <summary>
    /// Unregisters the user and sends "remqp" with "w" between the page and the widget. If the
    /// quantity was not shared, StopSharingComStackQuantity returns null and qid is -1.
    /// </summary>
    internal void RemoveSourceQuantity(IPhysLoggerWidget user, LoggerTerminalQuantity quantity, string msg) {
            WidgetHolder wH = this.Pages.Find(p_ => p_.Widgets.Contains(user));

            int pageID = this.Pages.IndexOf(wH);
            int widgetID = wH.Widgets.IndexOf(user);

            LoggerTerminalQuantity comTkq = this.StopSharingComStackQuantity(quantity, user);
            int qid = this.QuantityStack.ToList().IndexOf(comTkq);

            this.BaseQuantity.setPropertyValue("w", "remqp" + pageID + "w" + widgetID + "q" + qid + "m" + msg);
        }

    /// <summary>
    /// Sends "setpp{page}i{widget}p{prop}/v{value}" and returns the result of setPropertyValue.
    /// </summary>
    internal bool SetWidgetProp(IPhysLoggerWidget widget, string prop, string value) {
        WidgetHolder wH = this.Pages.Find(p_ => p_.Widgets.Contains(widget));

        int pageID = this.Pages.IndexOf(wH);
        int widgetID = wH.Widgets.IndexOf(widget);

        return this.BaseQuantity.setPropertyValue("w", "setpp" + pageID + "i" + widgetID + "p" + prop + "/v" + value);
    }

    /// <summary>
    /// When forceDontAddToExtension is true, only the back-reference is set and nothing is sent.
    /// Otherwise index is the holder's widget count when called. The add command comes first, and
    /// the four dimension commands follow.
    /// </summary>
    internal void WidgetAdded(IPhysLoggerWidget widget, WidgetHolder widgetHolder, bool forceDontAddToExtension) {
            if (forceDontAddToExtension) {
                widget.UIExtension = this;
                return;
            }

            int index = widgetHolder.Widgets.Count;
            int pageID = this.Pages.IndexOf(widgetHolder);

            this.BaseQuantity.setPropertyValue("w", "addp" + pageID + "w" + (byte) widget.ClassID + "f" + index);

            widget.AttachToExternalUI(this);
            this.NotifyDimensionsChanged(widget, widgetHolder);
        }

    public void WidgetLeftChanged(IPhysLoggerWidget widget, WidgetHolder widgetHolder) {
            int pageID = this.Pages.IndexOf(widgetHolder);
            int widgetID = widgetHolder.IndexOf(widget);

            // Scales from holder pixels to extension-area units; for example, Left 200 in an
            // 800-wide holder with an area width of 320 sends 80. The top, width and height
            // methods below follow the same pattern.
            int normalizedValue = (int)Math.Round((double)(widget.AsDXControl().Left * this.ExtensionAreaWidth / widgetHolder.Width));

            this.BaseQuantity.setPropertyValue("w", "dimp" + pageID + "i" + widgetID + "vl" + normalizedValue);
        }
    public void WidgetTopChanged(IPhysLoggerWidget widget, WidgetHolder widgetHolder) {
            int pageID = this.Pages.IndexOf(widgetHolder);
            int widgetID = widgetHolder.IndexOf(widget);

            int normalizedValue = (int)Math.Round((double)(widget.AsDXControl().Top * this.ExtensionAreaHeight / widgetHolder.Height));

            this.BaseQuantity.setPropertyValue("w", "dimp" + pageID + "i" + widgetID + "vt" + normalizedValue);
        }
    public void WidgetWidthChanged(IPhysLoggerWidget widget, WidgetHolder widgetHolder) {
            int pageID = this.Pages.IndexOf(widgetHolder);
            int widgetID = widgetHolder.IndexOf(widget);

            int normalizedValue = (int)Math.Round((double)(widget.AsDXControl().Width * this.ExtensionAreaWidth / widgetHolder.Width));

            this.BaseQuantity.setPropertyValue("w", "dimp" + pageID + "i" + widgetID + "vw" + normalizedValue);
        }
    public void WidgetHeightChanged(IPhysLoggerWidget widget, WidgetHolder widgetHolder) {
            int pageID = this.Pages.IndexOf(widgetHolder);
            int widgetID = widgetHolder.IndexOf(widget);

            int normalizedValue = (int)Math.Round((double)(widget.AsDXControl().Height * this.ExtensionAreaHeight / widgetHolder.Height));

            this.BaseQuantity.setPropertyValue("w", "dimp" + pageID + "i" + widgetID + "vh" + normalizedValue);
        }

    internal void WidgetRemoved(IPhysLoggerWidget widget, WidgetHolder widgetHolder, int indexRemoveFrom) {
            int pageID = this.Pages.IndexOf(widgetHolder);

            // Sends the index the widget was removed from and the holder's widget count at call
            // time.
            this.BaseQuantity.setPropertyValue("w", "removep" + pageID + "i" + indexRemoveFrom + "f" + widgetHolder.Widgets.Count);
        }

    internal void PageAdded(WidgetHolder widgetHolder) {
            this.Pages.Add(widgetHolder);
            // The count is read after adding, so the first page sends "add1".
            this.BaseQuantity.setPropertyValue("p", "add" + this.Pages.Count);
        }
    internal void GotoPage(WidgetHolder page) {
            // A page that is not in Pages sends "goto-1".
            this.BaseQuantity.setPropertyValue("p", "goto" + this.Pages.IndexOf(page));
        }
    internal void PageRemoved(WidgetHolder page) {
            // The index and the remaining count are sent before removing, because IndexOf returns
            // -1 once the page is gone.
            this.BaseQuantity.setPropertyValue("p", "removep" + this.Pages.IndexOf(page) + "f" + (this.Pages.Count-1));
            this.Pages.Remove(page);
        }

    /// <summary>
    /// Keys are either stack slots themselves or outside quantities routed through a slot whose
    /// dependency 0 is that quantity. Each value lists the widgets using the key.
    /// </summary>
    private Dictionary<LoggerTerminalQuantity, List<IPhysLoggerWidget>> SharedWith = new();
    /// <summary>
    /// Maps a stack slot to the single widget writing values into it.
    /// </summary>
    private Dictionary<LoggerTerminalQuantity, IPhysLoggerWidget> OutputQuantities = new();
    
    public List<WidgetHolder> Pages { get; internal set; } = new List<WidgetHolder>();

    /// <summary>
    /// Claims the first slot that has no dependency 0 and is not already an output, and lets it
    /// hold a value. SetSourceQuantity then also registers the widget in SharedWith under that
    /// slot. Throws when no slot is free.
    /// </summary>
    public LoggerTerminalQuantity AttachOutputQuantity(IPhysLoggerWidget widget) {
            foreach (LoggerTerminalQuantity quantity in this.QuantityStack) {
                if (quantity.getDynamicDependency(0) == null && !this.OutputQuantities.ContainsKey(quantity)) {

                    this.OutputQuantities[quantity] = widget;
                    
                    quantity.RemoveGenPurposeDependency();
                    quantity.CanHaveValue = true;

                    this.SetSourceQuantity(widget, quantity, "target");

                    return quantity;
                }
            }
            throw new Exception("Quantity Stack Overflow");
        }

    /// <summary>
    /// Returns the quantity itself if it is a slot, the slot routing it if it is shared, or
    /// otherwise null. Nothing is claimed or registered.
    /// </summary>
    internal LoggerTerminalQuantity FindExistingSharedComStackQuantity(LoggerTerminalQuantity quantity) {
            if (this.QuantityStack.Contains(quantity))
                return quantity;
            else if (SharedWith.ContainsKey(quantity))
                return this.QuantityStack.ToList().Find(qf => qf.getDynamicDependency(0) == quantity);
            else return null;
        }
    /// <summary>
    /// Adds obj as a user and returns the slot that carries the quantity. A stack member is its own
    /// slot. A shared outside quantity uses its routing slot. Otherwise a free slot (no dependency,
    /// not an output) is pointed at the quantity and enabled, and the recursive call then takes the
    /// shared branch to add obj. Throws when no slot is free.
    /// </summary>
    internal LoggerTerminalQuantity GetSharedComStackQuantity(LoggerTerminalQuantity quantity, IPhysLoggerWidget obj)
        {
            if (this.QuantityStack.Contains(quantity))
            {
                if (!this.SharedWith.ContainsKey(quantity))
                    this.SharedWith[quantity] = new List<IPhysLoggerWidget>();
                if (!this.SharedWith[quantity].Contains(obj))
                    this.SharedWith[quantity].Add(obj);

                return quantity;
            }
            else if (this.SharedWith.ContainsKey(quantity))
            {
                if (!this.SharedWith[quantity].Contains(obj))
                    this.SharedWith[quantity].Add(obj);

                return this.QuantityStack.ToList().Find(qf => qf.getDynamicDependency(0) == quantity);
            }
            else
            {
                foreach (LoggerTerminalQuantity quantityFront in this.QuantityStack)
                {
                    if (quantityFront.getDynamicDependency(0) == null && !this.OutputQuantities.ContainsKey(quantityFront))
                    {
                        quantityFront.setDependency(0, (LoggerQuantity)quantity);
                        quantityFront.IsEnabled = true;

                        this.SharedWith[quantity] = new List<IPhysLoggerWidget>();

                        return this.GetSharedComStackQuantity(quantity, obj);
                    }
                }
                throw new Exception("Quantity Stack Overflow");
            }
        }
    /// <summary>
    /// Returns null if the quantity is not shared. Otherwise it returns the slot, which is found
    /// before the user is removed. When the last user leaves, the key is dropped, and a separate
    /// routing slot is disabled and cleared so a later call can claim it again; a stack member used
    /// directly is left as it is.
    /// </summary>
    public LoggerTerminalQuantity StopSharingComStackQuantity(LoggerTerminalQuantity quantity, IPhysLoggerWidget obj) {
            if (!this.SharedWith.ContainsKey(quantity))
                return null;

            LoggerTerminalQuantity slot = this.FindExistingSharedComStackQuantity(quantity);
            this.SharedWith[quantity].Remove(obj);
            if (this.SharedWith[quantity].Count == 0) {
                this.SharedWith.Remove(quantity);
                if (slot != null && slot != quantity) {
                    slot.IsEnabled = false;
                    slot.setDependency(0, null);
                }
            }

            return slot;
        }

    /// <summary>
    /// Target size for scaled coordinates; while it is 0, every scaled dimension sends 0.
    /// </summary>
    public int ExtensionAreaWidth { get; set; } = 0;
    public int ExtensionAreaHeight { get; set;} = 0;

    public LoggerTerminalQuantity BaseQuantity { get; private set; }
    public LoggerTerminalQuantity[] QuantityStack { get; private set; }

    public PhysLoggerHW HW { get; private set; }

    /// <summary>
    /// Sends four commands in the order left, top, width, height.
    /// </summary>
    internal void NotifyDimensionsChanged(IPhysLoggerWidget widget, WidgetHolder widgetHolder) {
        this.WidgetLeftChanged(widget, widgetHolder);
        this.WidgetTopChanged(widget, widgetHolder);
        this.WidgetWidthChanged(widget, widgetHolder);
        this.WidgetHeightChanged(widget, widgetHolder);
    }
}
