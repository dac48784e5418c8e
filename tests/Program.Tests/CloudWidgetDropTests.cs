/*
 * Drives a CloudWidget2 built for an emulated PhysCloud device on a virtual logger, reading its
 * private drop zone and column list by reflection and firing the zone's mouse handlers directly
 * instead of through real pointer input. Each test adds "PhysCloud" to the static
 * PhysLoggerMachine.DevicesToEmulate list before the logger begins, so the device turns up in
 * hw.Devices with the CloudHeader class ID. The tests cover which drops add a column, the limit of
 * one column per channel, and removal of the widget along with its own device.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JalnoNor;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets.Cloud;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, which matters here because each
    /// test changes the shared static DevicesToEmulate list.
    /// </summary>
    [Collection("emulation")]
    public class CloudWidgetDropTests
    {
        /// <summary>
        /// After a drop the PhysCloud widget's zone fades out with the pointer still counted inside
        /// it, so the next drag gets no enter (no preview column): its drop adds the column, and a
        /// leave before the enter removes nothing.
        /// </summary>
        [Fact]
        public void EachQuantityDroppedOnThePhysCloudWidgetAddsAColumn()
        {
            var sr = ProgramResources.WithForm;
            var hw = VirtualPhysLoggerHW.Create(sr, new SerialInstrumentFinder.VirtualDevice { InstrumentName = "virtual" });
            PhysLoggerMachine.DevicesToEmulate.Add("PhysCloud");
            hw.OnStateChanged += (s, e) => { };
            Assert.True(hw.begin(true));
            var widget = new CloudWidget2("PhysCloud", sr, hw, 0, 0, 1300, 600);
            sr.ParentForm.AddDXControl(widget);
            widget.begin(hw.Devices.Find(d => d.TryGetClassID() == ClassIDs.Defined.CloudHeader));

            // The private fields are looked up by name, so renaming either one in CloudWidget2
            // makes GetField return null and the test fail at run time.
            var zone = (DropZone)typeof(CloudWidget2).GetField("newQDropZone", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(widget);
            var columns = (List<QuantityColumn>)typeof(CloudWidget2).GetField("DataColumns", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(widget);
            // Each handler name is completed to a private DropZone method such as
            // DropZone_OnMouseEnter and called with the zone as sender and null event data, in the
            // order given.
            void drag(int q, params string[] handlers)
            {
                widget.AdvertizeDropZones(new QuantityVisual("q", sr, hw.quantities.Qs[q], new VisualState()));
                foreach (var h in handlers)
                    typeof(DropZone).GetMethod("DropZone_OnMouse" + h, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(zone, new object[] { zone, null });
            }

            // Traced: the first drag enters and drops, adding Qs[1]; the second drops with no
            // enter and still adds Qs[2]; the third's leading Leave removes nothing, so the list
            // ends as Qs[1], Qs[2], Qs[3].
            drag(1, "Enter", "Up");
            drag(2, "Up");
            Assert.Equal(hw.quantities.Qs.GetRange(1, 2), columns.ConvertAll(c => c.DroppedQuantity));
            drag(3, "Leave", "Enter", "Up");
            Assert.Equal(hw.quantities.Qs.GetRange(1, 3), columns.ConvertAll(c => c.DroppedQuantity));
        }

        /// <summary>
        /// Each column takes one of the PhysCloud's channels, never its manager; once every channel
        /// is taken the widget takes no more drops.
        /// </summary>
        [Fact]
        public void ThePhysCloudWidgetTakesNoDropOnceEveryChannelIsTaken()
        {
            var sr = ProgramResources.WithForm;
            PhysLoggerMachine.DevicesToEmulate.AddRange(new[] { "PhysCloud", "PhysWatt" });
            var hw = ProgramResources.StartVirtualLogger();
            var cloud = hw.Devices.Find(d => d.TryGetClassID() == ClassIDs.Defined.CloudHeader);
            var widget = new CloudWidget2("PhysCloud", sr, hw, 0, 0, 1300, 600);
            sr.ParentForm.AddDXControl(widget);
            widget.begin(cloud);
            var zone = (DropZone)typeof(CloudWidget2).GetField("newQDropZone", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(widget);
            var columns = (List<QuantityColumn>)typeof(CloudWidget2).GetField("DataColumns", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(widget);

            // One of the cloud's quantities is its manager, not a channel, so it is left out of
            // the count.
            int channels = cloud.Quantities.Count - 1;
            // Quantities of the cloud itself are skipped, and two more than the channel count are
            // offered so that the drops past the limit are tried.
            foreach (var q in hw.quantities.Qs.Where(q => !cloud.Quantities.Contains(q)).Take(channels + 2))
            {
                widget.AdvertizeDropZones(new QuantityVisual("q", sr, q, new VisualState()));
                // The public Notify methods are used here, where the first test calls the private
                // handlers by reflection.
                zone.NotifyMouseEnter(zone, null);
                zone.NotifyMouseUp(zone, null);
            }
            Assert.Equal(channels, columns.Count);
            Assert.DoesNotContain(columns, c => c.SurrogateCloudQuantity == cloud.TryGetManager());
            // Leaves the logger without a session for whichever test runs next.
            hw.ClearSession();
        }

        /// <summary>
        /// A PhysCloud widget from the Extensions menu (WidgetHolder.AddWidget) stays when another
        /// device goes and goes with its own, as MainForm.Startup.cs HW_OnHWDeviceRemoved tells it.
        /// </summary>
        [Fact]
        public void ThePhysCloudWidgetGoesWithItsOwnDeviceOnly()
        {
            var sr = ProgramResources.WithForm;
            PhysLoggerMachine.DevicesToEmulate.AddRange(new[] { "PhysCloud", "PhysWatt" });
            var hw = ProgramResources.StartVirtualLogger();
            var pages = new WidgetPagesCollection(sr, sr.ParentForm, 0, 0, 1366, 768);
            pages.OnStateChanged += (s, e) => { };
            var page = pages.AddNewPage(dontAnimate: true);
            // Sends device removals to every widget on the page.
            hw.OnHWDeviceRemoved += d => page.Widgets.ToList().ForEach(w => w.OnDeviceRemovedFromHW(d));
            var cloud = hw.Devices.Find(d => d.TryGetClassID() == ClassIDs.Defined.CloudHeader);
            var widget = new CloudWidget2("PhysCloud", sr, hw, 0, 0, 1300, 600);
            widget.begin(cloud);
            page.AddWidget(widget);

            // With two devices emulated, Single finds the PhysWatt; it would throw if there were
            // more or fewer.
            hw.RemoveDevice(hw.Devices.Single(d => d != cloud));
            Assert.Contains(widget, page.Widgets);
            hw.RemoveDevice(cloud);
            Assert.DoesNotContain(widget, page.Widgets);
            hw.ClearSession();
        }
    }
}
