/*
 * Hosts one tree view row on iOS: it receives tap, double tap, right tap, long press and raw
 * pointer events, filters them, and forwards them to the owning tree view's selection and
 * drag-and-drop controllers or to the node view. ShouldHandleTap inspects the native view under a
 * touch and sets canProcessTouch and IsExpanderView, which the gesture callbacks consult and reset
 * so a touch on an editor, the expander or a view with other recognizers is not also handled as a
 * row gesture. OnTouch records press coordinates and drives drag tracking, hover state and ripple
 * bounds. Layout shifts the content right by the node's level times the tree's indentation, and
 * OnDraw paints selection, focus border, drop indicators, then hover and ripple effects.
 */
using System;
using System.Linq;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Platform;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Core.Internals;
using Syncfusion.TreeView.Engine;
using UIKit;
using Syncfusion.Maui.Core.Platform;
using Internals = Syncfusion.Maui.Core.Internals;

namespace Syncfusion.Maui.TreeView
{
	/// <summary>
	/// Represents a view representing an item in the <see cref="SfTreeView"/>.
	/// </summary>
	public class TreeViewItem : SfContentView, Internals.ITouchListener, Internals.ITapGestureListener, Internals.IGestureListener, Internals.IRightTapGestureListener, Internals.IDoubleTapGestureListener, Internals.ILongPressGestureListener, INotifyMeasureInvalidated
	{
		/// <summary>
		/// Initializes the new instance of the <see cref="TreeViewItem"/> class.
		/// </summary>
		public TreeViewItem()
		{
			// Registers this item as its own gesture and touch listener so the callbacks below
			// receive events for its bounds.
			this.AddGestureListener(this);
			this.AddTouchListener(this);
			// The effects renderer draws the ripple; clearing its ripple bounds when an animation
			// completes keeps a finished ripple from being drawn again.
			this.EffectsRenderer = new EffectsRenderer(this);
			this.EffectsRenderer.AnimationCompleted += EffectsRenderer_AnimationCompleted;
			// OnDraw output is painted above the content layer, so selection, hover and ripple
			// appear over the item's child views.
			this.DrawingOrder = DrawingOrder.AboveContentWithTouch;

		}

		/// <summary>
		/// Gets or sets the information about the item.
		/// </summary>
		public TreeViewItemInfoBase TreeViewItemInfo { get; internal set; }

		/// <summary>
		/// Gets a value indicating whether the touch can be processed.
		/// </summary>
		private bool canProcessTouch = true;

		#region Interface
		/// <summary>
		/// Gets a value indicating whether the single tap gesture recognizer needs to failed.
		/// </summary>
		bool Internals.IGestureListener.IsRequiredSingleTapGestureRecognizerToFail => false;

