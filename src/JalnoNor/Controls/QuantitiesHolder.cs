/*
 * Lays out groups of quantity tiles on a canvas: one group for hardware quantities, one for
 * quantities with no parent device, and one per parent device. Each group is a QuantitiesGroup
 * whose two request events are forwarded as this control's own. New software and device groups are
 * placed by MakeSpaceForNewGroup on a grid of step gs. It first looks for a free spot, and failing
 * that it moves one or two existing groups out of the way and animates them to their new places.
 * RemoveQuantity finds the group that owns a quantity and drops that group once it has no tiles.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace JalnoNor.Controls;

public class QuantitiesHolder : DXControl
{
    /// <summary>
    /// Keyed by the quantity's ParentDevice, so all quantities of one device share a group. The
    /// hardware and software groups are kept apart from this map.
    /// </summary>
    Dictionary<PhysInstrumentDevice, QuantitiesGroup> DeviceGroups = new();
    QuantitiesGroup HWQsContainer;
    QuantitiesGroup SWQsContainer;

    public event EventHandler RequestToGoToWidgets;
    public event EventHandler RequestToGoToQsList;
    /// <summary>
    /// Grid step for MakeSpaceForNewGroup. Candidate positions advance by it, and group sizes are
    /// rounded with it.
    /// </summary>
    int gs = 50;

    public QuantitiesHolder(string name, SharedResources themedResources, VisualState vs) : base(name, themedResources, vs)
    {

    }

    /// <summary>
    /// Quantities with no visual, or with the null visual generator, get no tile. The hardware
    /// group is created on the first accepted quantity.
    /// </summary>
    public void AddHWQuantity(PhysLoggerMath.Quantity.LoggerTerminalQuantity q)
    {
        if (q.Visual == null) return;
        if (q.Visual is Quantity.NullQuantityVisualGenerator) return;
        if(HWQsContainer == null)
        {
            // This group is not passed to MakeSpaceForNewGroup, so it keeps the position 15,25 it
            // is built with.
            HWQsContainer = new QuantitiesGroup("hwq", SharedResources, new VisualState { Left = 15, Top = (25)}, SharedResources.GetDXImage("d_Icon_PhysLogger"));
            AddDXControl(HWQsContainer);
            // Forwarding keeps the group as the sender, so handlers of this control see which
            // group asked.
            HWQsContainer.RequestToGoToWidgets += (s, e) => RequestToGoToWidgets?.Invoke(s, e);
            HWQsContainer.RequestToGoToQsList += (s, e) => RequestToGoToQsList?.Invoke(s, e);
        }
        HWQsContainer.AddQuantity(q);
    }


    /// <summary>
    /// Returns the tile's visual, or null when the quantity is filtered out and no tile is made.
    /// </summary>
    public DXControl AddQuantity(PhysLoggerMath.Quantity.LoggerTerminalQuantity q)
    {
        if (q.Visual == null) return null;
        if (q.Visual is Quantity.NullQuantityVisualGenerator) return null;
        // Quantities without a parent device all go into the one software group.
        if (q.ParentDevice == null)
        {
            if(SWQsContainer == null)
            {
                SWQsContainer = new QuantitiesGroup("swq", SharedResources, new VisualState { Left = 15, Top = (25) }, SharedResources.GetDXImage("d_Icon_PhysLoggerSoftware"));
                AddDXControl(SWQsContainer);
                SWQsContainer.RequestToGoToWidgets += (s, e) => RequestToGoToWidgets?.Invoke(s, e);
                SWQsContainer.RequestToGoToQsList += (s, e) => RequestToGoToQsList?.Invoke(s, e);
                // The group is assigned to SWQsContainer before this call, so MakeSpaceForNewGroup
                // counts it among the groups it checks against, at its constructed 15,25
                // rectangle.
                MakeSpaceForNewGroup(SWQsContainer, false);
            }
            return SWQsContainer.AddQuantity(q);
        }
        // Device quantities are grouped, except those of these class IDs.
        if (((ClassIDs.Defined)q.ClassID == ClassIDs.Defined.CloudHeader || (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.PhysCloudQuantity || (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.UIExtensionComQuantity) || (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.UIExtensionUnit) return null;
        if (!DeviceGroups.ContainsKey(q.ParentDevice))
        {
            QuantitiesGroup g = null;
            // The device image comes from the first quantity's visual that creates the group;
            // later quantities of the same device reuse this group and its image.
            g = new QuantitiesGroup(q.ParentDevice.TryGetClassID() + " group", SharedResources, new VisualState { Left = 15, Top = (25) }, q.Visual.GetDeviceImage());
            if (g != null)
            {
                AddDXControl(g);
                g.RequestToGoToWidgets += (s, e) => RequestToGoToWidgets?.Invoke(s, e);
                g.RequestToGoToQsList += (s, e) => RequestToGoToQsList?.Invoke(s, e);
                DeviceGroups.Add(q.ParentDevice, g);
                // The group is added to DeviceGroups first, so here too it is part of the list
                // MakeSpaceForNewGroup checks.
                MakeSpaceForNewGroup(g, false);
            }
        }
        return DeviceGroups[q.ParentDevice].AddQuantity(q);
    }

    /// <summary>
    /// Checks the hardware group, then the software group, then the device groups, and stops at the
    /// first group holding the quantity. A quantity in no group is ignored. The other groups keep
    /// their positions; nothing is laid out again.
    /// </summary>
    public void RemoveQuantity(LoggerTerminalQuantity q)
    {
        if (HWQsContainer != null && HWQsContainer.Tiles.ContainsKey(q))
        {
            HWQsContainer.RemoveQuantity(q);
            if (HWQsContainer.Tiles.Count == 0)
            {
                // An emptied group is removed and its reference cleared, so the next quantity of
                // that kind builds a fresh group that is placed again.
                RemoveDXControl(HWQsContainer);
                HWQsContainer = null;
            }
            return;
        }
        if (SWQsContainer != null && SWQsContainer.Tiles.ContainsKey(q))
        {
            SWQsContainer.RemoveQuantity(q);
            if (SWQsContainer.Tiles.Count == 0)
            {
                RemoveDXControl(SWQsContainer);
                SWQsContainer = null;
            }
            return;
        }
        // The return right after DeviceGroups.Remove ends the enumeration, so the dictionary is
        // never enumerated again after it is changed.
        foreach (var h in DeviceGroups)
        {
            if (h.Value.Tiles.ContainsKey(q))
            {
                h.Value.RemoveQuantity(q);
                if (h.Value.Tiles.Count == 0)
                {
                    RemoveDXControl(h.Value);
                    DeviceGroups.Remove(h.Key);
                }
                return;
            }
        }
    }

    /// <summary>
    /// A target rectangle for one group, which is applied by animating that group into it.
    /// </summary>
    struct ReplaceProposal
    {
        public DXControl Widget;
        public Rectangle Position;
    }

    struct qwRect
    {
        public Widgets.IPhysLoggerWidget W;
        public Rectangle Rect;
        public WidgetHolder.Score E;
    }

    /// <summary>
    /// Places newW in three stages. First it scans for a grid spot that overlaps no group. If none
    /// is free, with one group it tries moving that group; with several groups it tries moving
    /// pairs of them. In each case it keeps the choice with the least total displacement. It
    /// returns true when a placement is made, and also when there are no groups at all. It returns
    /// false when nothing fits.
    /// </summary>
    internal bool MakeSpaceForNewGroup(QuantitiesGroup newW, bool animate = true)
    {
        List<QuantitiesGroup> validGroups = DeviceGroups.Values.ToList();
        if (HWQsContainer != null) validGroups.Add(HWQsContainer);
        if (SWQsContainer != null) validGroups.Add(SWQsContainer);

        float maxW = 0, maxH = 0;
        int rcd = 0;
        // The size is rounded down to the grid, then grows by gs minus gs/4, which is 38. For
        // example, a height of 120 gives 2 times 50 minus 12 plus 50, which is 138. A width of 300
        // gives 338.
        maxH = ((int)(newW.AsDXControl().Height / gs)) * gs - (gs / 4) + gs;
        maxW = ((int)(newW.AsDXControl().Width / gs)) * gs - (gs / 4) + gs;
        int rh = (int)maxH;
        int rw = (int)maxW;

        // Rows start at 25 and columns at 0, stepping by gs, and are scanned top row first, left
        // to right. For a height of 400 and rh of 138, only the rows 25 through 225 fit, since yt
        // plus rh must not exceed 400.
        int ytResultLoopCapacity = (int)(((int)Height / gs) * gs);
        int xtResultLoopCapcity = (int)(((int)Width / gs) * gs);
        //new free space
        for (int yt = 25; yt <= ytResultLoopCapacity; yt = yt + gs)
        {
            if (yt + rh > Height)
            {
                rcd++;
                continue;
            }
            for (int xt = 0; xt <= xtResultLoopCapcity; xt = xt + gs)
            {
                if (xt + rw > Width)
                {
                    rcd++;
                    continue;
                }
                Rectangle nRect = new Rectangle(xt, yt, rw, rh);
                bool valid = true;
                for (int i = 0; i < validGroups.Count; i++)
                {
                    QuantitiesGroup w = validGroups.ElementAt(i);
                    int wl = (int)w.AsDXControl().Left;
                    int wt = (int)w.AsDXControl().Top;
                    int wh = (int)w.AsDXControl().Height;
                    int ww = (int)w.AsDXControl().Width;
                    rcd++;
                    // System.Drawing IntersectsWith counts only overlapping interiors, so a
                    // candidate that merely touches a group's edge still counts as free.
                    if (nRect.IntersectsWith(new Rectangle(wl, wt, ww, wh))) valid = false;
                }
                // The first free spot in scan order is taken; there is no search for a better one.
                if(valid)
                {
                    if (animate)
                    {
                        // When animating, the group starts as a zero-size point at the centre of
                        // the target and grows into the full rectangle.
                        newW.AsDXControl().VisualStates.SetLeft(xt + rw / 2, true);
                        newW.AsDXControl().VisualStates.SetTop(yt + rh / 2, true);
                        newW.AsDXControl().VisualStates.SetWidth(0, true);
                        newW.AsDXControl().VisualStates.SetHeight(0, true);

                        var resVS = newW.AsDXControl().CurrentVisualState.Clone();
                        resVS.Left = xt;
                        resVS.Top = yt;
                        resVS.Width = rw;
                        resVS.Height = rh;
                        newW.AsDXControl().VisualStates.AnimateInto(resVS, VisualState.MixType.EaseInEaseOut, 300);
                    }
                    else
                    {
                        newW.AsDXControl().VisualStates.SetLeft(xt, true);
                        newW.AsDXControl().VisualStates.SetTop(yt, true);
                        newW.AsDXControl().VisualStates.SetWidth(rw, true);
                        newW.AsDXControl().VisualStates.SetHeight(rh, true);
                    }
                    return true;
                }
            }
        }

        //replace existing group
        if (validGroups.Count == 0)
        {
            // With no groups to move, it reports success and leaves newW where it was.
            return true;
        }
        else if(validGroups.Count == 1)
        {
            // With one other group, that group is moved while keeping its size, and newW takes a
            // fixed narrow width.
            ReplaceProposal rpNew = new(), rpO = new();
            int minShiftSum = int.MaxValue;
            bool found = false;
            QuantitiesGroup exist = validGroups.ElementAt(0);
            int eh = (int)exist.AsDXControl().Height;
            int ew = (int)exist.AsDXControl().Width;
            List<int> reasonableOY = new();
            // reasonableOY collects left positions for the existing group, and reasonableOX
            // collects top positions. They step by gs to the right or down while the group stays
            // inside the canvas, and to the left or up while the position stays at or above 0.
            // Offset 0 adds its current position.
            for (int ix = 0; ix < Width / gs; ix++)
            {
                if (exist.AsDXControl().Left + ew + ix * gs <= Width) reasonableOY.Add((int)exist.AsDXControl().Left + ix * gs);
                if (exist.AsDXControl().Left - ix * gs >= 0) reasonableOY.Add((int)exist.AsDXControl().Left - ix * gs);
            }
            reasonableOY = reasonableOY.Distinct().ToList();
            List<int> reasonableOX = new();
            for (int iy = 0; iy < Height / gs; iy++)
            {
                if (exist.AsDXControl().Top + eh + iy * gs <= Height) reasonableOX.Add((int)exist.AsDXControl().Top + iy * gs);
                if (exist.AsDXControl().Top - iy * gs >= 0) reasonableOX.Add((int)exist.AsDXControl().Top - iy * gs);
            }
            reasonableOX = reasonableOX.Distinct().ToList();

            foreach (var oX in reasonableOY)
                foreach (var oY in reasonableOX)
                {
                    int nh = (int)maxH;
                    // The new group is made 50 plus 38, which is 88 wide, whatever its own width
                    // is.
                    int nw = gs + (gs - (gs / 4));
                    int ytReplaceLoopCapacity = (int)(((int)Height / gs) * gs);
                    int xtReplaceLoopCapacity = (int)(((int)Width / gs) * gs);
                    //new free space
                    for (int yt = 25; yt <= ytReplaceLoopCapacity; yt = yt + gs)
                    {
                        if (yt + nh > Height)
                        {
                            rcd++;
                            continue;
                        }
                        for (int xt = 0; xt <= xtReplaceLoopCapacity; xt = xt + gs)
                        {
                            if (xt + nw > Width)
                            {
                                rcd++;
                                continue;
                            }
                            bool valid = true;
                            Rectangle newWRect = new Rectangle(xt, yt, nw, nh);
                            Rectangle oldWRect = new Rectangle(oX, oY, ew, eh);
                            rcd++;
                            // Only the moved group is tested for overlap here; no other groups
                            // exist in this case.
                            if (newWRect.IntersectsWith(oldWRect)) valid = false;
                            if (valid)
                            {
                                int nh2 = eh, nw2 = ew;
                                int shiftSum = 0;
                                shiftSum += (int)Math.Abs(exist.AsDXControl().Left - oX);
                                shiftSum += (int)Math.Abs(exist.AsDXControl().Top - oY);
                                shiftSum += (int)Math.Abs(exist.AsDXControl().Width - ew);
                                shiftSum += (int)Math.Abs(exist.AsDXControl().Height - eh);
                                // The width and height terms are 0 here, because ew and eh are the
                                // current size. The sum therefore measures only the move. It does
                                // not depend on xt and yt, so for each candidate move the first
                                // fitting slot is kept. A later candidate must be strictly smaller
                                // to win, so ties go to the first one found.
                                if (shiftSum < minShiftSum)
                                {
                                    minShiftSum = shiftSum;
                                    rpNew = new ReplaceProposal()
                                    {
                                        Position = new Rectangle((int)xt, (int)yt, (int)nw, (int)nh),
                                        Widget = newW
                                    };
                                    rpO = new ReplaceProposal()
                                    {
                                        Position = new Rectangle((int)oX, (int)oY, (int)nw2, (int)nh2),
                                        Widget = exist
                                    };
                                    found = true;
                                }
                            }
                        }
                    }
                }

            if(found)
            {
                // newW is set to zero size at the bottom-right corner of its target before growing
                // into it.
                newW.AsDXControl().VisualStates.SetLeft(rpNew.Position.X + rpNew.Position.Width, true);
                newW.AsDXControl().VisualStates.SetTop(rpNew.Position.Y + rpNew.Position.Height, true);
                newW.AsDXControl().VisualStates.SetWidth(0, true);
                newW.AsDXControl().VisualStates.SetHeight(0, true);


                // Both groups are animated together into their chosen rectangles.
                foreach (var e in new ReplaceProposal[] { rpNew, rpO })
                {
                    var rp = e;
                    var resVS = rp.Widget.CurrentVisualState.Clone();
                    resVS.Left = rp.Position.X;
                    resVS.Top = rp.Position.Y;
                    resVS.Width = rp.Position.Width;
                    resVS.Height = rp.Position.Height;
                    rp.Widget.VisualStates.AnimateInto(resVS, VisualState.MixType.EaseInEaseOut, 300);
                }
                return true;
            }
        }
        else if(validGroups.Count > 1)
        {
            // With several groups, it tries every pair of groups exist and exist2, including a
            // group paired with itself, and every candidate position of each, scanning the grid
            // for newW at its rounded full size.
            ReplaceProposal WRPNew = new(), WRPExist = new(), WRPExist2 = new();
            int minShiftSum = int.MaxValue;
            bool found = false;
            // Once 500 ms have passed since this point, needBreak stops the grid scans. The
            // candidate loops still run, but they scan nothing, so the best proposal found so far
            // is used.
            DateTime needReturn = DateTime.Now;
            bool needBreak = false;
            int res = 0;
            int resR = 0;
            foreach (QuantitiesGroup exist in validGroups)
            {
                int eh = (int)exist.AsDXControl().Height;
                int ew = (int)exist.AsDXControl().Width;
                List<int> reasonableOY = new();
                for (int ix = 0; ix < Width / gs; ix++)
                {
                    // Same candidate rule as the single-group case, written with Right and Bottom
                    // in place of Left plus width and Top plus height.
                    if (exist.AsDXControl().Right + ix * gs <= Width) reasonableOY.Add((int)exist.AsDXControl().Left + ix * gs);
                    if (exist.AsDXControl().Left - ix * gs >= 0) reasonableOY.Add((int)exist.AsDXControl().Left - ix * gs);
                }
                reasonableOY = reasonableOY.Distinct().ToList();
                List<int> reasonableOX = new();
                for (int iy = 0; iy < Height / gs; iy++)
                {
                    if (exist.AsDXControl().Bottom + iy * gs <= Height) reasonableOX.Add((int)exist.AsDXControl().Top + iy * gs);
                    if (exist.AsDXControl().Top - iy * gs >= 0) reasonableOX.Add((int)exist.AsDXControl().Top - iy * gs);
                }
                reasonableOX = reasonableOX.Distinct().ToList();

                foreach (var oX in reasonableOY)
                    foreach (var oY in reasonableOX)
                    {
                        if ((DateTime.Now - needReturn).TotalMilliseconds > 500) { needBreak = true; }
                        foreach (QuantitiesGroup exist2 in validGroups)
                        {
                            int eh2 = (int)exist2.AsDXControl().Height;
                            int ew2 = (int)exist2.AsDXControl().Width;
                            List<int> reasonableOY2 = new();
                            for (int ix = 0; ix < Width / gs; ix++)
                            {
                                if (exist2.AsDXControl().Right + ix * gs <= Width) reasonableOY2.Add((int)exist2.AsDXControl().Left + ix * gs);
                                if (exist2.AsDXControl().Left - ix * gs >= 0) reasonableOY2.Add((int)exist2.AsDXControl().Left - ix * gs);
                            }
                            reasonableOY2 = reasonableOY2.Distinct().ToList();
                            List<int> reasonableOX2 = new();
                            for (int iy = 0; iy < Height / gs; iy++)
                            {
                                if (exist2.AsDXControl().Bottom + iy * gs <= Height) reasonableOX2.Add((int)exist2.AsDXControl().Top + iy * gs);
                                if (exist2.AsDXControl().Top - iy * gs >= 0) reasonableOX2.Add((int)exist2.AsDXControl().Top - iy * gs);
                            }
                            reasonableOX2 = reasonableOX2.Distinct().ToList();
                            foreach (var oX2 in reasonableOY2)
                                foreach (var oY2 in reasonableOX2)
                                {
                                    if ((DateTime.Now - needReturn).TotalMilliseconds > 500) { needBreak = true; }
                                    int nh = (int)maxH;
                                    int nw = (int)maxW;
                                    int ytReplaceLoopCapacity = (int)(((int)Height / gs) * gs);
                                    int xtReplaceLoopCapacity = (int)(((int)Width / gs) * gs);
                                    //new free space
                                    for (int yt = 25; yt <= ytReplaceLoopCapacity && !needBreak; yt = yt + gs)
                                    {
                                        if (yt + nh > Height)
                                        {
                                            rcd++;
                                            continue;
                                        }
                                        for (int xt = 0; xt <= xtReplaceLoopCapacity && !needBreak; xt = xt + gs)
                                        {
                                            if (xt + nw > Width)
                                            {
                                                rcd++;
                                                continue;
                                            }
                                            bool valid = true;
                                            Rectangle newWRect = new Rectangle(xt, yt, nw, nh);
                                            // In the overlap test, exist stands at its candidate
                                            // position and every other group stands where it is
                                            // now.
                                            for (int i = 0; i < validGroups.Count; i++)
                                            {
                                                QuantitiesGroup w = validGroups.ElementAt(i);
                                                int wl = (int)w.AsDXControl().Left;
                                                int wt = (int)w.AsDXControl().Top;
                                                int wh = (int)w.AsDXControl().Height;
                                                int ww = (int)w.AsDXControl().Width;
                                                if (w == exist)
                                                {
                                                    wl = oX;
                                                    wt = oY;
                                                    wh = eh;
                                                    ww = ew;
                                                }
                                                rcd++;
                                                if (newWRect.IntersectsWith(new Rectangle(wl, wt, ww, wh))) valid = false;
                                            }
                                            if (valid)
                                            {
                                                resR++;
                                                // The sum adds the moves of both exist and exist2.
                                                // As in the single-group case, the size terms stay
                                                // 0.
                                                int shiftSum = 0;
                                                shiftSum += (int)Math.Abs(exist.AsDXControl().Left - oX);
                                                shiftSum += (int)Math.Abs(exist.AsDXControl().Top - oY);
                                                shiftSum += (int)Math.Abs(exist.AsDXControl().Width - ew);
                                                shiftSum += (int)Math.Abs(exist.AsDXControl().Height - eh);
                                                shiftSum += (int)Math.Abs(exist2.AsDXControl().Left - oX2);
                                                shiftSum += (int)Math.Abs(exist2.AsDXControl().Top - oY2);
                                                shiftSum += (int)Math.Abs(exist2.AsDXControl().Width - ew2);
                                                shiftSum += (int)Math.Abs(exist2.AsDXControl().Height - eh2);
                                                if (shiftSum < minShiftSum)
                                                {
                                                    res++;
                                                    minShiftSum = shiftSum;
                                                    WRPNew = new ReplaceProposal()
                                                    {
                                                        Position = new Rectangle((int)xt, (int)yt, (int)nw, (int)nh),
                                                        Widget = newW
                                                    };
                                                    WRPExist = new ReplaceProposal()
                                                    {
                                                        Position = new Rectangle((int)oX, (int)oY, (int)ew, (int)eh),
                                                        Widget = exist
                                                    };
                                                    // When exist2 is exist, it gets exist's candidate
                                                    // rectangle, so both proposals for that group agree.
                                                    WRPExist2 = new ReplaceProposal()
                                                    {
                                                        Position = exist2 == exist ? new Rectangle((int)oX, (int)oY, (int)ew, (int)eh) : new Rectangle((int)oX2, (int)oY2, (int)ew2, (int)eh2),
                                                        Widget = exist2
                                                    };
                                                    found = true;
                                                }
                                            }
                                        }
                                    }
                                }
                        }

                    }
            }
            if (found)
            {
                // newW is not reset to zero size here; it animates from its current rectangle, and
                // the moved groups animate from theirs.
                foreach (var e in new ReplaceProposal[] { WRPNew, WRPExist, WRPExist2 })
                {
                    var rp = e;
                    var resVS = rp.Widget.CurrentVisualState.Clone();
                    resVS.Left = rp.Position.X;
                    resVS.Top = rp.Position.Y;
                    resVS.Width = rp.Position.Width;
                    resVS.Height = rp.Position.Height;
                    rp.Widget.VisualStates.AnimateInto(resVS, VisualState.MixType.EaseInEaseOut, 300);
                }
                return true;
            }
        }

        // Reached when no free spot exists and no move made room.
        return false;
    }
}
