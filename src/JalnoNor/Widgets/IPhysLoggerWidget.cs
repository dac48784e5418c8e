using System;
using JalnoNor.Controls;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;

namespace JalnoNor.Widgets
{
    /// <summary>
    /// A widget that can be placed on a page (WidgetHolder): it receives the logger's data
    /// updates, can be resized by the user, saves and resumes its session and can be attached to
    /// an external UI.
    /// </summary>
    public interface IPhysLoggerWidget
    {
        WidgetClass ClassID { get; }

        UIExtension UIExtension { get; set; }

        bool IgnoreStateChanges { get; }

        event EventHandler OnStateChanged;

        event EventHandler RequestToRemoveTheWidget;

        /// <summary>
        /// Where the widget is placed when the user adds it; a widget shows in the main view
        /// unless it says otherwise.
        /// </summary>
        ThemedPages.DisplayStyles MatchingDisplayStyle => ThemedPages.DisplayStyles.MainView;

        /// <summary>
        /// The control that shows this widget; every widget is itself a DXControl.
        /// </summary>
        DXControl AsDXControl() => (DXControl)this;

        /// <summary>
        /// Called every time the device publishes a data update.
        /// </summary>
        void FeedData(uint dataID);

        bool IsWidthValid(float v);

        bool IsHeightValid(float v);

        void NotifyUserResized();

        void NotifyTimeStopped();

        void NotifyWidgetRemoved();

        void AddedToPage(WidgetHolder widgetHolder, bool forceDontAddToExtension);

        void AttachToExternalUI(UIExtension uiExtension);

        void SaveSharedUIQStackUserID(int uIExtensionUserIndex);

        int GetSharedUIQStackSaveID();

        void SaveOutputQuantittiesUserID(int uIExtensionUserIndex);

        int GetOutputQuantitiesSaveID();

        void SaveSession(DataSaver ds);

        void ResumeSession(DataSaver ds);

        void OnQuantityRemovedFromHW(LoggerTerminalQuantity q);

        void OnDeviceRemovedFromHW(PhysInstrumentDevice d);
    }
}
