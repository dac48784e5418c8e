/*
 * Base class for widgets whose output is a logger quantity set by hand. begin binds the widget to
 * a quantity, creating one on the hardware object when none is given. For a new quantity it fills
 * in a default title, symbol and class and, for buttons and switches, 0/1 soft limits.
 * AttachToExternalUI instead binds the widget to a quantity supplied by a UIExtension.
 * SetOutputValue hands values to one background thread, which writes the latest request to the
 * quantity, or to the extension's "uvalue" property when one is attached. Titles are kept in step
 * both ways between the title box and the quantity. Session data stores the extension indexes, the
 * quantity's index and the title text.
 */
using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using System;
using System.Threading;

namespace JalnoNor.Widgets;

public abstract class UserControlledQuantityDXControl : RectangularPatch, IPhysLoggerWidget
{

    /// <summary>
    /// Subclasses must create this before calling SetupTitleUpdate, ChangeTitle or SaveSession,
    /// since each of these uses it.
    /// </summary>
    protected DXTextBoxWrapper titleTB;
    public Subscription TitleChangeSubscription;
    public event EventHandler? OnStateChanged;
    public event EventHandler? RequestToRemoveTheWidget;

    public void NotifyStateChanged()
    {
        OnStateChanged?.Invoke(this, new EventArgs());
    }

    protected PhysLoggerHW HW;
    /// <summary>
    /// This is the widget's own state, such as the typed number or the switch's 0/1. Subclass
    /// SetOutputValue overrides may send a different, mapped number.
    /// </summary>
    protected float Value = 0;

    public bool IgnoreStateChanges { get; set; } = false;
    public LoggerTerminalQuantity TargetQuantity { get; private set; }

    /// <summary>
    /// Both indexes default to 1000 until a value is stored through the Save methods below or read
    /// back by ResumeSession.
    /// </summary>
    public int UIExtensionSharedQuantityStackUserIndex { get; set; } = 1000;
    public int UIExtensionOutputQuantityUserIndex { get; set; } = 1000;


    public UIExtension UIExtension { get; set; } = null;

    public virtual WidgetClass ClassID => WidgetClass.Unknown;

    public UserControlledQuantityDXControl(string name, SharedResources themedResources, PhysLoggerHW hw, float left, float top, float width, float height, VisualState visualstate) : base(name, themedResources, visualstate)
    {
        HW = hw;
    }

