/*
 * A table column: a title box, a container of cell controls listed in order in DataPoints, and the
 * quantity whose values it shows. Setting DroppedQuantity links the title text and the quantity's
 * title both ways. Removing a row fades its cell out and slides the cells below it up on a
 * background thread. In erase mode, a clickable red curtain over each cell raises
 * OnRequestToRemoveRow with that cell's current index, so the owner can remove the same row from
 * every column.
 */
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace JalnoNor.Widgets.ManualQuantityValue
{
    public class Column:RectangularPatch
    {
        #region Member Variables

        protected RectangularPatch Title;
        /// <summary>
        /// Holds the cell controls; SetScroll moves it vertically, and faded-out cells are removed
        /// from it.
        /// </summary>
        public DXControl DataContainer;

        #endregion

        #region Public Events
        public delegate void TableEntryRemovalHandler(int index);
        public event TableEntryRemovalHandler OnRequestToRemoveRow;

        #endregion

        #region Public Properties
        LoggerTerminalQuantity _q;
        Subscription titleChangeSubscription;
        /// <summary>
        /// Cancels the previous title subscription before subscribing to the new quantity's "title"
        /// property. The text handler strips " (symbol)" before parsing, so "Force (N)" with symbol
        /// N becomes the title "Force".
        /// </summary>
        public virtual LoggerTerminalQuantity DroppedQuantity
        {
            get => _q;
            set
            {
                _q = value;
                titleChangeSubscription?.Cancel();

                (Title as DXTextBoxWrapper).OnTextChanged += (s, e) =>
                    { _q.Title = MultilingualText.Parse(SharedResources, (Title as DXTextBoxWrapper).Text.Replace(" (" + _q.Unit.Selected.Symbol + ")", "")); };

                titleChangeSubscription = _q.OnPropertyChanged.Subscribe(titleChangeSubscription, "title",delegate (PropertyChangeAction pe)
               { (Title as DXTextBoxWrapper).Text = DroppedQuantity.TitleWithUnit; });

            }
        }
        public bool IsErasing
        {
            get;
            internal set;
        }


        #endregion


        #region Public methods

        public List<DXControl> DataPoints = new List<DXControl>();
        public Column(string name, SharedResources themedResources,  VisualState vs) : base(name, themedResources, vs)
        {

        }


        public virtual void RemoveEntryAt(int index)
        {

            // The removed cell's top is kept so the slide can move the next cell exactly into its
            // place.
            float t= DataPoints[index].Top;

            DXControl cell = DataPoints[index];
            // The cell leaves the container only after the 200 ms fade, but it leaves DataPoints
            // at once, so later indices shift immediately.
            DataPoints[index].FadeOut(200,()=> DataContainer.RemoveDXControl(cell));
            DataPoints.RemoveAt(index);


            // The cells to move are taken now, so rows added or removed during the slide
            // do not change which cells move.
            DXControl[] moving = DataPoints.Skip(index).ToArray();
            // When the last row was removed there is nothing below it to slide.
            if(index<DataPoints.Count)
            new Thread(() =>{

                int n = 10;
                // Ten steps, 30 ms apart, each move the cells a tenth of the gap. With the removed
                // cell at 100 and the next at 130, incr is -3 and the cells rise 30 px in about
                // 300 ms.
                float incr = (t - moving[0].Top)/n;
                for (int i = 0; i < n; i++)
                {
                    foreach (DXControl c in moving)
                        c.VisualStates.IncrementTop(incr);
                    Thread.Sleep(30);
                }

            }).Start();



        }
        public void NotifyRequestToRemoveRow(int index)
        {
            OnRequestToRemoveRow?.Invoke(index);
        }

        /// <summary>
        /// This base version adds no cell and returns null.
        /// </summary>
        public virtual DXControl FeedData(string fStr) { return null; }

        public void SetScroll(float px)
        {
            DataContainer.VisualStates.SetTop(px);
        }

        #endregion


        #region Internal/Protected methods

        protected void SetErasingCurtainOnControl(DXControl cell)
        {

            RectangularPatch rect = new RectangularPatch(cell.Name + " shadow", SharedResources, new VisualState()
                                            { Width = cell.Width, Height = cell.Height,  FaceColor = Color.FromArgb(170, 255, 0, 0), Radius = -1, Opacity = 0.1f });
            rect.Anchor = AnchorStyles.All;
            var b = rect as RectangularPatch;


            var vs = b.CurrentVisualState.Clone();
            vs.ShadowSpread = 5;
            vs.Opacity = 0.4f;
            b.VisualStates.SetupMouseHover(vs);
            
            vs = b.CurrentVisualState.Clone(); vs.ShadowSpread = 2; vs.Opacity = 0.8f;
            b.VisualStates.SetupMouseClick(vs);

            cell.AddDXControl(rect);

            b.OnClick += (s, e) =>
            {
                // The index is looked up at click time, because earlier removals shift the cell's
                // position in DataPoints.
                int i= DataPoints.IndexOf(cell);
                OnRequestToRemoveRow.Invoke(i);
            };
        }
        internal void StartErasing()
        {
            // Without this guard a second call would stack another curtain on every cell.
            if (IsErasing) return;
            IsErasing = true;

            foreach (DXControl t in DataPoints)

                SetErasingCurtainOnControl(t);
        }

        internal void CancelErasing()
        {
            // Removes every child of each cell, which takes off the curtains that StartErasing
            // added.
            foreach (var t in DataPoints)
            { foreach (DXControl item in t.DXControls.ToArray()) t.RemoveDXControl(item); }
            IsErasing = false;

        }

        #endregion
    }
}