		/// <summary>
		/// Gets or sets value indicating whether the touch action is handled.
		/// </summary>
		bool Internals.ITouchListener.IsTouchHandled
		{
			get
			{
				// The touch is reported as handled only while IsInDragging is set; at all other
				// times it is left unhandled.
				if (IsInDragging)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Method implementation to handle the measure invalidation.
		/// </summary>
		void INotifyMeasureInvalidated.MeasureInvaidated()
		{
			// The item info is marked dirty only after it has been ensured and a layout manager
			// exists; an item without content or info ignores the notification.
			if (Content != null && TreeViewItemInfo != null && TreeViewItemInfo.TreeView.LayoutManager != null && TreeViewItemInfo.IsEnsured)
			{
				TreeViewItemInfo.IsDirty = true;
			}
		}

		/// <summary>
		/// Raised when tap gesture is occurred.
		/// </summary>
		/// <param name="e">The tap gesture event args.</param>
		public void OnTap(Internals.TapEventArgs e)
		{
			// Empty-view placeholder items ignore every gesture; each gesture handler in this
			// class starts with this check.
			if (this.TreeViewItemInfo != null && this.TreeViewItemInfo.ItemType == TreeViewItemType.EmptyView)
			{
				return;
			}

			// While the expander shows a progress indicator, taps on the item are ignored.
			var content = this.TreeViewItemInfo?.TreeNodeView?.ExpanderView?.Content;

			if (content is ProgressIndicator)
			{
				return;
			}

			// ShouldHandleTap clears canProcessTouch when the touch landed on a text input, a view
			// with other gesture recognizers or the expander; the flag is consumed here and reset
			// together with IsExpanderView, so only this one tap is skipped.
			if (!this.canProcessTouch)
			{
				this.canProcessTouch = true;
				this.IsExpanderView = false;
				return;
			}

			// The tree view gets focus before any selection is processed.
			this.TreeViewItemInfo?.TreeView?.Focus();
			var treeViewNodeView = this.TreeViewItemInfo?.TreeNodeView;

			// A tap flagged as landing on the expander is skipped and the flag is reset for the
			// next tap.
			if (this.IsExpanderView)
			{
				this.IsExpanderView = false;
				return;
			}

			// When long press is triggered, tapping the node afterward should be skipped.
			if (this.IsHoldingTriggered)
			{
				return;
			}

			// Without full-row selection only taps inside the content area count, and they are
			// routed through the node view; with full-row selection any point in the row goes
			// straight to the selection controller.
			if (!this.TreeViewItemInfo.TreeView.FullRowSelect)
			{
				if (this.IsTouchInContentView(e.TapPoint))
				{
					treeViewNodeView?.ProcessTreeViewTouchEvents(false, TreeViewTouchGesture.Tap, e);
				}
			}
			else
			{
				this.ProcessTreeViewTouchEvents(TreeViewTouchGesture.Tap, e);
			}
		}

		/// <summary>
		/// Raised when the right tap gesture is occurred.
		/// </summary>
		/// <param name="e">The right tap event args.</param>
		public void OnRightTap(Internals.RightTapEventArgs e)
		{
			if (this.TreeViewItemInfo != null && this.TreeViewItemInfo.ItemType == TreeViewItemType.EmptyView)
			{
				return;
			}

			// Unlike OnTap, only canProcessTouch is reset here; IsExpanderView keeps its value.
			if (!this.canProcessTouch)
			{
				this.canProcessTouch = true;
				return;
			}
			
			// If LongPressTimer is triggerred after long press, tapping the node after long press will behave as long press end action.
			// whereas if LongPressTimer is not triggerred, when it's MacCatalyst, tapping the node after long press will be considered as right tap. This issue is fixed by updating IsHoldingTriggered flag.
			if (this.IsHoldingTriggered)
			{
				return;
			}

			var info = new Point(e.TapPoint.X, e.TapPoint.Y);
			if (this.Handler != null && TreeViewItemInfo != null && TreeViewItemInfo.TreeView != null)
			{
				// The tap point is relative to this item; GetRawPoints converts it against the
				// platform view before the tree view raises its right-tap event for the node.
				// Without a handler or tree view no event is raised.
				Point rawInfo = this.GetRawPoints(info, this.Handler.PlatformView);
				TreeViewItemInfo.TreeView.RaiseItemRightTapped(this.TreeViewItemInfo.Node, rawInfo);
			}
		}

		/// <summary>
		/// Raised when the double tap gesture is occurred.
		/// </summary>
		/// <param name="e">The double tap event args.</param>
		public void OnDoubleTap(Internals.TapEventArgs e)
		{
			if (this.TreeViewItemInfo != null && this.TreeViewItemInfo.ItemType == TreeViewItemType.EmptyView)
			{
				return;
			}

			// Same skip rule as OnTap, without touching IsExpanderView.
			if (!this.canProcessTouch)
			{
				this.canProcessTouch = true;
				return;
			}

			var treeViewNodeView = this.TreeViewItemInfo?.TreeNodeView;
			// Same routing as OnTap: content-only double taps go through the node view unless
			// full-row selection is on.
			if (!this.TreeViewItemInfo.TreeView.FullRowSelect)
			{
				if (this.IsTouchInContentView(e.TapPoint))
				{
					treeViewNodeView?.ProcessTreeViewTouchEvents(false, TreeViewTouchGesture.DoubleTap, e);
				}
			}
			else
			{
				this.ProcessTreeViewTouchEvents(TreeViewTouchGesture.DoubleTap, e);
			}
		}

		/// <summary>
		/// Raised when the long press gesture is occurred.
		/// </summary>
		/// <param name="e">The long press event args.</param>
		public void OnLongPress(Internals.LongPressEventArgs e)
		{
			if (this.TreeViewItemInfo != null && this.TreeViewItemInfo.ItemType == TreeViewItemType.EmptyView)
			{
				return;
			}

			var item = this.TreeViewItemInfo;
			var treeViewInfo = item?.TreeView;
			// The body runs only while the native long-press recognizer is in its Began state, so
			// the work happens at the start of the hold and not on its later states.
			if (this.IsLongPressInBeganState(this) && this.canProcessTouch)
			{
				// A drag starts from a hold only when dragging is allowed and no load-on-demand
				// command is set; the start point uses downX/downY saved by the Pressed pointer
				// event and RawPoints from the latest pointer event.
				if (treeViewInfo != null && treeViewInfo.AllowDragging && treeViewInfo.DragAndDropController != null && treeViewInfo.LoadOnDemandCommand == null)
				{
					treeViewInfo.DragAndDropController.HandleTouchInteraction(item, GestureStatus.Started, new Point(this.downX, this.downY), new Point(this.RawPoints.X, this.RawPoints.Y));
				}

				// Without full-row selection, a hold outside the content area may still start a
				// drag but does not reach the selection controller.
				if (this.TreeViewItemInfo.TreeView.FullRowSelect == false && !this.IsTouchInContentView(new Microsoft.Maui.Graphics.Point(e.TouchPoint.X, e.TouchPoint.Y)))
				{
					return;
				}

				treeViewInfo.SelectionController?.HandleTouchInteraction(TreeViewTouchGesture.LongPress, item, new Point(e.TouchPoint.X, e.TouchPoint.Y), false);
			}
			else
			{
				// Outside the Began state a pending skip flag is cleared, so the next gesture is
				// processed.
				if (!this.canProcessTouch)
				{
					this.canProcessTouch = true;
				}
			}
		}

		/// <summary>
		/// Occurs when the pointer is near or within the bounds of the item.
		/// </summary>
		/// <param name="e">The <see cref="Internals.PointerEventArgs"/> that contains the event data.</param>
		public void OnTouch(Internals.PointerEventArgs e)
		{
			if (this.TreeViewItemInfo != null && this.TreeViewItemInfo.ItemType == TreeViewItemType.EmptyView)
			{
				return;
			}

			var item = this.TreeViewItemInfo;
			var treeViewInfo = item?.TreeView;
			// Every pointer event feeds drag tracking first when dragging is allowed and no
			// load-on-demand command is set, so drag tracking continues even when the method
			// returns early below.
			if (item != null && treeViewInfo != null && treeViewInfo.AllowDragging && treeViewInfo.LoadOnDemandCommand == null)
			{
				this.ProcessDragDropInteraction(e);
			}

			// When expansion is limited to the expander, the row gets no focus, hover or ripple
			// handling.
			if (treeViewInfo.ExpandActionTarget == TreeViewExpandActionTarget.Expander)
			{
				return;
			}

			// On Android a press focuses the tree view when selection is enabled.
			if (DeviceInfo.Platform == DevicePlatform.Android && treeViewInfo.SelectionMode != TreeViewSelectionMode.None && e.Action == Internals.PointerActions.Pressed)
			{
				if (!treeViewInfo.IsFocused)
				{
					treeViewInfo.Focus();
				}
			}

			// Hover and ripple apply only when the touch is not on the expander.
			if (IsExpanderView == false)
			{
				if (e.Action == Internals.PointerActions.Entered || ((e.Action == Internals.PointerActions.Moved) && (DeviceInfo.Platform == DevicePlatform.WinUI || DeviceInfo.Platform == DevicePlatform.MacCatalyst)))
				{
					// Set hover for Windows platform pointer enter.
					// Set hover for MacCatalyst platform pointer move, since the application wouldn't receive the pointer entered events for MacCatalyst.
					item.IsMouseHover = true;
				}
				else if (e.Action == Internals.PointerActions.Exited)
				{
					// Reset hover while exiting the item.
					item.IsMouseHover = false;
				}
				else if (e.Action == Internals.PointerActions.Pressed)
				{
					if (EffectsRenderer != null)
					{
						// The ripple region is rebuilt on each press: the whole row in full-row
						// mode, otherwise the rippleRect size from UpdateBounds, and only when the
						// press lands in the content area. Example: a 300-wide row with 200-wide
						// content gives 0,0,300,h in full-row mode and 0,0,200,h otherwise.
						this.EffectsRenderer.RippleBoundsCollection.Clear();
						if (treeViewInfo.FullRowSelect)
						{
							this.EffectsRenderer.RippleBoundsCollection.Add(new RectF(0, 0, (float)this.Bounds.Width, (float)this.Bounds.Height));
						}
						else
						{
							if (this.IsTouchInContentView(e.TouchPoint))
							{
								this.EffectsRenderer.RippleBoundsCollection.Add(new RectF(0, 0, (float)this.rippleRect.Width, (float)this.rippleRect.Height));
							}
						}
					}
				}
				else if (e.Action == Internals.PointerActions.Released)
				{
					// Do nothing.
				}
				else if (e.Action == Internals.PointerActions.Cancelled)
				{
					// A cancelled pointer clears hover the same way an exit does.
					item.IsMouseHover = false;
				}
			}
			else
			{
				// Reset hover while exiting the expander view. Hover should be applied to only content view.
				item.IsMouseHover = false;
			}
		}
		#endregion

		#region Private
		/// <summary>
		/// Method to process based on the tap point.
		/// </summary>
		void Internals.ITapGestureListener.ShouldHandleTap(object e)
		{
			// Decides from the native view under the touch whether the next gesture callback
			// should act, storing the result in canProcessTouch and, for the expander,
			// IsExpanderView.
			if (e == null)
			{
				return;
			}

			var nativeView = (e as UITouch)?.View;

			// For views other than layout and graphics views, text inputs always block the row
			// gesture, and any other touch blocks it if any recognizer attached to it is not a
			// UITapGestureExt; a touch with no recognizers re-enables processing, and a
			// non-UITouch argument leaves the flag unchanged.
			if (!(nativeView is LayoutViewExt || nativeView is NativePlatformGraphicsView))
			{
				if (nativeView is Microsoft.Maui.Platform.MauiTextField ||
					nativeView is Microsoft.Maui.Platform.MauiTextView ||
					nativeView is UITextField)
				{
					this.canProcessTouch = false;
				}
				else
				{
					if (e is UITouch touch)
					{
						if (touch.GestureRecognizers != null)
						{
							foreach (var item in touch.GestureRecognizers)
							{
								if (!(item is Internals.GestureDetector.UITapGestureExt))
								{
									this.canProcessTouch = false;
									return;
								}
							}
						}

						this.canProcessTouch = true;
					}
				}
			}
			else
			{
				// For layout and graphics views, an input-transparent MAUI view (the parent of a
				// MauiView's view, or a graphics view's drawable) leaves processing enabled and
				// ends the checks.
				bool isInputTransparent = false;

				if (nativeView is Microsoft.Maui.Platform.MauiView mauiView)
				{
					isInputTransparent = ((mauiView.View as IElement)?.Parent as Microsoft.Maui.Controls.View)?.InputTransparent ?? false;
				}
				else if (nativeView is PlatformGraphicsView platformGraphicsView)
				{
					isInputTransparent = (platformGraphicsView.Drawable as Microsoft.Maui.Controls.View)?.InputTransparent ?? false;
				}

				if (isInputTransparent)
				{
					this.canProcessTouch = isInputTransparent;
					return;
				}

				// A touch on a layout view drawing an SfEffectsView is not processed as a row
				// gesture; a touch on the expander view disables row processing and sets
				// IsExpanderView for OnTap and OnDraw.
				if (nativeView is LayoutViewExt viewExt)
				{
					this.canProcessTouch = !(viewExt.Drawable is SfEffectsView);
					if (viewExt.View is ExpanderView)
					{
						this.canProcessTouch = false;
						this.IsExpanderView = true;
					}
				}

				// A graphics view drawing any SfView is likewise excluded; other graphics views
				// re-enable processing.
				if (nativeView is NativePlatformGraphicsView graphicsView)
				{
					this.canProcessTouch = !(graphicsView.Drawable is SfView);
				}
			}
		}

		/// <summary>
		/// Method to add the child.
		/// </summary>
		/// <param name="element">The element to be added.</param>
		internal virtual void AddChild(Microsoft.Maui.Controls.View element)
		{
			// A null element leaves the current content in place.
			if (element != null)
			{
				this.Content = element;
			}
		}

		/// <summary>
		/// Method to change the item visibility.
		/// </summary>
		/// <param name="value">Value to show or hide the item.</param>
		internal void SetItemVisibility(bool value)
		{
			if (this.IsVisible != value)
			{
				this.IsVisible = value;
			}
		}

		/// <summary>
		/// Method to check the item visibility.
		/// </summary>
		/// <returns>True if the item is visible else false.</returns>
		internal bool CheckItemVisibility()
		{
			return IsVisible;
		}

		/// <summary>
		/// Method to render the selection appearance.
		/// </summary>
		/// <param name="canvas">The canvas to be drawn.</param>
		/// <param name="rect">The bounds provided for selection drawing.</param>
		internal void RenderSelection(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF rect)
		{
			// Paints the selection background only for selected items; node is dereferenced
			// directly, so TreeViewItemInfo must be set.
			var node = this.TreeViewItemInfo;
			var parent = node.TreeView;

			if (parent != null)
			{
				if (node.IsSelectedItem)
				{
					var selectionBrush = (Paint)parent.SelectionBackground;

					Microsoft.Maui.Graphics.RectF selectionBackgroundRect = rect;
					// While the item is border-selected with key focus, the fill is inset by half
					// the focus border thickness on each side so it sits inside the border
					// RenderItemBorder strokes. Example: thickness 2 on a 200x40 rect gives a fill
					// at (1,1) sized 198x38.
					if (node.IsBorderSelected && parent.SelectionController.IsInKeyFocus)
					{
						float focusBorderThickness = (float)parent.FocusBorderThickness;
						float offset = (float)parent.FocusBorderThickness / 2;
						selectionBackgroundRect = new Microsoft.Maui.Graphics.RectF(offset, offset, rect.Width - focusBorderThickness, rect.Height - focusBorderThickness);
					}

					var dragAndDropController = parent.DragAndDropController;

					// During a drag onto this item, the selection fill is kept for drops above,
					// below or with no position, but omitted for a drop as child, where
					// DrawDropIndicator fills the row instead.
					var isInDragging = false;
					var isValidDropPosition = false;
					if (dragAndDropController != null)
					{
						isInDragging = (dragAndDropController.IsInDragging && node == dragAndDropController.TargetNode);
						isValidDropPosition = (dragAndDropController.ItemDropPosition == DropPosition.DropAbove ||
							dragAndDropController.ItemDropPosition == DropPosition.DropBelow ||
							dragAndDropController.ItemDropPosition == DropPosition.None);
					}

					if (!isInDragging || isValidDropPosition)
					{
						canvas.SetFillPaint(selectionBrush, selectionBackgroundRect);
						// Rounded corners are used when the liquid glass effect is on and the
						// device reports system version 26.0 or later; otherwise a plain rectangle
						// is filled.
						if (parent.EnableLiquidGlassEffect && UIDevice.CurrentDevice.CheckSystemVersion(26, 0))
						{
							canvas.FillRoundedRectangle(selectionBackgroundRect, parent.LiquidGlassCornerRadius);
						}
						else
						{
							canvas.FillRectangle(selectionBackgroundRect);
						}
					}

					// For a selected drop target with an above or below position outside full-row
					// mode, the line is drawn with invert set, so it starts at the row edge
					// instead of the content offset.
					if (dragAndDropController != null && dragAndDropController.ItemDropPosition != DropPosition.DropAsChild && dragAndDropController.ItemDropPosition != DropPosition.None && isInDragging && !parent.FullRowSelect)
					{
						this.DrawDropIndicator(canvas, rect, true);
					}
				}
			}
		}

		/// <summary>
		/// Draws drag feedback only on the item that is the current drop target: a dashed, filled
		/// box for a drop as child, or a 2-unit line along the top or bottom edge for a drop above
		/// or below.
		/// </summary>
		internal void DrawDropIndicator(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF rect, bool invert = false)
		{
			if (this.TreeViewItemInfo != null && this.TreeViewItemInfo.TreeView != null && this.TreeViewItemInfo.TreeView.DragAndDropController != null)
			{
				var dragAndDropController = this.TreeViewItemInfo.TreeView.DragAndDropController;
				var nodeView = this.TreeViewItemInfo.TreeNodeView;
				var treeViewInfo = this.TreeViewItemInfo.TreeView;

				if (this.TreeViewItemInfo == dragAndDropController.TargetNode && dragAndDropController.IsInDragging)
				{
					canvas.ResetStroke();
					if (dragAndDropController.ItemDropPosition == DropPosition.DropAsChild && this.TreeViewItemInfo.Node != null && this.TreeViewItemInfo.Node.ChildNodes != null)
					{
						var dropBrush = (Paint)treeViewInfo.TargetNodeBackgroundColor;
						// The box is inset by one unit from each edge, starting after rect.X, so
						// its right edge stays one unit inside rect.Width; rect (0,0,200,40) gives
						// (1,1,198,38).
						var parentNodeRect = new Microsoft.Maui.Graphics.Rect(rect.X + 1, 1, rect.Width - 2 - rect.X, rect.Height - 2);

						canvas.SetFillPaint(dropBrush, parentNodeRect);
						canvas.StrokeColor = treeViewInfo.DrawLineColor;
						canvas.StrokeSize = 2;
						canvas.StrokeDashPattern = new float[] { 2, 2 };

						if (this.TreeViewItemInfo.TreeView != null && this.TreeViewItemInfo.TreeView.EnableLiquidGlassEffect && UIDevice.CurrentDevice.CheckSystemVersion(26, 0))
						{
							canvas.FillRoundedRectangle(parentNodeRect, treeViewInfo.LiquidGlassCornerRadius);
							canvas.DrawRoundedRectangle(parentNodeRect, treeViewInfo.LiquidGlassCornerRadius);
						}
						else
						{
							canvas.FillRectangle(parentNodeRect);
							canvas.DrawRectangle(parentNodeRect);
						}
					}
					else if (dragAndDropController.ItemDropPosition == DropPosition.DropAbove)
					{
						canvas.StrokeColor = treeViewInfo.DrawLineColor;
						canvas.StrokeSize = 2;
						if (nodeView != null && nodeView.ContentView != null)
						{
							// Normally the line starts at the content's horizontal offset, node
							// view X plus content view X; invert starts it at 0. In right-to-left
							// layout the same length is anchored at the left: width 300 and offset
							// 40 give 40 to 300 normally and 0 to 260 in RTL.
							var itemPosition = invert ? 0 : (nodeView.X + nodeView.ContentView.X);
							var startPoint = treeViewInfo.IsRTL ? 0 : itemPosition;
							var endPoint = treeViewInfo.IsRTL ? rect.Width - itemPosition : rect.Width;

							canvas.DrawLine(new PointF((float)startPoint, 1), new PointF((float)endPoint, 1));
						}
					}
					else if (dragAndDropController.ItemDropPosition == DropPosition.DropBelow)
					{
						canvas.StrokeColor = treeViewInfo.DrawLineColor;
						canvas.StrokeSize = 2;
						if (nodeView != null && nodeView.ContentView != null)
						{
							var itemPosition = invert ? 0 : (nodeView.X + nodeView.ContentView.X);
							var startPoint = treeViewInfo.IsRTL ? 0 : itemPosition;
							var endPoint = treeViewInfo.IsRTL ? rect.Width - itemPosition : rect.Width;

							// The line sits one unit above the bottom edge, so the 2-unit stroke
							// stays within the item, as the top line does at Y 1.
							canvas.DrawLine(new PointF((float)startPoint, rect.Height - 1), new PointF((float)endPoint, rect.Height - 1));
						}
					}
				}
			}
		}

		/// <summary>
		/// Lets other types raise a property change on this item, which OnPropertyChanged below
		/// turns into redraws for the selection, border and hover names.
		/// </summary>
		internal void UpdatePropertyChanged(string propertyName)
		{
			this.OnPropertyChanged(propertyName);
		}

		/// <summary>
		/// Method to render the selection appearance.
		/// </summary>
		/// <param name="canvas">The canvas to be drawn.</param>
		/// <param name="rect">The bounds provided for selection drawing.</param>
		internal void RenderItemBorder(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF rect)
		{
			var node = this.TreeViewItemInfo;
			var parent = node?.TreeView;

			if (node == null || parent == null)
			{
				return;
			}


			var isFocused = this != null ? node.IsBorderSelected : false;
			var hasKeyFocus = parent.SelectionController.IsInKeyFocus;

			// The focus border is stroked only when the item is border-selected and the selection
			// controller has key focus; its thickness matches the inset RenderSelection applies to
			// the fill.
			if (node.IsBorderSelected)
			{
				if (isFocused && hasKeyFocus)
				{
					canvas.StrokeColor = parent.FocusBorderColor;
					canvas.StrokeSize = (float)parent.FocusBorderThickness;

					if (node.TreeView != null && node.TreeView.EnableLiquidGlassEffect && UIDevice.CurrentDevice.CheckSystemVersion(26, 0))
					{
						canvas.DrawRoundedRectangle(rect, node.TreeView.LiquidGlassCornerRadius);
					}
					else
					{
						canvas.DrawRectangle(rect);
					}
				}
			}
		}

		/// <summary>
		/// Method to update the ripple bounds.
		/// </summary>
		/// <param name="contentViewBound">The bounds to be referred.</param>
		internal void UpdateBounds(RectF contentViewBound)
		{
			// Computes rippleRect, used for hover and ripple outside full-row mode, from the node
			// view's bounds and the content size. In RTL the expander position is mirrored first,
			// so Start is treated as End and vice versa.
			var treeViewInfo = this.TreeViewItemInfo.TreeView;
			var nodeView = this.TreeViewItemInfo?.TreeNodeView;
			var expanderPosition = treeViewInfo.ExpanderPosition;
			if (treeViewInfo.IsRTL)
			{
				expanderPosition = expanderPosition == TreeViewExpanderPosition.Start ? TreeViewExpanderPosition.End : TreeViewExpanderPosition.Start;
			}

			if (expanderPosition == TreeViewExpanderPosition.Start)
			{
				// With the expander at the start, the rect begins after the expander width: node
				// view X 20 and expander width 40 give X 60.
				this.rippleRect = new RectF((float)(nodeView.Bounds.X + treeViewInfo.ExpanderWidth), (float)nodeView.Bounds.Y, contentViewBound.Width, contentViewBound.Height);
			}
			else
			{
				this.rippleRect = new RectF((float)nodeView.Bounds.X, (float)nodeView.Bounds.Y, contentViewBound.Width, contentViewBound.Height);
			}
		}

		private UILongPressGestureRecognizer uILongPressGestureRecognizer;

		/// <summary>
		/// Finds the first UILongPressGestureRecognizer on the view's native LayoutViewExt and
		/// caches it; the cache is dropped once the recognizer reaches Ended, Failed or Cancelled,
		/// so it is looked up again for the next gesture. The view must have a handler, and a view
		/// without such a recognizer gives false.
		/// </summary>
		internal bool IsLongPressInBeganState(View view)
		{
			var nativeView = (view.Handler as IElementHandler).PlatformView;
			var gestureRecognizer = nativeView as LayoutViewExt;

			if (this.uILongPressGestureRecognizer == null)
			{
				if (gestureRecognizer != null && gestureRecognizer.GestureRecognizers != null && gestureRecognizer.GestureRecognizers.Length != 0)
				{
					this.uILongPressGestureRecognizer = (UILongPressGestureRecognizer)gestureRecognizer.GestureRecognizers.FirstOrDefault(x =>
				{
					return x is UILongPressGestureRecognizer;
				});
				}
			}

			if (this.uILongPressGestureRecognizer != null)
			{
				if (this.uILongPressGestureRecognizer.State == UIGestureRecognizerState.Began)
				{
					return true;
				}
				else
				{
					if (this.uILongPressGestureRecognizer.State == UIGestureRecognizerState.Ended ||
						this.uILongPressGestureRecognizer.State == UIGestureRecognizerState.Failed ||
						this.uILongPressGestureRecognizer.State == UIGestureRecognizerState.Cancelled)
					{
						this.uILongPressGestureRecognizer = null;
					}

					return false;
				}
			}

			return false;
		}
		#endregion

		#region Content presenter overrides
		/// <summary>
		/// Measures the content.
		/// </summary>
		/// <param name="widthConstraint"> The width constraint.</param>
		/// <param name="heightConstraint">The height constraint.</param>
		/// <returns>The content size.</returns>
		protected override Microsoft.Maui.Graphics.Size MeasureContent(double widthConstraint, double heightConstraint)
		{

			// Keeps the height constraint as given and takes only the width from OnLayoutView,
			// which adds the indentation back to the content's measured width.
			var size = new Microsoft.Maui.Graphics.Size(widthConstraint, heightConstraint);

			size.Width = this.OnLayoutView(size, true).Width;

			return size;
		}

		/// <summary>
		/// Arranges the content.
		/// </summary>
		/// <param name="bounds">The rectangle area, which defines the bounds of the content.</param>
		/// <returns>The arranged content.</returns>
		protected override Microsoft.Maui.Graphics.Size ArrangeContent(Microsoft.Maui.Graphics.Rect bounds)
		{
			// Returns the full bounds size while OnLayoutView places the content after the
			// indentation.
			var size = new Microsoft.Maui.Graphics.Size(bounds.Width, bounds.Height);
			this.OnLayoutView(size, false);

			return size;
		}

		/// <inheritdoc/>
		protected override void OnDraw(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF dirtyRect)
		{
			if (this.TreeViewItemInfo != null && this.TreeViewItemInfo.TreeView != null)
			{
				var treeViewInfo = this.TreeViewItemInfo.TreeView;

				// Selection and focus border are painted by this item only in full-row mode.
				if (treeViewInfo.FullRowSelect)
				{
					if (this.TreeViewItemInfo.IsSelectedItem)
					{
						this.RenderSelection(canvas, dirtyRect);
					}

					if (this.TreeViewItemInfo.IsBorderSelected)
					{
						this.RenderItemBorder(canvas, dirtyRect);
					}
				}

				var dragDropController = treeViewInfo.DragAndDropController;
				if (dragDropController != null && dragDropController.IsInDragging)
				{
					this.DrawDropIndicator(canvas, dirtyRect);
				}

				// Hover and ripple effects are skipped while the touch is on the expander.
				if (this.IsExpanderView)
				{
					return;
				}

				// Render the effects on top of selection, drag and drop indicator.
				this.RenderEffects(canvas, dirtyRect);
			}
		}

		/// <summary>
		/// Method to handle when the <see cref="TreeViewItem"/>'s property changes.
		/// </summary>
		/// <param name="propertyName">Holds the property name.</param>
		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);

			// Based on the listened property, invalidate the drawable surface.
			if (propertyName == "IsSelectedItem" || propertyName == "IsBorderSelected")
			{
				this.InvalidateDrawable();
				// The node's content view is invalidated as well, so its drawing is refreshed
				// along with this item's.
				if (this.TreeViewItemInfo != null && this.TreeViewItemInfo.TreeNodeView != null && this.TreeViewItemInfo.TreeNodeView.ContentView != null)
				{
					this.TreeViewItemInfo.TreeNodeView.ContentView.InvalidateDrawable();
				}
			}
			else if (propertyName == "IsMouseHover")
			{
				this.InvalidateDrawable();
			}
		}