    /// <summary>
    /// When no quantity is passed, begin creates one, and only then are the default title, symbol,
    /// class and limits applied. A quantity passed in, as on session resume, keeps its stored
    /// settings.
    /// </summary>
    public virtual void begin(LoggerTerminalQuantity? qToWorkWith = null)
    {
        bool _calledFromConstructor = false;
        if (qToWorkWith == null)
        {
            qToWorkWith = HW.MakeNewQuantity(ClassIDs.Defined.TerminalQuantity, false);
            _calledFromConstructor = true;
        }
        TitleChangeSubscription = qToWorkWith.OnPropertyChanged.Subscribe(TitleChangeSubscription, "title", (PropertyChangeAction pe) =>
        {
            ChangeTitle(qToWorkWith.Title);
        });
        TargetQuantity = qToWorkWith;
        if (_calledFromConstructor)
        {
            switch (ClassID)
            {
                case WidgetClass.PushButton:
                    // A non-empty existing title is kept, and only an empty one is replaced with
                    // the default text.
                    TargetQuantity.Title = string.IsNullOrEmpty(TargetQuantity.Title.ActiveString) ? MultilingualText.Parse(SharedResources, "Push Button") : TargetQuantity.Title;
                    TargetQuantity.Symbol = "PB";
                    TargetQuantity.ClassID = ClassIDs.Defined.PushButton;
                    // Limits are stored as strings. The button and switch SetOutputValue overrides
                    // parse them back. Sliders and the manual value widget get no limits here.
                    TargetQuantity.setPropertyValue("{soft}max", "1");
                    TargetQuantity.setPropertyValue("{soft}min", "0");
                    break;
                case WidgetClass.ToggleSwitch:
                    TargetQuantity.Title = string.IsNullOrEmpty(TargetQuantity.Title.ActiveString) ? MultilingualText.Parse(SharedResources, "Toggle Switch") : TargetQuantity.Title;
                    TargetQuantity.Symbol = "TS";
                    TargetQuantity.ClassID = ClassIDs.Defined.ToggleButton;
                    TargetQuantity.setPropertyValue("{soft}max", "1");
                    TargetQuantity.setPropertyValue("{soft}min", "0");
                    break;
                case WidgetClass.HorizontalSlider:
                    TargetQuantity.Title = string.IsNullOrEmpty(TargetQuantity.Title.ActiveString) ? MultilingualText.Parse(SharedResources, "Slider") : TargetQuantity.Title;
                    TargetQuantity.Symbol = "SL";
                    TargetQuantity.ClassID = ClassIDs.Defined.HSlider;
                    break;
                case WidgetClass.VerticalSlider:
                    TargetQuantity.Title = string.IsNullOrEmpty(TargetQuantity.Title.ActiveString) ? MultilingualText.Parse(SharedResources, "Slider") : TargetQuantity.Title;
                    TargetQuantity.Symbol = "SL";
                    TargetQuantity.ClassID = ClassIDs.Defined.VSlider;
                    break;
                case WidgetClass.ManualQuantityValue:
                    TargetQuantity.Title = string.IsNullOrEmpty(TargetQuantity.Title.ActiveString) ? MultilingualText.Parse(SharedResources, "User Quantity") : TargetQuantity.Title;
                    TargetQuantity.Symbol = "x";
                    TargetQuantity.ClassID = ClassIDs.Defined.ManuallyChangableQuantity;
                    break;
            }
            // A visual generator is created only when the quantity has none or has the null
            // placeholder.
            if (TargetQuantity.Visual is Controls.Quantity.NullQuantityVisualGenerator || TargetQuantity.Visual == null)
            {
                TargetQuantity.Visual = Controls.Quantity.QuantityVisualGenerator.Create(SharedResources, TargetQuantity);
            }
        }
        // This runs after TargetQuantity is set, so the title subscription and the initial title
        // copy go to the new quantity.
        SetupTitleUpdate();
    }
    public void FeedData(uint dataID)
    {

    }

    Thread valueSetter;
    float valueSetRequest = 0;
    ManualResetEvent valueSetMRE = new ManualResetEvent(false);

    /// <summary>
    /// Only requests that differ from the last request are queued. Because the last request starts
    /// at 0, a first request of 0 returns here. The worker thread is created on the first request
    /// that gets through.
    /// </summary>
    public virtual void SetOutputValue(float valueToApply)
    {
        if (valueToApply == valueSetRequest) return;
        valueSetRequest = valueToApply;
        // Setting the event before the thread exists means the new thread's first WaitOne returns
        // at once and sends this value.
        valueSetMRE.Set();
        if (valueSetter == null)
        {
            valueSetter = new Thread(() =>
            {
                while (true)
                {
                    valueSetMRE.WaitOne();
                    // The event is reset right after waking. Requests that arrive during the write
                    // or the 200 ms sleep set it again, and cause one more pass that sends only
                    // the latest value. Writes are at least 200 ms apart, and skipped intermediate
                    // values are not sent.
                    valueSetMRE.Reset();
                    // With no extension, the value goes to the quantity, and the write is skipped
                    // if the quantity is null. With an extension, it is sent as text.
                    if (UIExtension == null) TargetQuantity?.setValueInSelectedUnits(valueSetRequest); else UIExtension.SetWidgetProp(this, "uvalue", valueSetRequest.ToString());
                    Thread.Sleep(200);
                }
            });
            // As a background thread, its endless loop does not keep the process alive.
            valueSetter.IsBackground = true;
            valueSetter.Start();
        }
    }

    public abstract bool IsWidthValid(float v);
    public abstract bool IsHeightValid(float v);

    public void NotifyTimeStopped()
    {

    }
    public void NotifyWidgetRemoved()
    {
        // The quantity is removed from the hardware and then the reference is dropped.
        HW.RemoveQuantity(TargetQuantity);
        TargetQuantity = null;
    }

    public void SaveSharedUIQStackUserID(int uIExtensionUserIndex)
    {
        UIExtensionSharedQuantityStackUserIndex = uIExtensionUserIndex;
    }
    public int GetSharedUIQStackSaveID()
    {
        return UIExtensionSharedQuantityStackUserIndex;
    }
    public void SaveOutputQuantittiesUserID(int uIExtensionUserIndex)
    {
        UIExtensionOutputQuantityUserIndex = uIExtensionUserIndex;
    }
    public int GetOutputQuantitiesSaveID()
    {
        return UIExtensionOutputQuantityUserIndex;
    }

