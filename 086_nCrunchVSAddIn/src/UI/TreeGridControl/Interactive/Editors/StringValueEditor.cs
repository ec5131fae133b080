/*
 * Provides inline text editing of a grid cell for integer, string and core-assignment settings.
 * Activate picks a converter by value type, builds a borderless TextBox seeded with the row's
 * value, mounts it on the grid and focuses it. Each text change is validated by the converter,
 * which turns the text red and detaches the OK button's click handler while the text is invalid.
 * Enter or the OK button converts the text and writes it to the cell; Escape or the cancel button
 * unmounts without writing. AlignWithContext rebuilds both buttons at the cell's right edge
 * whenever the grid passes a new context.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class StringValueEditor : TreeGridValueEditor
    {
        private TextBox _inlineTextBox;

        /// <summary>
        /// Chosen in Activate from the value type. Validation and the final conversion both use it,
        /// so any text the box accepts can be stored.
        /// </summary>
        private IStringTypeConverter _converter;

        /// <summary>
        /// Palette foreground captured at activation, so MakeValid can restore it after red invalid
        /// text.
        /// </summary>
        private Color _originalColor;

        private PaintableImage _okButton;

        /// <summary>
        /// True while the current text fails the converter. MakeValid and MakeInvalid run only when
        /// this flag flips, which keeps the OK handler attached at most once.
        /// </summary>
        private bool _isInvalid;

        /// <summary>
        /// Replaced on each AlignWithContext, so layout, unmounting and the cell update use the
        /// latest geometry and row.
        /// </summary>
        private GridContext _context;

        public override void Activate(GridContext context, System.Type valueType)
        {
            _context = context;

            // An unmatched type throws before any control is created, so nothing is mounted. For
            // example, a long setting gets LongStringTypeConverter.
            if (valueType == typeof(int))
                _converter = new IntStringTypeConverter();
            else if (valueType == typeof(uint))
                _converter = new UIntStringTypeConverter();
            else if (valueType == typeof(long))
                _converter = new LongStringTypeConverter();
            else if (valueType == typeof(ulong))
                _converter = new ULongStringTypeConverter();
            else if (valueType == typeof(string))
                _converter = new StringTypeConverter();
            else if (valueType == typeof(CPUCoreAssignment))
                _converter = new CPUCoreAssignmentTypeConverter();
            else 
                throw new Exception("Unrecognied string type from container: " + valueType);
            
            _inlineTextBox = new TextBox();

		    ISettingRow row = (ISettingRow)context.Row;

		    // Falls back to the effective value when nothing is selected, so the box opens with
		    // the value the setting currently resolves to. Setting SelectedText on the empty box
		    // inserts it as the whole content.
		    _inlineTextBox.SelectedText = (row.SelectedValue ?? row.EffectiveValue).ToStringWithNullTolerance();
            _inlineTextBox.BorderStyle = BorderStyle.None;
            _inlineTextBox.Font = context.Palette.Font;                        
            _inlineTextBox.ForeColor = _originalColor = context.Palette.ForegroundColor;
            _inlineTextBox.BackColor = context.Palette.Faded90Color;
            // The padding scales with the grid: a 1.5 factor gives 3 pixels.
            _inlineTextBox.Padding = new Padding((int) (2*_context.TreeGrid.ScalingFactor));
            // KeyDown carries out accept and cancel. KeyPress only marks the Escape and Enter
            // characters handled, so they are not typed into the box.
            _inlineTextBox.KeyDown += HandleKeyDown;
            _inlineTextBox.KeyPress += HandleKeyPress;
            _inlineTextBox.TextChanged += HandleTextChanged;

            MountableControl = _inlineTextBox;

		    // Sizes and places the box before it is mounted, so it appears inside the cell
		    // straight away.
		    HandleDimensionChange(context.Dimensions);

            _context.TreeGrid.MountInlineEditor(this, _context.Row);

            _inlineTextBox.Focus();
        }

	    private void HandleTextChanged(object eventSource, System.EventArgs eventArgs)
	    {
            // Compares against _isInvalid so a handler is added or removed only on a change of
            // state, not on every keystroke.
            if (_converter.IsValid(_inlineTextBox.Text))
            {
                if (_isInvalid)
                    MakeValid();
            }
            else
            {
                if (!_isInvalid)
                    MakeInvalid();
            }
	    }

	    private void MakeValid()
	    {
            _isInvalid = false;
            // Reattaches the handler that MakeInvalid removed. Without the flag guard, a second
            // subscription would accept the value twice.
            _okButton.OnClick += HandleAcceptButtonPress;
            _inlineTextBox.ForeColor = _originalColor;
        }

        private void MakeInvalid()
        {
            _isInvalid = true;
            _okButton.OnClick -= HandleAcceptButtonPress;
            _inlineTextBox.ForeColor = Color.Red;
	    }

        private void HandleKeyPress(object eventSource, KeyPressEventArgs e)
	    {
	        if (e.KeyChar == (char) System.Windows.Forms.Keys.Escape)
	            e.Handled = true;

	        if (e.KeyChar == '\r' || e.KeyChar == '\n')
	            e.Handled = true;
	    }

		private void HandleKeyDown(object eventSource, KeyEventArgs e)
	    {
	        // Enter accepts only while the text is valid. On invalid text it is left unhandled,
	        // because the Escape branch does not match either.
	        if (e.KeyCode == Keys.Return && !_isInvalid)
	        {
	            HandleAcceptButtonPress(null);
	            e.Handled = true;
	        }
	        else if (e.KeyCode == Keys.Escape)
	        {
	            HandleCancelButtonPress(null);
	            e.Handled = true;
	        }
        }

        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
			_context = newContext;
			// The old button objects are dropped, so each alignment builds fresh images with fresh
			// handlers instead of adding to the old ones.
			childObjects.Clear();

			int cancelButtonWidth = _context.Scale(_editStopImage.Width);
			// Centres the scaled icon vertically. For example, a 24-pixel row with a 16-pixel icon
			// at scale 1 gives Top + 4.
			int top = _context.Dimensions.Top + (_context.Dimensions.Height - _context.Scale(_editStopImage.Height)) / 2;

			PaintableImage cancelButton = new PaintableImage(_editStopImage, _context.RespecifyDimensions(new Rectangle(_context.Dimensions.Right - cancelButtonWidth, top, 0, 0)));
		    cancelButton.OnClick += HandleCancelButtonPress;
		    cancelButton.ToolTip = "Cancel editing (escape)";
            childObjects.Add(cancelButton);

			int okButtonWidth = _context.Scale(_editOKImage.Width);
			// The OK button sits just left of the cancel button, and both are flush against the
			// cell's right edge.
			int okButtonLeft = _context.Dimensions.Right - okButtonWidth - cancelButtonWidth;

            _okButton = new PaintableImage(_editOKImage, _context.RespecifyDimensions(new Rectangle(okButtonLeft, top, 0, 0)));
		    // A fresh button gets the handler only while the text is valid, so MakeValid can attach
		    // it later without doubling it.
		    if (!_isInvalid)
		        _okButton.OnClick += HandleAcceptButtonPress;
		    _okButton.ToolTip = "Accept value (enter)";
            childObjects.Add(_okButton);

            // Repositions the text box to the new cell bounds, so it tracks the grid as the grid
            // scrolls or resizes.
            HandleDimensionChange(_context.Dimensions);
        }

        private void HandleDimensionChange(Rectangle dimensions)
        {
            int inlineControlInset = _context.Scale(4);
            int controlSpacing = _context.Scale(2);

            MountableControl.Top = dimensions.Top + inlineControlInset;
            MountableControl.Left = dimensions.Left + controlSpacing;
            // The width leaves room for both icons and the left spacing. A 200-wide cell with two
            // 16-pixel icons at scale 1 gives 200 - 32 - 2 = 166.
            MountableControl.Width = dimensions.Width - _context.Scale(_editOKImage.Width + _editStopImage.Width) - controlSpacing;
		    MountableControl.Height = dimensions.Height;
        }

	    private void HandleCancelButtonPress(PaintableImage button)
	    {
	        // Unmounts the editor without writing anything, so the cell keeps its previous value.
	        _context.TreeGrid.UnmountEditorForRow(_context.Row.Id);
	    }

	    private void HandleAcceptButtonPress(PaintableImage button)
        {
            // Checks the text itself as well as the flag, so unparsable text never reaches
            // Convert, which would throw.
            if (_isInvalid || !_converter.IsValid(_inlineTextBox.Text))
            {
                System.Media.SystemSounds.Beep.Play();
                return;
            }

            // Unmounts first and then writes the converted value, so the cell update runs after
            // the editor has left the row.
            _context.TreeGrid.UnmountEditorForRow(_context.Row.Id);

            _context.TreeGrid.UpdateCellValue(_context.Row, _converter.Convert(_inlineTextBox.Text));
        }
	}
}
