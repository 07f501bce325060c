/*
 * Extends SciChart's rubber-band zoom so that a left double-click over the chart starts drawing
 * the zoom box and the next mouse down finishes it and zooms, with no button held in between.
 * Double-clicks arrive through the shared GlobalMouseClickHandler, which the modifier joins while
 * attached and leaves on detach or Dispose. While _selectionInProgress is set, mouse moves look
 * like a left-button drag to the base class, and the next mouse down completes the box.
 */
using CyreZa.Core;
using Valvario.Common;
using SciChart.Charting.ChartModifiers;
using SciChart.Core.Utility.Mouse;
using System;
using System.Windows;
using System.Windows.Input;

namespace CyreZa
{
    /// <summary>
    /// A minor variation of the SciChart RubberBandXyZoomModifier where a double click starts
    /// the zoom area selection and the next mouse down completes it.
    /// </summary>
    public class RubberBandXyZoomModifierPlus : RubberBandXyZoomModifier, IDisposable
    {
        private bool disposed = false;

        protected bool _selectionInProgress;
        private IReceiveMouseEvents? _receiveMouseEvents = null;
        private bool _mouseIsOver = false;

        public RubberBandXyZoomModifierPlus() : base() { }
        ~RubberBandXyZoomModifierPlus() => Dispose();

        public override void OnAttached()
        {
            GlobalMouseClickHandler.Handler.LeftDoubleClick += GlobalMouseEventHandler_LeftDoubleClick;
            base.OnAttached();
        }

        public override void OnDetached()
        {
            GlobalMouseClickHandler.Handler.LeftDoubleClick -= GlobalMouseEventHandler_LeftDoubleClick;
            base.OnDetached();
        }

        private void GlobalMouseEventHandler_LeftDoubleClick(object? sender, GlobalMouseClickEventArgs e)
        {
            // A click already handled elsewhere, or one made while the pointer is not over this
            // chart's surface, is ignored, so only the chart under the pointer starts a selection.
            if (e.Handled || !_mouseIsOver)
                return;

            // Source comes from the last mouse down this modifier saw, and is null before the
            // first one.
            var startRect = new ModifierMouseArgs() { Modifier = (MouseModifier)MouseButton.Left, MousePoint = e.MousePoint, IsMaster = true, Delta = 0, MouseButtons = MouseButtons.Left, Source = _receiveMouseEvents };
            this.BeginAreaSelection(startRect);
            e.Handled = true;
        }

        public override void OnModifierDoubleClick(ModifierMouseArgs e)
        {
            this.BeginAreaSelection(e);
        }

        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            // To be able to get the mouse events
            _receiveMouseEvents = e.Source;

            if (_selectionInProgress)
                this.CompleteAreaSelection(e);
        }

        public override void OnModifierMouseMove(ModifierMouseArgs e)
        {
            // Forcing the left button makes the base class treat the move as a drag and stretch
            // the box even though no button is held.
            if (_selectionInProgress)
                e.MouseButtons = MouseButtons.Left;

            base.OnModifierMouseMove(e);
        }

        /// <summary>
        /// Left empty so that releasing a button does not end the selection; CompleteAreaSelection
        /// calls the base mouse-up instead.
        /// </summary>
        public override void OnModifierMouseUp(ModifierMouseArgs e)
        {
        }

        public override void PerformZoom(Point startPoint, Point endPoint) => base.PerformZoom(startPoint, endPoint);

        public void BeginAreaSelection(ModifierMouseArgs e)
        {
            try
            {
                // If the base call throws, the flag is cleared again so the next mouse down does
                // not try to complete a box that never started.
                _selectionInProgress = true;
                base.OnModifierMouseDown(e);
            }
            catch (Exception ex)
            {
                _selectionInProgress = false;
                Factory.Logger.Log(ex, "Rubber band Zoom Modifier Error.");
            }
        }

        public void CompleteAreaSelection(ModifierMouseArgs e)
        {
            _selectionInProgress = false;
            base.OnModifierMouseUp(e);
        }

        protected override void OnParentSurfaceMouseEnter()
        {
            base.OnParentSurfaceMouseEnter();
            _mouseIsOver = true;
        }

        protected override void OnParentSurfaceMouseLeave()
        {
            base.OnParentSurfaceMouseLeave();
            _mouseIsOver = false;
        }

        public void Dispose()
        {
            if (disposed)
                return;

            GlobalMouseClickHandler.Handler.LeftDoubleClick -= GlobalMouseEventHandler_LeftDoubleClick;
            disposed = true;
        }
    }
}
