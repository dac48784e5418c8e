/*
 * Records hardware and user-interface operations as action objects in the shared session log,
 * SharedResources.SessionActions, and turns them into DataSaver trees. Callers take a fresh action
 * from one of the static factory properties and call its parameterized Register, which stores the
 * arguments and then appends the action through the base two-argument Register. Appending nests
 * into the innermost ActionGroup whenever the log, or a group, ends in one, so groups form a tree.
 * Serialize emits an "action <text>" node, to which subclasses add named Args and groups add one
 * child node per contained action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using JalnoNor.Wizard;

namespace JalnoNor.PhysLoggerMath
{
    public class PhysLoggerAction
    {
        /// <summary>
        /// Set by either Register overload; it stays null until one of them runs, and the
        /// two-argument Register reads it right after assigning it.
        /// </summary>
        public SharedResources SharedResources { get; private set; }

        /// <summary>
        /// Only stores the resources and logs nothing; subclasses that log either override this or
        /// call the two-argument overload. For an action with no override, such as
        /// SWAddNewPageAction, calling this leaves the session log unchanged.
        /// </summary>
        public virtual void Register(SharedResources sharedResources) => this.SharedResources = sharedResources;

        /// <summary>
        /// The action is added to the log directly when the log is empty. Otherwise it is passed to the
        /// last entry if that entry is an ActionGroup, which nests it into the innermost open
        /// group. If the last entry is not a group, the action is added to the log.
        /// </summary>
        public void Register(SharedResources sharedResources, PhysLoggerAction action)
        {
            this.SharedResources = sharedResources;
            if (this.SharedResources.SessionActions.Count > 0)
            {
                // Only the top-level last entry is tested here; deeper nesting is resolved by
                // ActionGroup.Append recursing into its own last child.
                if (this.SharedResources.SessionActions.Last() is ActionGroup ag)
                {
                    ag.Append(action);
                }
                else this.SharedResources.SessionActions.Add(action);
            }
            else this.SharedResources.SessionActions.Add(action);
        }

        /// <summary>
        /// Both group helpers hand a marker object to SharedResources.AddUserAction. While an
        /// ActionGroup is the last log entry, the two-argument Register and ActionGroup.Append
        /// route every later action into it.
        /// </summary>
        internal static void BeginGroup(SharedResources sharedResources)
        {
            sharedResources.AddUserAction(new ActionGroup());
        }

        /// <summary>
        /// ActionGroupEnd prints as "}", the counterpart to the "{" that starts
        /// ActionGroup.ToString.
        /// </summary>
        internal static void EndGroup(SharedResources sharedResources)
        {
            sharedResources.AddUserAction(new ActionGroupEnd());
        }

        /// <summary>
        /// The node label is the action's display text, so changing a ToString override also
        /// changes the serialized output; a StopFire action yields "action Stop Fire". Subclasses
        /// add Args or child nodes to this node.
        /// </summary>
        internal virtual DataSaver Serialize() => new DataSaver("action " + this.ToString());

        /// <summary>
        /// Each static property constructs a new instance on every access, so keep the returned
        /// object and call Register on it, e.g. var a = PhysLoggerAction.GotoPage; a.Register(res,
        /// 2). Reading the property twice gives two unrelated actions.
        /// </summary>
        public static HWResetAction HWResetAction => new HWResetAction();
        public static HWGetSessionAction GetSession => new HWGetSessionAction();
        public static HWStopFireAction StopFire => new HWStopFireAction();
        public static HWBeginFireAction BeginFire => new HWBeginFireAction();

        public static HWEnableQuantityOutputAction EnableQuantityOutput => new HWEnableQuantityOutputAction();
        public static HWDisableQuantityOutputAction DisableQuantityOutput => new HWDisableQuantityOutputAction();
        public static HWActivateQuantityFireAction ActivateQuantityFire => new HWActivateQuantityFireAction();
        public static HWDeactivateQuantityFireAction DeactivateQuantityFire => new HWDeactivateQuantityFireAction();

        public static HWSetOutputValueOnceAction SetOutputValueOnce => new HWSetOutputValueOnceAction();

        public static RegisterSoftLoggerTerminalQuantity RegisterSoftLoggerTerminalQuantity => new RegisterSoftLoggerTerminalQuantity();
        public static HWMakeNewQuantityAction MakeNewQuantity => new HWMakeNewQuantityAction();
        public static HWRemoveQuantityAction RemoveQuantity => new HWRemoveQuantityAction();







        /// <summary>
        /// Some property names differ from their type names: OnUserDeletedWidget returns
        /// SWWidgetRemovedAction and AddWidgetFromStack returns SWAddWidgetAction.
        /// </summary>
        public static SWAddNewPageAction AddNewPage => new SWAddNewPageAction();
        public static SWGotoPageAction GotoPage => new SWGotoPageAction();
        public static SWWidgetPostionChangedAction WidgetPostionChanged => new SWWidgetPostionChangedAction();
        public static SWWidgetSizeChangedAction WidgetSizeChanged => new SWWidgetSizeChangedAction();
        public static SWWidgetRemovedAction OnUserDeletedWidget => new SWWidgetRemovedAction();
        public static SWAddWidgetAction AddWidgetFromStack => new SWAddWidgetAction();
        public static SWCreateWidgetAction CreateWidget => new SWCreateWidgetAction();
        public static SWWidgetChangeAction WidgetChange => new SWWidgetChangeAction();
    }

    /// <summary>
    /// Marker created by EndGroup; it carries no data and serializes only as "action }".
    /// </summary>
    public class ActionGroupEnd : PhysLoggerAction
    {
        public override string ToString() => "}";
    }
    public class ActionGroup : PhysLoggerAction
    {
        /// <summary>
        /// Children are kept in append order; a child that is itself an ActionGroup receives later
        /// appends for as long as it is the last child.
        /// </summary>
        public List<PhysLoggerAction> Actions { get; set; } = new();
        /// <summary>
        /// Uses the same rule as PhysLoggerAction.Register: an action goes in directly unless the
        /// last child is a nested group, which then receives it.
        /// </summary>
        internal void Append(PhysLoggerAction action)
        {
            if (this.Actions.Count > 0)
            {
                if (this.Actions.Last() is ActionGroup ag)
                {
                    ag.Append(action);
                }
                else this.Actions.Add(action);
            }
            else this.Actions.Add(action);
        }

        /// <summary>
        /// Each child line gets a tab and "&gt; " prefix. With children Begin Fire and Stop Fire
        /// the result is "{\r\n\t&gt; Begin Fire\r\n\t&gt; Stop Fire", and an empty group gives
        /// "{\r\n".
        /// </summary>
        public override string ToString() => "{\r\n" + string.Join("\r\n", Actions.Select(a => "\t> " + a.ToString()));
        /// <summary>
        /// The label from base.Serialize already embeds every child's text through ToString. Each
        /// child is also added as its own serialized node, which recurses through nested groups.
        /// </summary>
        internal override DataSaver Serialize()
        {
            DataSaver ds = base.Serialize();
            foreach (PhysLoggerAction action in this.Actions) ds.Nodes.Add(action.Serialize());
            return ds;
        }
    }
    public class HWAction : PhysLoggerAction
    {
        public HWAction() { }

    }
    public class HWResetAction : HWAction
    {
        /// <summary>
        /// Logs the reset and then clears the whole session log, so the list ends empty with the
        /// reset entry included, and any open groups are discarded too.
        /// </summary>
        public override void Register(SharedResources sharedResources)
        {
            this.Register(sharedResources, this);
            sharedResources.SessionActions.Clear();
        }
        public override string ToString() => "HW Reset";
    }
    public class HWGetSessionAction : HWAction
    {
        /// <summary>
        /// Empty override: it neither stores the resources nor logs, so this action never enters
        /// the session log through Register.
        /// </summary>
        public override void Register(SharedResources sharedResources)
        {
        }
        public override string ToString() => "Get Session";
    }
    public class HWStopFireAction : HWAction
    {
        /// <summary>
        /// Fire start and stop take no parameters, so this override makes the one-argument Register
        /// log the action itself.
        /// </summary>
        public override void Register(SharedResources sharedResources)
        {
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Stop Fire";
    }
    public class HWBeginFireAction : HWAction
    {
        public override void Register(SharedResources sharedResources)
        {
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Begin Fire";
    }
    public class HWEnableQuantityOutputAction : HWAction
    {
        /// <summary>
        /// Set only by the two-argument Register below. ToString tolerates null with ?., but
        /// Serialize reads Quantity.QIndex, so serializing an unregistered instance throws
        /// NullReferenceException.
        /// </summary>
        public LoggerTerminalQuantity Quantity { get; private set; }
        /// <summary>
        /// This overloads the inherited Register. The one-argument base version is still callable,
        /// but it logs nothing and leaves Quantity null.
        /// </summary>
        public void Register(SharedResources sharedResources, LoggerTerminalQuantity q)
        {
            this.Quantity = q;
            this.Register(sharedResources, this);
        }

        public override string ToString() => "Enable Quantity Fire: " + this.Quantity?.ToString();

        internal override DataSaver Serialize()
        {
            DataSaver ds = base.Serialize();
            // A quantity is saved as its QIndex string, not as the object; every quantity action
            // in this file uses the same "q index" key.
            ds.Args["q index"] = this.Quantity.QIndex.ToString();
            return ds;
        }
    }
    public class HWDisableQuantityOutputAction : HWAction
    {
        public LoggerTerminalQuantity Quantity { get; private set; }
        public void Register(SharedResources sharedResources, LoggerTerminalQuantity q)
        {
            this.Quantity = q;
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Disable Quantity Fire: " + this.Quantity?.ToString();

        internal override DataSaver Serialize()
        {
            DataSaver ds = base.Serialize();
            ds.Args["q index"] = this.Quantity.QIndex.ToString();
            return ds;
        }
    }
    public class HWActivateQuantityFireAction : HWAction
    {
        public LoggerTerminalQuantity Quantity { get; private set; }
        public void Register(SharedResources sharedResources, LoggerTerminalQuantity q)
        {
            this.Quantity = q;
            this.Register(sharedResources, this);
        }

        public override string ToString() => "Activate Quantity Fire";

        internal override DataSaver Serialize()
        {
            DataSaver ds = base.Serialize();
            ds.Args["q index"] = this.Quantity.QIndex.ToString();
            return ds;
        }
    }
    public class HWMakeNewQuantityAction : HWAction
    {
        /// <summary>
        /// ToString reads ClassID with ?., but Serialize reads ClassID.ID and so requires Register
        /// to have set it.
        /// </summary>
        public ClassIDs ClassID { get; private set; }
        public bool DontAutoConfig { get; private set; }

        public void Register(SharedResources sharedResources, ClassIDs classID, bool dontAutoConfig)
        {
            this.ClassID = classID;
            this.DontAutoConfig = dontAutoConfig;
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Make New Quantity: ClassID = " + ClassID?.ToString() + ", DontAutoConfig = " + DontAutoConfig.ToString();

        internal override DataSaver Serialize()
        {
            DataSaver ds = base.Serialize();
            ds.Args["class id"] = ClassID.ID.ToString();
            // bool.ToString writes "True" or "False".
            ds.Args["dont auto config"] = DontAutoConfig.ToString();
            return ds;
        }
    }
    public class HWRemoveQuantityAction : HWAction
    {
        public LoggerTerminalQuantity Quantity { get; private set; }
        public void Register(SharedResources sharedResources, LoggerTerminalQuantity quantity)
        {
            this.Quantity = quantity;
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Remove Quantity: " + this.Quantity?.ToString();

        internal override DataSaver Serialize()
        {
            DataSaver ds = base.Serialize();
            ds.Args["q index"] = this.Quantity.QIndex.ToString();
            return ds;
        }
    }
    public class HWDeactivateQuantityFireAction : HWAction
    {
        public LoggerTerminalQuantity Quantity { get; private set; }
        public void Register(SharedResources sharedResources, LoggerTerminalQuantity q)
        {
            this.Quantity = q;
            this.Register(sharedResources, this);
        }

        public override string ToString() => "Deativate Quantity Fire";

        internal override DataSaver Serialize()
        {
            DataSaver ds = base.Serialize();
            ds.Args["q index"] = this.Quantity.QIndex.ToString();
            return ds;
        }
    }
    public class HWSetOutputValueOnceAction : HWAction
    {
        public LoggerTerminalQuantity Quantity { get; private set; }
        public float ValueToSet { get; private set; }
        public void Register(SharedResources sharedResources, LoggerTerminalQuantity q, float value)
        {
            this.Quantity = q;
            this.ValueToSet = value;
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Set Output Once";

        internal override DataSaver Serialize()
        {
            DataSaver ds = base.Serialize();
            ds.Args["q index"] = this.Quantity.QIndex.ToString();
            // float.ToString without a format uses the current culture, so 2.5 may be written as
            // "2,5" on a machine with a comma decimal separator.
            ds.Args["value"] = this.ValueToSet.ToString();
            return ds;
        }
    }
    public class RegisterSoftLoggerTerminalQuantity : PhysLoggerAction
    {
        /// <summary>
        /// Keeps the delegate from q.GetAction after Register has run it; it is not part of the
        /// serialized output.
        /// </summary>
        public Action InnerAction { get; set; }
        public void Register(SharedResources sharedResources, SoftLoggerTerminalQuantity q)
        {
            // The delegate runs once, here, before the action is logged; a null delegate is
            // skipped and the entry is still logged.
            this.InnerAction = q.GetAction(sharedResources);
            this.InnerAction?.Invoke();
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Software Quantity Added";

        /// <summary>
        /// Adds nothing to the base node, so only "action Software Quantity Added" is saved and the
        /// quantity itself is not recorded.
        /// </summary>
        internal override DataSaver Serialize() => base.Serialize();
    }
    public class UIAction : PhysLoggerAction
    {
        public UIAction() { }
    }
    /// <summary>
    /// Has no Register overload: the inherited one-argument Register only stores the resources, so
    /// this action is logged only if the caller passes it to the two-argument Register.
    /// </summary>
    public class SWAddNewPageAction : UIAction
    {
        public override string ToString() => "Add New Page";
    }
    public class SWGotoPageAction : UIAction
    {
        public int PageIndex { get; set; }
        /// <summary>
        /// Logs a page switch; the index is saved under "page index" with no range check here.
        /// </summary>
        public void Register(SharedResources sharedResources, int index)
        {
            this.PageIndex = index;
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Go to page: " + PageIndex.ToString();

        internal override DataSaver Serialize()
        {
            var ds = base.Serialize();
            ds.Args["page index"] = this.PageIndex.ToString();
            return ds;
        }
    }
    public class SWWidgetPostionChangedAction : UIAction
    {
        /// <summary>
        /// Left and Top have public setters, and the log holds this same instance, so changing them
        /// after Register also changes the logged entry.
        /// </summary>
        public float Left { get; set; }
        public float Top { get; set; }

        public long ObjectID { get; private set; }
        public void Register(SharedResources sharedResources, long objectID, float left, float top)
        {
            this.Left = left;
            this.Top = top;
            ObjectID = objectID;
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Widget oid" + ObjectID.ToString() + ".Position = " + Left.ToString() + ", " + Top.ToString();

        internal override DataSaver Serialize()
        {
            var ds = base.Serialize();
            ds.Args["object id"] = this.ObjectID.ToString();
            ds.Args["left"] = this.Left.ToString();
            ds.Args["top"] = this.Top.ToString();
            return ds;
        }
    }
    public class SWWidgetSizeChangedAction : UIAction
    {
        public float Width { get; set; }
        public float Height { get; set; }
        public long ObjectID { get; private set; }
        /// <summary>
        /// Same shape as the position action, with width and height saved under "width" and
        /// "height" next to "object id".
        /// </summary>
        public void Register(SharedResources sharedResources, long objectID, float width, float height)
        {
            this.Width = width;
            this.Height = height;
            ObjectID = objectID;
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Widget oid" + ObjectID.ToString() + ".Size = " + Width.ToString() + ", " + Height.ToString();

        internal override DataSaver Serialize()
        {
            var ds = base.Serialize();
            ds.Args["object id"] = this.ObjectID.ToString();
            ds.Args["width"] = this.Width.ToString();
            ds.Args["height"] = this.Height.ToString();
            return ds;
        }
    }
    public class SWWidgetRemovedAction : UIAction
    {
        public long ObjectID { get; private set; }
        public int PageIndex { get; private set; }
        /// <summary>
        /// Takes the page index before the object ID, the reverse of SWAddWidgetAction.Register;
        /// two int arguments swapped between the two still compile.
        /// </summary>
        public void Register(SharedResources sharedResources, int pageIndex, long objectID)
        {
            this.PageIndex = pageIndex;
            ObjectID = objectID;
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Remove Widget oid" + ObjectID.ToString() + " from p" + PageIndex.ToString();

        internal override DataSaver Serialize()
        {
            var ds = base.Serialize();
            ds.Args["object id"] = this.ObjectID.ToString();
            ds.Args["page index"] = this.PageIndex.ToString();
            return ds;
        }
    }
    public class SWAddWidgetAction : UIAction
    {
        public int PageIndex { get; private set; }
        public long ObjectID { get; private set; }
        public void Register(SharedResources sharedResources, long objectID, int pageIndex)
        {
            this.PageIndex = pageIndex;
            this.ObjectID = objectID;
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Add Widget oid" + ObjectID.ToString() + ", p";

        internal override DataSaver Serialize()
        {
            var ds = base.Serialize();
            ds.Args["object id"] = this.ObjectID.ToString();
            ds.Args["page index"] = this.PageIndex.ToString();
            return ds;
        }
    }

    public class SWWidgetChangeAction : UIAction
    {
        public long ObjectID { get; private set; }
        /// <summary>
        /// Free-form payload that Serialize attaches as a child node, not as Args.
        /// </summary>
        public DataSaver Message { get; private set; }
        public void Register(SharedResources sharedResources, long objectID, DataSaver message)
        {
            this.ObjectID = objectID;
            this.Message = message;
            this.Register(sharedResources, this);
        }
        /// <summary>
        /// Wraps a plain string in a new DataSaver and forwards to the overload above, so both
        /// forms serialize the same way.
        /// </summary>
        public void Register(SharedResources sharedResources, long objectID, string message)
            => this.Register(sharedResources, objectID, new DataSaver(message));

        public override string ToString() => "Add Widget oid" + ObjectID.ToString() + ", p";
        internal override DataSaver Serialize()
        {
            var ds = base.Serialize();
            ds.Args["object id"] = this.ObjectID.ToString();
            ds.Nodes.Add(this.Message);
            return ds;
        }
    }

    public class SWCreateWidgetAction : UIAction
    {
        public float Width { get; set; }
        public float Height { get; set; }
        /// <summary>
        /// Serialized with WidgetClass.ToString under "widget class id", so that text is what gets
        /// saved.
        /// </summary>
        public WidgetClass WidgetClassID { get; private set; }
        public float Left { get; private set; }
        public float Top { get; private set; }
        public void Register(SharedResources sharedResources, WidgetClass wclass, float left, float top, float width, float height)
        {
            this.WidgetClassID = wclass;
            this.Left = left;
            this.Top = top;
            this.Width = width;
            this.Height = height;
            this.Register(sharedResources, this);
        }
        public override string ToString() => "Add new widget Location = " + Left.ToString() + ", " + Top.ToString() + ", Size = " + Width.ToString() + ", " + Height.ToString();

        internal override DataSaver Serialize()
        {
            var ds = base.Serialize();
            ds.Args["widget class id"] = this.WidgetClassID.ToString();
            ds.Args["left"] = this.Left.ToString();
            ds.Args["top"] = this.Top.ToString();
            ds.Args["width"] = this.Width.ToString();
            ds.Args["height"] = this.Height.ToString();
            return ds;
        }
    }
}
