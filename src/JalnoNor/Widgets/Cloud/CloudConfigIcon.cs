/*
 * Provides a clickable icon that opens a settings dialog for a logger quantity's cloud WiFi
 * connection. begin must run before the first click, because the click handler uses the editor and
 * quantity that begin stores. Each click refreshes the SSID list from the device and then shows
 * the dialog. The dialog writes device properties such as "ssid" and "wifimode" through
 * setPropertyValue. CurrentSSID is shared between the setup code, the per-item selection handlers
 * and PopulateSSID, so the device's chosen network stays selected after the list is rebuilt.
 */
using System;
using System.Collections.Generic;
using JalnoNor.Graphics;
using System.Windows.Forms;
using System.Drawing;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.PhysLoggerMath.Quantity;
namespace JalnoNor.Widgets.Cloud
{
    public class CloudConfigIcon : RectangularPatch
    {
        /// <summary>
        /// Built in SetupEditor; it stays null until begin has been called.
        /// </summary>
        QuantityVisual editor;
        /// <summary>
        /// SSID list inside the dialog; PopulateSSID empties and refills it on every refresh.
        /// </summary>
        DXSelectionListBox ssidList;
        LoggerTerminalQuantity qty;
        /// <summary>
        /// Last known SSID, read from the device at setup and overwritten whenever the user picks a
        /// list item; PopulateSSID reselects it after rebuilding the list.
        /// </summary>
        string CurrentSSID = "";
        public CloudConfigIcon(string name, SharedResources themedResources, VisualState state) : 
            base(name, themedResources, state)
        {
            ImageAllignment = ContentAllignment.Center_ImageOnLeft;
            // The list is populated before the dialog opens, so it opens on a fresh scan.
            // PopulateSSID blocks while it waits for the device and shows its own busy box.
            OnClick += (s, e) =>
            {
                PopulateSSID();
                editor.ShowDialog(false);
            };
            
        }
        /// <summary>
        /// Stores the quantity that every property read and write goes through, then builds the
        /// dialog; this must happen before the icon is clicked.
        /// </summary>
        public void begin(LoggerTerminalQuantity manager)
        {
            qty = manager;
            SetupEditor(SharedResources);
        }
        void SetupEditor(SharedResources themedResources)
        {
            editor = QuantityVisual.BeginEditor(themedResources, qty, 600, 650);

            editor.AddTitle("PhysCloud Configuration");
            editor.AddSectionHeading("WiFi");
            // Read before the list has any items, so the first PopulateSSID can preselect it.
            CurrentSSID = qty.getPropertyValue("ssid");
            ssidList = (DXSelectionListBox)editor.AddOptionsListField("SSID",100);
            
            RectangularPatch refreshButton = new RectangularPatch("refresh button", themedResources, new VisualState()
            {
                Text = new DXString(themedResources, "Refresh", 18, false),
                Width = 130,
                Height = 40,
                Radius=-1
            });
            refreshButton.OnClick += (s, e) =>
            {
                // The refresh runs on a separate thread, so the button's click handler returns at
                // once instead of waiting for the device.
                new System.Threading.Thread(PopulateSSID).Start();
                
            };
            refreshButton.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            refreshButton.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            editor.AddCustomControls(refreshButton);

            DXSelectionListBox wifiModeOptions = (DXSelectionListBox)editor.AddOptionsListField("My WiFi uses",100);
            // Only the simple item is added with true, which matches the initial state set below
            // where the user ID and username fields start dimmed.
            DXListBoxItem simpleWifi = wifiModeOptions.AddItem("an SSID and password", null, true);
            DXListBoxItem eduroamWifi = wifiModeOptions.AddItem("a user name, ID and passowrd", null, false);

            editor.AddPropertyEditField("Password", "password", false);
            DXControl userid = editor.AddPropertyEditField("User ID", "userid", false);
            DXControl username = editor.AddPropertyEditField("Username", "username", false);

            // Both fields start at 0.3 opacity, the look used for the SSID-and-password mode.
            userid.VisualStates.SetOpacity(0.3f);
            username.VisualStates.SetOpacity(0.3f);

            // Each overlay takes its field's own width and height at origin 0,0, so it covers the
            // whole field.
            RectangularPatch overlay1 = new RectangularPatch("overlay1", themedResources, new VisualState(0, 0, userid.Width, userid.Height, 1) { FaceColor = new ThemedColor(Color.Black) });
            RectangularPatch overlay2 = new RectangularPatch("overlay2", themedResources, new VisualState(0, 0, username.Width, username.Height, 1));
            // The overlays cover the dimmed fields, so they take no input in this mode.
            userid.AddDXControl(overlay1);
            username.AddDXControl(overlay2);

            editor.AddPropertyEditField("Period", "period",true);
            

            // Simple mode writes wifimode "1", then dims the two credential fields again and puts
            // their overlays back.
            simpleWifi.OnSelected += (s,e) => { 
                qty.setPropertyValue("wifimode","1",3000);
                userid.VisualStates.SetOpacity(0.3f);
                userid.AddDXControl(overlay1);
                username.VisualStates.SetOpacity(0.3f);
                username.AddDXControl(overlay2);
            };
            // Credential mode writes wifimode "0", restores full opacity and removes the overlays
            // so the fields can be edited.
            eduroamWifi.OnSelected += (s, e) => {
                qty.setPropertyValue("wifimode", "0", 3000);
                userid.VisualStates.SetOpacity(1);
                userid.RemoveDXControl(overlay1);
                username.VisualStates.SetOpacity(1);
                username.RemoveDXControl(overlay2);
            };

        }
        /// <summary>
        /// The busy box stays open for the whole refresh. "refssid" asks the device for a count,
        /// with a longer wait of 10000, and then each name is read as "ssid0", "ssid1" and so on.
        /// For example, a reply of "3" leads to reads of ssid0, ssid1 and ssid2.
        /// </summary>
        private void PopulateSSID()
        {
            DXMessageBox dxb = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Refreshing SSIDs...", false).ShowDialog(true);
            const int pingHeight = 10000;
            
            string ses = qty.getPropertyValue("refssid", pingHeight);

            int seslen;
            try {
                // A reply that is not an integer closes the busy box and leaves the old list
                // untouched.
                seslen = int.Parse(ses);
            }
            catch { dxb.CloseDialog(); return; /* the device did not reply*/ }
            // A zero or negative count also keeps the previous list.
            if (seslen <= 0) { dxb.CloseDialog(); return; }

            List<string> ssids = new List<string>();
            for (int i = 0; i < seslen; i++)
                ssids.Add(qty.getPropertyValue("ssid" + i));

            // The items are detached as child controls first and then dropped from Items, so old
            // entries are neither drawn nor kept in the collection.
            foreach (DXListBoxItem ses_ in ssidList.Items)
                ssidList.RemoveDXControl(ses_);
            ssidList.Items.Clear();
            foreach (string ses_ in ssids)
            {
                DXListBoxItem item = ssidList.AddItem(ses_, null, false);
                // The handler sends the trimmed item text to the device as "ssid" and keeps the
                // untrimmed text in CurrentSSID.
                item.OnSelected += (s, e) =>
                {
                    qty.setPropertyValue("ssid", item.CurrentVisualState.Text.ToString().Trim(), 3000);
                    CurrentSSID = item.CurrentVisualState.Text.ToString();
                };
            }
            // Reselects the last known SSID among the new items, so a rescan does not lose the
            // current choice.
            ssidList.SelectAnItem(CurrentSSID,false);
            dxb.CloseDialog();
        }
    }
}
