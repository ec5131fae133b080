/*
 * Edits scalar settings inline in a text box, validating the text with a converter picked by value
 * type and converting it on confirmation. Activate picks the converter, fills and mounts the box;
 * AlignWithContext rebuilds the OK and cancel image buttons at the cell's right end. Each text
 * change re-validates: invalid text turns red and unhooks OK, valid text restores both. Return
 * confirms, Escape cancels, and both unmount the editor.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Text;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using Keys = System.Windows.Forms.Keys;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	/// <summary>
	/// Accepts only text that CPUCoreAssignment.IsValid approves and builds the assignment from it.
	/// </summary>
	public class CPUCoreAssignmentTypeConverter : IStringTypeConverter
    {
        public bool IsValid(string str)
        {
            return CPUCoreAssignment.IsValid(str);
        }

        public object Convert(string str)
        {
            return new CPUCoreAssignment(str);
        }
    }

    /// <summary>
    /// Any text, including an empty one, is a valid string value.
    /// </summary>
    public class StringTypeConverter : IStringTypeConverter
    {
        public bool IsValid(string str)
        {
	        return true;
        }

        public object Convert(string str)
        {
            return str;
        }
    }

    /// <summary>
    /// IsValid and Convert parse the same way, so text that validates does not throw in Convert;
    /// e.g. "42" passes, while "4.2" or "99999999999" fails.
    /// </summary>
    public class IntStringTypeConverter : IStringTypeConverter
    {
        public bool IsValid(string str)
        {
            int result;
            return int.TryParse(str, out result);
        }

        public object Convert(string str)
        {
            return int.Parse(str);
        }
    }

    /// <summary>
    /// Same pattern for uint; text such as "-1" fails.
    /// </summary>
    public class UIntStringTypeConverter : IStringTypeConverter
    {
        public bool IsValid(string str)
        {
            uint result;
            return uint.TryParse(str, out result);
        }

        public object Convert(string str)
        {
            return uint.Parse(str);
        }
    }

    public class LongStringTypeConverter : IStringTypeConverter
    {
        public bool IsValid(string str)
        {
            long result;
            return long.TryParse(str, out result);
        }

        public object Convert(string str)
        {
            return long.Parse(str);
        }
    }

    public class ULongStringTypeConverter : IStringTypeConverter
    {
        public bool IsValid(string str)
        {
            ulong result;
            return ulong.TryParse(str, out result);
        }

        public object Convert(string str)
        {
            return ulong.Parse(str);
        }
    }

	public class StringValueEditor : TreeGridValueEditor
	{
        private TextBox _textBox;
	    private IStringTypeConverter _typeConverter;
        
        /// <summary>
        /// The palette colour is kept so valid text can go back from red to normal.
        /// </summary>
        private Color _foregroundColor;
        /// <summary>
        /// Rebuilt on each AlignWithContext; TextChanged hooks and unhooks OnEditConfirmed on the
        /// current instance.
        /// </summary>
        private PaintableImage _confirmEditButton;
        /// <summary>
        /// True while the text fails validation; it starts false and only TextChanged changes it.
        /// </summary>
        private bool _editConfirmationDisabled;
        private GridContext _context;

	    public override void Activate(GridContext context, System.Type valueType)
	    {
	        _context = context;

	        // Only int, uint, long, ulong, string and CPUCoreAssignment are supported; other types
	        // throw before anything is mounted.
	        if (valueType == typeof(int))
	            _typeConverter = new IntStringTypeConverter();
            else if (valueType == typeof(uint))
                _typeConverter = new UIntStringTypeConverter();
            else if (valueType == typeof(long))
                _typeConverter = new LongStringTypeConverter();
            else if (valueType == typeof(ulong))
                _typeConverter = new ULongStringTypeConverter();
	        else if (valueType == typeof(string))
                _typeConverter = new StringTypeConverter();
            else if (valueType == typeof(CPUCoreAssignment))
                _typeConverter = new CPUCoreAssignmentTypeConverter();
            else
                throw new System.Exception("No type converter for type: " + valueType);

	        _textBox = new TextBox();
            ISettingRow row = (ISettingRow) context.Row;
            // Prefers the selected value over the effective one; handlers are attached afterwards,
            // so filling the box runs no validation.
            _textBox.SelectedText = (row.SelectedValue ?? row.EffectiveValue).ToStringWithNullTolerance();
	        _textBox.BorderStyle = BorderStyle.None;
            _textBox.Font = context.Palette.Font;
            _textBox.ForeColor = _foregroundColor = context.Palette.ForegroundColor;
            _textBox.BackColor = context.Palette.Faded90Color;
            _textBox.Padding = new Padding((int)(2d * _context.TreeGrid.ScalingFactor));
	        _textBox.KeyDown += TextBox_KeyDown;
	        _textBox.KeyPress += TextBox_KeyPress;
	        _textBox.TextChanged += TextBox_TextChanged;

	        MountableControl = _textBox;
            // Positions the box before mounting; the buttons are only created in AlignWithContext.
            alignControlDimensions(context.Dimensions);

            _context.TreeGrid.MountInlineEditor(this, _context.Row);

            _textBox.Focus();
	    }

	    private void TextBox_TextChanged(object sender, System.EventArgs e)
	    {
            // Only a change in validity toggles state, so the confirm handler is not added or
            // removed twice in a row.
            if (_typeConverter.IsValid(_textBox.Text) && _editConfirmationDisabled)
	            enableEditConfirmButton();
	        else if (!_typeConverter.IsValid(_textBox.Text) && !_editConfirmationDisabled)
                disableEditConfirmButton();
            
        }

        private void enableEditConfirmButton()
	    {
	        _editConfirmationDisabled = false;
            _confirmEditButton.OnClick += OnEditConfirmed;
            _textBox.ForeColor = _foregroundColor;
	    }

        private void disableEditConfirmButton()
	    {
	        _editConfirmationDisabled = true;
            _confirmEditButton.OnClick -= OnEditConfirmed;
            _textBox.ForeColor = Color.Red;
	    }

        private void TextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Escape (27), carriage return and line feed are swallowed as characters, since
            // KeyDown has already acted on those keys.
            if (e.KeyChar == 27 || e.KeyChar == '\r' || e.KeyChar == '\n')
                e.Handled = true;
        }
        
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return does nothing while the text is invalid; Escape cancels in any state.
            if (e.KeyCode == Keys.Return && !_editConfirmationDisabled)
            {
                OnEditConfirmed(null);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                OnEditCancelled(null);
                e.Handled = true;
            }
        }
        
        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
        {
            _context = newContext;
            // Buttons are rebuilt from scratch for the new cell bounds each time.
            childObjects.Clear();
            
            int imageWidth = _context.Scale(_editStopImage.Width);

            // Centres the images vertically; e.g. a 20-pixel cell and a 16-pixel scaled image give
            // Top + 2.
            int imageTop = _context.Dimensions.Top + (_context.Dimensions.Height - _context.Scale(_editStopImage.Height)) / 2;
            // Cancel sits flush with the cell's right edge and OK directly to its left.
            var cancelEditButton = new PaintableImage(_editStopImage, _context.RespecifyDimensions(new Rectangle(newContext.Dimensions.Right - imageWidth,imageTop, 0, 0)));
            cancelEditButton.OnClick += OnEditCancelled;
            cancelEditButton.ToolTip = "Cancel changes";
            childObjects.Add(cancelEditButton);

            int cancelButtonLeft = _context.Dimensions.Right - _context.Scale(_editOKImage.Width) - imageWidth;
            _confirmEditButton = new PaintableImage(_editOKImage, _context.RespecifyDimensions(new Rectangle(cancelButtonLeft, imageTop, 0, 0)));
            // The new OK button is clickable only if the current text is valid.
            if (!_editConfirmationDisabled)
                _confirmEditButton.OnClick += OnEditConfirmed;
            _confirmEditButton.ToolTip = "Save changes";
            childObjects.Add(_confirmEditButton);

            alignControlDimensions(_context.Dimensions);
        }

        private void alignControlDimensions(Rectangle newDimensions)
        {
            int textBoxTopMargin = _context.Scale(4);
            int textBoxLeftMargin = _context.Scale(2);
            MountableControl.Top = newDimensions.Top + textBoxTopMargin;
            MountableControl.Left = newDimensions.Left + textBoxLeftMargin;
            // Width leaves room for both buttons; e.g. if Scale keeps values unchanged, a
            // 200-pixel cell with 16-pixel images and a 2-pixel inset gives 200 - 32 - 2 = 166.
            MountableControl.Width = newDimensions.Width - _context.Scale(_editOKImage.Width + _editStopImage.Width) - textBoxLeftMargin;
            MountableControl.Height = newDimensions.Height;
        }

        private void OnEditCancelled(PaintableImage buttonImage)
        {
            // Cancelling only unmounts; the cell keeps its value.
            _context.TreeGrid.UnmountEditorForRow(_context.Row.Id);
        }

        private void OnEditConfirmed(PaintableImage buttonImage)
        {
            // Validity is checked again, so a click or key press cannot commit invalid text; it
            // beeps instead.
            if (_editConfirmationDisabled || !_typeConverter.IsValid(_textBox.Text))
            {
                SystemSounds.Beep.Play();
                return;
            }

            _context.TreeGrid.UnmountEditorForRow(_context.Row.Id);
            _context.TreeGrid.UpdateCellValue(_context.Row, _typeConverter.Convert(_textBox.Text));
        }
	}
}
