/*
 * Silences hover tooltips on one WPF text view while suppression is active, by reaching into
 * editor internals through reflection. The constructor looks up the private input controller, its
 * master mouse processor list and the structure context manager. If a lookup fails, it logs and
 * returns early, leaving the mouse-processor override off, but hover-event removal still works
 * because that reflection runs on each call. SuppressToolTips moves the view's hover handlers into
 * a private list, inserts this object at the front of the mouse processor list and closes any open
 * structure tip; RestoreToolTips reverses the first two steps. A flag makes repeated calls to
 * either method do nothing, so handlers are never duplicated or lost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using nCrunch.Common;
using nCrunch.Common.Logging;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public class VsToolTipSuppressor : IMouseProcessor
    {
        /// <summary>
        /// Holds the view's hover handlers while they are detached; it is emptied again on restore.
        /// </summary>
        private readonly List<object> _textViewMouseHoverEvents = new List<object>();
        private readonly IWpfTextView _textView;
        /// <summary>
        /// Set only when the constructor reaches its end with the mouse processor list in hand.
        /// </summary>
        private bool _mouseProcessorOverridesAvailable;
        private bool _toolTipsSuppressed;
        /// <summary>
        /// The editor's private mouse processor collection, changed only through reflected Insert
        /// and Remove calls.
        /// </summary>
        private object _mouseProcessors;
        /// <summary>
        /// Stays null when the view holds no structure context manager; suppression then skips
        /// closing tips.
        /// </summary>
        private object _structureContextManager;
        
        public VsToolTipSuppressor(IWpfTextView textView)
        {
            _textView = textView;
            // Finds the already loaded editor implementation assembly by file name; if it is
            // absent, an error is logged and only hover-event removal stays available.
            var platformAssembly = AppDomainHelper.GetAssemblyByFileName(AppDomain.CurrentDomain, "Microsoft.VisualStudio.Platform.VSEditor");
            if (platformAssembly == null)
            {
                var errorHandler = ServiceLocator.Get<IErrorHandler>();
                errorHandler.LogError("Unable to resolve assembly for tooltip suppression: Microsoft.VisualStudio.Platform.VSEditor");
                return;
            }
            
            Type inputControllerType = platformAssembly.GetType("Microsoft.VisualStudio.Text.Editor.Implementation.InputController");
            if (inputControllerType == null)
            {
                Logger.LogLine("Unable to resolve type for tooltip suppression: Microsoft.VisualStudio.Text.Editor.Implementation.InputController");
                return;
            }

            object inputController;
            // The input controller lives in the view's property bag under its own type as the key.
            if (!textView.Properties.TryGetProperty(inputControllerType, out inputController))
            {
                Logger.LogLine("Unable to resolve input controller");
                return;
            }

            Type structureContextManagerType = platformAssembly.GetType("Microsoft.VisualStudio.Text.Structure.StructureContextManager");
            if (structureContextManagerType == null)
            {
                Logger.LogLine("Unable to resolve type for tooltip suppression: Microsoft.VisualStudio.Text.Structure.StructureContextManager");
                return;
            }

            // The result is ignored; a missing entry leaves the field null, which SuppressToolTips
            // checks for.
            textView.Properties.TryGetProperty(structureContextManagerType, out _structureContextManager);
            
            FieldInfo masterMouseProcessorField = inputControllerType.GetField("masterMouseProcessor", BindingFlags.Instance | BindingFlags.NonPublic);
            if (masterMouseProcessorField == null)
            {
                Logger.LogLine("Unable to resolve masterMouseProcessor");
                return;
            }

            object masterMouseProcessor = masterMouseProcessorField.GetValue(inputController);
            PropertyInfo mouseProcessorsProperty = masterMouseProcessor.GetType().GetProperty("MouseProcessors", BindingFlags.Instance | BindingFlags.NonPublic);
            if (mouseProcessorsProperty == null)
            {
                Logger.LogLine("Unable to resolve MasterMouseProcessor.MouseProcessors");
                return;
            }

            _mouseProcessors = mouseProcessorsProperty.GetValue(masterMouseProcessor, null);

            _mouseProcessorOverridesAvailable = true;
        }

        private IList getEditorMouseHoverEvents()
        {
            // Returns the view's private hover-handler list itself, so changing it changes which
            // handlers the view raises.
            return (IList)_textView.GetType().GetField("_mouseHoverEvents", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_textView);
        }

        public void SuppressToolTips()
        {
            if (_toolTipsSuppressed)
                return;

            IList mouseHoverEvents = getEditorMouseHoverEvents();

            // Handlers are copied out before Clear so they can be put back later.
            foreach (var mouseHoverEvent in mouseHoverEvents)
                _textViewMouseHoverEvents.Add(mouseHoverEvent);

            mouseHoverEvents.Clear();

            if (_mouseProcessorOverridesAvailable)
                _mouseProcessors.GetType().GetMethod("Insert", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(_mouseProcessors, new object[] { 0, this });

            if (_structureContextManager != null)
            {
                // Both the tip close and the open-timer stop are invoked only when the method is
                // found, dismissing a tip that is already showing or about to open.
                var closeTip = _structureContextManager.GetType().GetMethod("CloseTip", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (closeTip != null)
                    closeTip.Invoke(_structureContextManager, null);

                var stopTooltipOpenTimer = _structureContextManager.GetType().GetMethod("StopTooltipOpenTimer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (stopTooltipOpenTimer != null)
                    stopTooltipOpenTimer.Invoke(_structureContextManager, null);
            }

            _toolTipsSuppressed = true;
        }

        public void RestoreToolTips()
        {
            if (!_toolTipsSuppressed)
                return;

            IList mouseHoverEvents = getEditorMouseHoverEvents();

            // Saved handlers are appended, so any handler added while suppressed comes before them
            // in the list.
            foreach (object mouseHoverEvent in _textViewMouseHoverEvents)
                mouseHoverEvents.Add(mouseHoverEvent);

            // Cleared so the next suppression starts from an empty list.
            _textViewMouseHoverEvents.Clear();

            if (_mouseProcessorOverridesAvailable)
                _mouseProcessors.GetType().GetMethod("Remove", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(_mouseProcessors, new object[] { this });

            _toolTipsSuppressed = false;
        }

        /// <summary>
        /// Apart from the mouse-move pair below, every interface member is left empty so these
        /// events pass through unchanged.
        /// </summary>
        public void PreprocessMouseLeftButtonDown(MouseButtonEventArgs e)
        {
        }

        public void PostprocessMouseLeftButtonDown(MouseButtonEventArgs e)
        {
        }

        public void PreprocessMouseRightButtonDown(MouseButtonEventArgs e)
        {
        }

        public void PostprocessMouseRightButtonDown(MouseButtonEventArgs e)
        {
        }

        public void PreprocessMouseLeftButtonUp(MouseButtonEventArgs e)
        {
        }

        public void PostprocessMouseLeftButtonUp(MouseButtonEventArgs e)
        {
        }

        public void PreprocessMouseRightButtonUp(MouseButtonEventArgs e)
        {
        }

        public void PostprocessMouseRightButtonUp(MouseButtonEventArgs e)
        {
        }

        public void PreprocessMouseUp(MouseButtonEventArgs e)
        {
        }

        public void PostprocessMouseUp(MouseButtonEventArgs e)
        {
        }

        public void PreprocessMouseDown(MouseButtonEventArgs e)
        {
        }

        public void PostprocessMouseDown(MouseButtonEventArgs e)
        {
        }

        public void PreprocessMouseMove(MouseEventArgs e)
        {
            // Marks every mouse move as handled in both phases while this processor is in the
            // list.
            e.Handled = true;
        }

        public void PostprocessMouseMove(MouseEventArgs e)
        {
            e.Handled = true;
        }

        public void PreprocessMouseWheel(MouseWheelEventArgs e)
        {
        }

        public void PostprocessMouseWheel(MouseWheelEventArgs e)
        {
        }

        public void PreprocessMouseEnter(MouseEventArgs e)
        {
        }

        public void PostprocessMouseEnter(MouseEventArgs e)
        {
        }

        public void PreprocessMouseLeave(MouseEventArgs e)
        {
        }

        public void PostprocessMouseLeave(MouseEventArgs e)
        {
        }

        public void PreprocessDragLeave(DragEventArgs e)
        {
        }

        public void PostprocessDragLeave(DragEventArgs e)
        {
        }

        public void PreprocessDragOver(DragEventArgs e)
        {
        }

        public void PostprocessDragOver(DragEventArgs e)
        {
        }

        public void PreprocessDragEnter(DragEventArgs e)
        {
        }

        public void PostprocessDragEnter(DragEventArgs e)
        {
        }

        public void PreprocessDrop(DragEventArgs e)
        {
        }

        public void PostprocessDrop(DragEventArgs e)
        {
        }

        public void PreprocessQueryContinueDrag(QueryContinueDragEventArgs e)
        {
        }

        public void PostprocessQueryContinueDrag(QueryContinueDragEventArgs e)
        {
        }

        public void PreprocessGiveFeedback(GiveFeedbackEventArgs e)
        {
        }

        public void PostprocessGiveFeedback(GiveFeedbackEventArgs e)
        {
        }
    }
}