		protected override void OnChildAdded(Microsoft.Maui.Controls.Element child)
		{
			// Measure-invalidation hooks on descendants are attached only on WinUI with dynamic
			// node sizing; OnChildRemoved detaches them under the same condition, so attach and
			// detach stay paired.
			if (DeviceInfo.Platform == DevicePlatform.WinUI && this.TreeViewItemInfo != null && this.TreeViewItemInfo.TreeView != null && this.TreeViewItemInfo.TreeView.NodeSizeMode == TreeViewNodeSizeMode.Dynamic)
			{
				(child as TreeNodeView)?.HookDescendantMeasureInvalidated(child);
			}

			base.OnChildAdded(child);
		}

		protected override void OnChildRemoved(Microsoft.Maui.Controls.Element child, int iOldLogicalChildIndex)
		{
			if (DeviceInfo.Platform == DevicePlatform.WinUI && this.TreeViewItemInfo != null && this.TreeViewItemInfo.TreeView != null && this.TreeViewItemInfo.TreeView.NodeSizeMode == TreeViewNodeSizeMode.Dynamic)
			{
				(child as TreeNodeView)?.UnHookDescendantMeasureInvalidated(child);
			}

			base.OnChildRemoved(child, iOldLogicalChildIndex);
		}

		private double CalculateFilteredChildIndentation(TreeViewNode node)
		{
			if (node == null || TreeViewItemInfo?.TreeView == null)
			{
				return 0;
			}

			// A node whose parent is filtered out climbs to the nearest ancestor that is not
			// filtered out and is placed one level below it; with no such ancestor it is indented
			// as level 0. Example: a level 3 node with a filtered parent and a visible level 1
			// grandparent gives 2 times the indentation.
			if (node.ParentNode == null)
			{
				return node.Level * TreeViewItemInfo.TreeView.Indentation;
			}
			else
			{
				var ancestor = node.ParentNode;
				var actualLevel = 0;
				while (ancestor != null && ancestor.IsFilteredOut)
				{
					ancestor = ancestor.ParentNode;
				}

				if (ancestor != null)
				{
					actualLevel = ancestor.Level + 1;
				}

				return actualLevel * TreeViewItemInfo.TreeView.Indentation;
			}
		}