    public virtual void SaveSession(DataSaver ds)
    {
        ds.Args["UIExtensionSharedQuantitiesUserIndex"] = UIExtensionSharedQuantityStackUserIndex.ToString();
        ds.Args["UIExtensionOutputQuantitiesUserIndex"] = UIExtensionOutputQuantityUserIndex.ToString();
        // Uses -1 when there is no quantity. Otherwise the index is used at resume to look up
        // HW.quantities.Qs.
        ds.Args["q index"] = TargetQuantity == null ? "-1" : TargetQuantity.QIndex.ToString();
        ds.Args["title"] = (string)titleTB.VisualStates.CurrentVisualState.Text.UniversalText;
    }
    public virtual void ResumeSession(DataSaver ds)
    {
        UIExtensionSharedQuantityStackUserIndex = int.Parse(ds.Args["UIExtensionSharedQuantitiesUserIndex"]);
        UIExtensionOutputQuantityUserIndex = int.Parse(ds.Args["UIExtensionOutputQuantitiesUserIndex"]);
        int qIndex;
        string qIndexStr = ds.Args["q index"];
        qIndex = int.Parse(qIndexStr);
        // An index of 0 or more rebinds through the virtual begin, so subclass subscriptions are
        // set up as well. This needs the same quantity at that index as at save time.
        if (qIndex >= 0) begin(HW.quantities.Qs[qIndex]); else SetupTitleUpdate();
        // The saved title is applied after begin, which may already have copied the quantity's
        // title into the box.
        titleTB.VisualStates.SetText(ds.Args["title"]);
    }

    public virtual void AttachToExternalUI(UIExtension uiExtension)
    {
        UIExtension = uiExtension;
        // The extension's quantity replaces TargetQuantity. Because UIExtension is now set, the
        // worker thread routes values to the extension.
        TargetQuantity = UIExtension.AttachOutputQuantity(this);
    }

    public void AddedToPage(Controls.WidgetHolder widgetHolder, bool forceDontAddToExtension)
    {
    }

    protected string round(float v)
    {
        return SharedResources.FormatNumber(v);
    }

    /// <summary>
    /// Edits in the title box flow through ChangeTitle to the quantity and the extension label.
    /// Title changes on the quantity flow back through ChangeTitle to the box. The current quantity
    /// title is copied in at once.
    /// </summary>
    public void SetupTitleUpdate()
    {
        titleTB.OnTextChanged += (s, e) =>
        {
            ChangeTitle(titleTB.Text);
            NotifyStateChanged();
        };
        if (TargetQuantity != null)
        {
            TargetQuantity.OnPropertyChanged.Subscribe(null, "title", (PropertyChangeAction a) =>
            {
                ChangeTitle(a.NewValue);
            });
            ChangeTitle(TargetQuantity.Title);
        }
    }
    /// <summary>
    /// The quantity's title and the extension label are updated only when a quantity is bound. The
    /// title box text is updated in every case.
    /// </summary>
    public void ChangeTitle(string str)
    {
        if (TargetQuantity != null)
        {
            TargetQuantity.Title = MultilingualText.Parse(SharedResources, str);
            UIExtension?.SetWidgetProp(this, "label", TargetQuantity.ShortTitleWithUnit);
        }
        titleTB.Text = str;
    }

    bool inNotifyUserResized = false;
    public void NotifyUserResized()
    {
        // Nested calls made during layout return here at once, so each resize runs the layout
        // override a single time.
        if (inNotifyUserResized) return;
        inNotifyUserResized = true;
        NotifyUserResized(true);
        inNotifyUserResized = false;
    }

    public abstract void NotifyUserResized(bool autoLimit);

    public void OnQuantityRemovedFromHW(LoggerTerminalQuantity q)
    {
        // Only the widget's own quantity is dropped, and the title subscription made in begin is
        // then cancelled.
        if (q == TargetQuantity)
        {
            TargetQuantity = null;
            TitleChangeSubscription.Cancel();
        }
    }

    public void OnDeviceRemovedFromHW(PhysInstrumentDevice d)
    {
    }
}
