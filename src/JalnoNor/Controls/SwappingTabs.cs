/*
 * A paged vertical list shows only the current page of its items. The items are the children after
 * the first two, which are the Up and Down buttons, and they are split into pages that fit between
 * the buttons. Each repopulation fades out every item and finds the items of currentPage by
 * accumulating their heights. It then spaces those items evenly and fades them in one after
 * another on background threads. The buttons change the page and start a new pass.
 */
using SkiaSharp;
using JalnoNor.Forms;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalnoNor.Controls
{
	public class SwappingTabs : JalnoNor.Graphics.RectangularPatch
	{
		FoldableButton UpButton;
		FoldableButton DownButton;
		int currentPage = 0;
		int upDownButtonPad = 3;
		int upDownButtonHeight = 12;
		/// <summary>
		/// Set by PopulateControls. It is nonzero only when the current page ended at an item that
		/// did not fit, and that is what lets the Down button advance.
		/// </summary>
		int itemsForNextPages = 0;
		/// <summary>
		/// Incremented by every pass; fade threads started by an earlier pass compare their own
		/// value against it.
		/// </summary>
		int populateGeneration = 0;
		public SwappingTabs(string name, SharedResources themedResources, DXForm dXForm, PointF location, SizeF size, Color forecolor, float radius)
			: base(name, themedResources, new JalnoNor.Graphics.VisualState()
			{
				FaceColor = forecolor,

				Width = size.Width,
				Height = size.Height,
				Left = location.X,
				Top = location.Y,
				Radius = radius
			})
		{
			UpButton = new FoldableButton("Up Button", themedResources, new PointF(upDownButtonPad, upDownButtonPad), new SizeF(Width - (upDownButtonPad * 2), upDownButtonHeight), Color.FromArgb(200, 200, 200), new JalnoNor.Graphics.DXString(this.SharedResources, "", 10, false), FoldableButton.FoldingStyle.None, Math.Max(radius - upDownButtonPad, 0));
			DownButton = new FoldableButton("Down Button", themedResources, new PointF(upDownButtonPad, Height - upDownButtonHeight - upDownButtonPad), new SizeF(Width - (upDownButtonPad * 2), upDownButtonHeight), Color.FromArgb(200, 200, 200), new JalnoNor.Graphics.DXString(this.SharedResources, "", 10, false), FoldableButton.FoldingStyle.None, Math.Max(radius - upDownButtonPad, 0));
			this.AddDXControl(UpButton);
			this.AddDXControl(DownButton);
			UpButton.OnClick += (s, e) =>
			{
				if (currentPage > 0)
				{
					currentPage--;
					PopulateControls();
				}
			};
			DownButton.OnClick += (s, e) =>
			{
				if (itemsForNextPages > 0)
				{
					currentPage++;
					PopulateControls();
				}
			};
		}

		/// <summary>
		/// A new item starts invisible and the whole list is laid out again, so it shows only if it
		/// lands on the current page.
		/// </summary>
		internal void AddItem(JalnoNor.Graphics.DXControl uic)
		{
			AddDXControl(uic);
			uic.VisualStates.CurrentVisualState.Opacity = 0;
			PopulateControls();
			NeedsToRedraw = true;
		}
		public void PopulateControls()
		{
			int generation = ++populateGeneration;
			float startingPoint = 4;
			int startingItem = 2;
			int itemsPerPage = 0;
			int pagei = 0;
			// Children 0 and 1 are the buttons, so the item loops start at index 2.
			for (int i = 2; i < this.DXControls.Count; i++)
				this.DXControls[i].FadeOut(300, null);
			itemsForNextPages = 0;
			for (int i = 2; i < this.DXControls.Count; i++)
			{
				JalnoNor.Graphics.DXControl current = DXControls[i];

				// Items must fit within Height minus twice the Up button height and padding. With
				// Height 200, 12-high buttons and padding 3, the limit is 170. Running positions
				// for 50-high items go 4, 57, 110, 163, so the fourth item starts a new page.
				if (startingPoint + current.Height + upDownButtonPad > Height - UpButton.Height * 2 - upDownButtonPad * 2)
				{
					if (currentPage == pagei)
					{
						itemsForNextPages = this.DXControls.Count - i + 1;
						break;
					}
					else
					{
						// Before the current page is reached, a new page starts at this item: the
						// running height resets and the same index is retried. An item too tall to
						// fit even alone only advances the page counter until it reaches
						// currentPage, and then the loop stops.
						if (currentPage > pagei)
						{
							itemsPerPage = 0;
							startingItem = i;
							startingPoint = upDownButtonPad;
							pagei++;
							i--;

						}
					}
				}
				else
				{
					startingPoint += current.Height + upDownButtonPad;
					itemsPerPage++;
				}


			}

			// tall is the total item height of the current page. The space left between the
			// buttons is split into itemsPerPage+1 equal gaps. Each item sits one more gap down,
			// plus the heights of the items above it, and is centred horizontally.
			float tall = 0;
			for (int i = 0; i < itemsPerPage; i++)
				tall += DXControls[i + startingItem].Height;
			float movedown = 0;
			for (int i = 0; i < itemsPerPage; i++)
			{
				JalnoNor.Graphics.DXControl current = DXControls[i + startingItem];
				current.VisualStates.SetLocation(new PointF(Width / 2 - current.Width / 2, (UpButton.Height + UpButton.Top) + ((Height - tall - UpButton.Height - upDownButtonPad * 2 - DownButton.Height) / (itemsPerPage + 1) * (i + 1)) + movedown), true);
				movedown += current.Height;
				int delayIndex = i;
				
				// Each item fades in 100 ms after the one before, using one background thread per
				// item; a later pass makes the pending ones of this pass skip their fade.
				new System.Threading.Thread(() =>
				{
					System.Threading.Thread.Sleep(delayIndex * 100);
					if (generation == populateGeneration)
						current.FadeIn(500);
				}).Start();

			}
		}
	}
}