		private Microsoft.Maui.Graphics.Size OnLayoutView(Microsoft.Maui.Graphics.Size size, bool measured)
		{
			// A zero width or height returns Size.Zero without measuring or arranging the content.
			if (size.Height == 0 || size.Width == 0)
			{
				return Microsoft.Maui.Graphics.Size.Zero;
			}

			var treeViewInfo = this.TreeViewItemInfo?.TreeView;
			double xposition = 0;
			// The offset is the node's level times the tree view's indentation, or the filtered
			// value when the parent is filtered out; an item without a node gets no offset.
			if (this.TreeViewItemInfo != null && this.TreeViewItemInfo.Node != null)
			{
				var parentNode = this.TreeViewItemInfo.Node.ParentNode;

				if (parentNode != null && parentNode.IsFilteredOut)
				{
					xposition = this.CalculateFilteredChildIndentation(this.TreeViewItemInfo.Node);
				}
				else
				{
					xposition = this.TreeViewItemInfo.Node.Level * treeViewInfo.Indentation;
				}
			}

			TreeViewExpanderPosition expanderPosition = treeViewInfo.ExpanderPosition;

			if (measured)
			{
				// Measuring gives the content the width left after indentation, clamped at 0, then
				// adds the indentation back. Example: width 300, indentation 40, level 2: content
				// measured at 220 and reported as its width plus 80.
				size.Width = size.Width - xposition > 0 ? size.Width - xposition : 0;
				size = this.Content.Measure(size.Width, size.Height);

				size.Width += xposition;
				return size;
			}
			else
			{
				// Arranging places the content at the indentation offset with the remaining width.
				this.Content.Arrange(new Rect(xposition, 0, size.Width - xposition, size.Height));

				return size;
			}
		}
		#endregion

