/*
 * Builds a panel for one source of quantities: a device image at the top, then one 250 by 50 tile
 * per quantity stacked below it. AddQuantity builds a tile through makeQTile, appends it and grows
 * the panel. RemoveQuantity closes the gap and shrinks the panel. Each tile keeps its title and
 * symbol text in step with the quantity's property changes, and passes its icon's ghost start and
 * cancel on as this group's events.
 */
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalnoNor.Controls;

public class QuantitiesGroup : RectangularPatch
{
    /// <summary>
    /// Created on the first AddQuantity. RemoveQuantity relies on its insertion order to restack
    /// the tiles.
    /// </summary>
    public Dictionary<LoggerTerminalQuantity, DXControl> Tiles;
    public event EventHandler RequestToGoToWidgets;
    public event EventHandler RequestToGoToQsList;
    public DXImage DeviceImage { get; private set; }

    public QuantitiesGroup(string name, SharedResources themedResources, VisualState vs, DXImage deviceImage) : base(name, themedResources, vs)
    {
        DeviceImage = deviceImage;
        var deviceIconComp = new RectangularPatch("img", themedResources, new VisualState { Width = DeviceImage.Width, Height = DeviceImage.Height, Image = DeviceImage});
        // Width is at least 300, and the height leaves 20 below the image; tiles are stacked below
        // that.
        VisualStates.SetWidth(Math.Max(deviceImage.Width, 300), true);
        VisualStates.SetHeight((deviceImage.Height) + 20, true);
        AddDXControl(deviceIconComp);
    }

    public DXControl AddQuantity(LoggerTerminalQuantity q)
    {
        if (Tiles == null) Tiles = new Dictionary<LoggerTerminalQuantity, DXControl>();
        // A quantity that is already present is not added twice; the visual of its existing tile
        // is returned instead.
        if (Tiles.ContainsKey(q)) return Tiles[q].DXControls.OfType<QuantityVisual>().ToList()[0];
        DXControl tile = null;
        // Each tile goes 10 below the current height, and the height then grows by the tile's 50.
        // With a 100-high image, the height is 120, the first top is 130, the height becomes 170
        // and the next top is 180.
        tile = makeQTile(q, Height + 10, 0);
        VisualStates.IncrementHeight(tile.Height, true);
        AddDXControl(tile);
        Tiles[q] = tile;
        return tile.DXControls.OfType<QuantityVisual>().ToList()[0];
    }

    private DXControl makeQTile(LoggerTerminalQuantity q, float top, float left)
    {
        DXControl tile = new DXControl(q.Title + " tile", SharedResources, new VisualState { Left = left, Top = top, Width = 250, Height = 50 });
        var titleText = new RectangularPatch(q.Title + " title", SharedResources, new VisualState { Width = 200, Height = 20, Top = 5, Left = left + 55, Text = new DXString(q.Title, 20) })
        {
            ImageAllignment = RectangularPatch.ContentAllignment.MiddleLeft
        };
        var symbolText = new RectangularPatch(q.Title + " symbol", SharedResources, new VisualState { Width = 200, Height = 20, Left = left + 55, Top = 25, Text = new DXString(Graphics.MultilingualText.Parse(SharedResources, q.Symbol), 20) })
        {
            ImageAllignment = RectangularPatch.ContentAllignment.BottomLeft
        };
        var vxMain = q.Visual.MakeMainIcon();
        Subscription titleSub = null, symbolSub = null;
        titleSub = q.OnPropertyChanged.Subscribe(titleSub, "title", (PropertyChangeAction pe) => {
            titleText.VisualStates.SetText(q.Title);
        });
        symbolSub = q.OnPropertyChanged.Subscribe(symbolSub, "symbol", (PropertyChangeAction pe) => {
            symbolText.VisualStates.SetText(q.Symbol);
        });
        tile.AddDXControl(titleText, symbolText, vxMain);
        // Both handlers raise the event with this group as the sender, not the icon.
        vxMain.OnGhostStarted += (s, e) => { RequestToGoToWidgets?.Invoke(this, new EventArgs()); };
        vxMain.OnGhostCancelled += (s, e) => RequestToGoToQsList?.Invoke(this, new EventArgs());
        return tile;
    }

    internal void RemoveQuantity(LoggerTerminalQuantity q)
    {
        if (!Tiles.ContainsKey(q)) return;
        // Every tile after the removed one moves up to the top of the tile before it, closing the
        // gap, last first so each takes the top its neighbour had. This depends on the
        // dictionary's enumeration order matching insertion order.
        for (int i = Tiles.Keys.Count - 1; i > Tiles.Keys.ToList().IndexOf(q); i--) Tiles.Values.ToList()[i].VisualStates.SetTop(Tiles.Values.ToList()[i - 1].Top, true);
        RemoveDXControl(Tiles[q]);
        Tiles.Remove(q);
        // The panel shrinks to the bottom of its last remaining child, which after the restack is
        // the lowest tile or the image patch.
        VisualStates.SetHeight(DXControls.Last().Bottom, true);
    }
}