		#region Other members

		/// <summary>
		/// Method to process tree view touch events.
		/// </summary>
		/// <param name="gesture">Hold the current gesture.</param>
		/// <param name="e">The current event args value.</param>
		private void ProcessTreeViewTouchEvents(TreeViewTouchGesture gesture, Internals.TapEventArgs e)
		{
			// Used only in full-row mode; it hands the tap point to the selection controller
			// without checking the content area.
			if (this.TreeViewItemInfo == null || !this.TreeViewItemInfo.TreeView.FullRowSelect)
			{
				return;
			}

			var treeViewInfo = this.TreeViewItemInfo.TreeView;
			Microsoft.Maui.Graphics.Point touchPoint = new Microsoft.Maui.Graphics.Point(e.TapPoint.X, e.TapPoint.Y);

			treeViewInfo?.SelectionController?.HandleTouchInteraction(gesture, this.TreeViewItemInfo, touchPoint, false);
		}

		/// <summary>
		/// Method to check whether the content view is touched.
		/// </summary>
		/// <param name="point">The touch location.</param>
		/// <returns>True if the content view is touched else false.</returns>
		private bool IsTouchInContentView(Microsoft.Maui.Graphics.Point point)
		{
			var treeViewInfo = this.TreeViewItemInfo?.TreeView;
			var contentViewInfo = this.TreeViewItemInfo?.TreeNodeView?.ContentView;

			// Converts the content view's origin into this item's native coordinates and tests
			// only X: the point is inside when it lies from that origin to origin plus content
			// width. Example: content at X 60 and 200 wide accepts X 60 to 260 at any Y.
			UIView presentedItemView = this.ToPlatform(Handler?.MauiContext);
			UIView contentPresenterView = contentViewInfo.ToPlatform(contentViewInfo?.Handler?.MauiContext);

			var points = new double[2];
			CGPoint p = contentPresenterView.ConvertPointToView(new CGPoint(0, 0), presentedItemView);
			points[0] = p.X;
			points[1] = p.Y;

			if (point.X >= (points[0]) && point.X - (points[0]) <= contentViewInfo?.Bounds.Width)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		private void EffectsRenderer_AnimationCompleted(object sender, EventArgs e)
		{
			// After the ripple animation no ripple region remains until the next press refills it
			// in OnTouch.
			if (this.EffectsRenderer != null)
			{
				this.EffectsRenderer.RippleBoundsCollection.Clear();
			}
		}

		/// <summary>
		/// Method to render the effects.
		/// </summary>
		/// <param name="canvas">The canvas to be drawn.</param>
		/// <param name="rect">The bounds provided for effects drawing.</param>
		private void RenderEffects(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF rect)
		{
			var item = this.TreeViewItemInfo;
			var treeViewInfo = item?.TreeView;
			var nodeView = item?.TreeNodeView;
			var contentViewInfo = nodeView?.ContentView;

			// OnDraw calls this only with item info and tree view set. Hover fill is skipped for
			// selected items; it covers the whole rect in full-row mode, otherwise rippleRect.
			if (item.IsMouseHover && !item.IsSelectedItem)
			{
				var pointoverBrush = (Paint)treeViewInfo.PointOverColor;
				rect = treeViewInfo.FullRowSelect ? rect : rippleRect;
				canvas.SetFillPaint(pointoverBrush, rect);
				if(treeViewInfo.EnableLiquidGlassEffect && UIDevice.CurrentDevice.CheckSystemVersion(26, 0))
				{
					canvas.FillRoundedRectangle(rect, treeViewInfo.LiquidGlassCornerRadius);
				}
				else
				{
					canvas.FillRectangle(rect);
				}
			}

			// Ripple duration and color are copied from the tree view on every draw; the ripple is
			// drawn here only in full-row mode, otherwise only the content view is invalidated.
			if (this.EffectsRenderer != null && treeViewInfo != null)
			{
				this.EffectsRenderer.RippleAnimationDuration = treeViewInfo.RippleAnimationDuration;
				this.EffectsRenderer.RippleColorBrush = treeViewInfo.RippleColor;
				if (treeViewInfo.FullRowSelect)
				{
					this.EffectsRenderer.ControlWidth = rect.Width;
					this.EffectsRenderer.DrawEffects(canvas, false);
				}
				else
				{
					if (contentViewInfo != null)
					{
						contentViewInfo.InvalidateDrawable();
					}
				}
			}
		}

		/// <summary>
		///  Method to process drag and drop interaction.
		/// </summary>
		/// <param name="e">The current pointer event.</param>
		private void ProcessDragDropInteraction(Internals.PointerEventArgs e)
		{
			if (this.TreeViewItemInfo == null || this.TreeViewItemInfo.TreeView == null)
			{
				return;
			}

			var info = this.TreeViewItemInfo;

			var treeViewInfo = this.TreeViewItemInfo.TreeView;

			// The press position is kept in downX/downY for OnLongPress to use as the drag start.
			if (e.Action == Internals.PointerActions.Pressed)
			{
				this.downX = e.TouchPoint.X;
				this.downY = e.TouchPoint.Y;
			}

			if (this.Handler != null)
			{
				// RawPoints is refreshed on every pointer event while a handler exists, holding
				// the latest converted position.
				this.RawPoints = this.GetRawPoints(e.TouchPoint, Handler.PlatformView);
			}

			var dragDropController = treeViewInfo.DragAndDropController;
			if (dragDropController != null)
			{
				// Moves report Running with both the local and converted points; release or cancel
				// report Completed with zero points.
				if (e.Action == Internals.PointerActions.Moved)
				{
					var point = new Microsoft.Maui.Graphics.Point(this.RawPoints.X, this.RawPoints.Y);
					var movedPoint = new Microsoft.Maui.Graphics.Point(e.TouchPoint.X, e.TouchPoint.Y);

					dragDropController.HandleTouchInteraction(info, GestureStatus.Running, movedPoint, point);
				}
				else if (e.Action == Internals.PointerActions.Released || e.Action == Internals.PointerActions.Cancelled)
				{
					dragDropController.HandleTouchInteraction(this.TreeViewItemInfo, GestureStatus.Completed, Microsoft.Maui.Graphics.Point.Zero, Microsoft.Maui.Graphics.Point.Zero);
				}
			}
		}
		#endregion

		#region Internal members
		internal EffectsRenderer EffectsRenderer;

		/// <summary>
		/// Set by ShouldHandleTap when the touch hit the expander; read by OnTap, OnTouch and
		/// OnDraw.
		/// </summary>
		internal bool IsExpanderView;

		/// <summary>
		/// When set, OnTap and OnRightTap ignore the gesture that follows a hold.
		/// </summary>
		internal bool IsHoldingTriggered;

		internal IDispatcherTimer LongPressTimer;

		/// <summary>
		/// While true, IsTouchHandled reports touches as handled.
		/// </summary>
		internal bool IsInDragging;

		/// <summary>
		/// Latest pointer position converted by GetRawPoints, passed to the drag controller.
		/// </summary>
		internal Point RawPoints = new Point();

		/// <summary>
		/// Local point of the last press, used as the drag start in OnLongPress.
		/// </summary>
		private double downX = 0;
		private double downY = 0;
		/// <summary>
		/// Content-area rectangle from UpdateBounds; its size bounds ripple and hover when full-row
		/// selection is off.
		/// </summary>
		private RectF rippleRect;

		#endregion
	}
}
