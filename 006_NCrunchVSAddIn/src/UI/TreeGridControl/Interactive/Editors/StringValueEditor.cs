/*
 * Edits a numeric, string or CPUCoreAssignment setting inline in a text box, with cancel and save
 * image buttons at the cell's right edge. Activate picks a converter by value type, fills the box
 * from the selected or effective value and mounts it. Each text change revalidates the text;
 * invalid text turns red and the save button's handler is detached. Enter or the save button
 * writes the converted value after unmounting, while Escape or the cancel button only unmounts.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class StringValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			_context = context;

			// Any other value type throws, so only these six types can be edited here.
			if (valueType == typeof(Int32))
				_typeConverter = new IntStringTypeConverter();
			else if (valueType == typeof(UInt32))
				_typeConverter = new UIntStringTypeConverter();
			else if (valueType == typeof(Int64))
				_typeConverter = new LongStringTypeConverter();
			else if (valueType == typeof(UInt64))
				_typeConverter = new ULongStringTypeConverter();
			else if (valueType == typeof(String))
				_typeConverter = new StringTypeConverter();
            else if (valueType == typeof(CPUCoreAssignment))
                _typeConverter = new CPUCoreAssignmentTypeConverter();
            else 
				throw new Exception("No type converter for type: " + valueType);

			_textBox = new TextBox();

			ISettingRow row = (ISettingRow)context.Row;
			// Falls back to the effective value when nothing is selected; if both are null, the
			// box starts empty.
			_textBox.SelectedText = (row.SelectedValue ?? row.EffectiveValue).ToStringWithNullTolerance("");
			_textBox.BorderStyle = BorderStyle.None;
			_textBox.Font = context.Palette.Font;
			// The palette foreground colour is kept so that a valid edit can restore it after
			// invalid text has turned the box red.
			_textBox.ForeColor = _foregroundColor = context.Palette.ForegroundColor;
			_textBox.BackColor = context.Palette.Faded90Color;
			_textBox.Padding = new Padding((int)(2 * _context.TreeGrid.ScalingFactor));

			_textBox.KeyDown += TextBox_KeyDown;
			_textBox.KeyPress += TextBox_KeyPress;
			_textBox.TextChanged += TextBox_TextChanged;
			MountableControl = _textBox;
			alignControlDimensions(context.Dimensions);
			_context.TreeGrid.MountInlineEditor(this, _context.Row);

			_textBox.Focus();
		}

		private void TextBox_TextChanged(object sender, EventArgs e)
		{
			// The flag makes each switch happen once per change of validity rather than on every
			// keystroke. As a result, the save handler is never attached twice.
			if (_typeConverter.IsValid(_textBox.Text))
			{
				if (_editConfirmationDisabled)
					enableEditConfirmButton();
			}
			else
			{
				if (!_editConfirmationDisabled)
					disableEditConfirmButton();
			}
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
			// Codes 27, 13 and 10 are Escape, Enter and line feed. Their actions run in KeyDown,
			// so here they are only marked as handled.
			if (e.KeyChar == 27 || e.KeyChar == 13 || e.KeyChar == 10) // eating any beeping key presses       
				e.Handled = true;
		}

		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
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
			childObjects.Clear();
			var cancelButtonWidth = _context.Scale(_editStopImage.Width);
			// The buttons are centred vertically. For example, a 20-pixel cell with a 16-pixel
			// image at scale 1 gives a top two pixels below the cell top.
			var buttonTop = _context.Dimensions.Top + (_context.Dimensions.Height - _context.Scale(_editStopImage.Height)) / 2;

			// The cancel image sits flush with the cell's right edge, and the save image sits just
			// to its left.
			var editButton = new PaintableImage(_editStopImage, _context.RespecifyDimensions(new Rectangle(newContext.Dimensions.Right - cancelButtonWidth, buttonTop, 0, 0)));
			editButton.OnClick += OnEditCancelled;
			editButton.ToolTip = "Cancel changes";
			childObjects.Add(editButton);

			var confirmEditButtonLeft = _context.Dimensions.Right - _context.Scale(_editOKImage.Width) - cancelButtonWidth;
			_confirmEditButton = new PaintableImage(_editOKImage, _context.RespecifyDimensions(new Rectangle(confirmEditButtonLeft, buttonTop, 0, 0)));
			// A fresh confirm button is subscribed only while the editor's disabled flag is clear,
			// so enableEditConfirmButton can attach the handler later without doubling it.
			if (!_editConfirmationDisabled)
				_confirmEditButton.OnClick += OnEditConfirmed;
			_confirmEditButton.ToolTip = "Save changes";
			childObjects.Add(_confirmEditButton);
			alignControlDimensions(_context.Dimensions);

		}

		private void alignControlDimensions(Rectangle newDimensions)
		{
			// The box is inset four scaled units from the top and two from the left, then narrowed
			// by both button widths plus the left inset so it ends where the buttons begin. For
			// example, a 200-pixel cell with 16-pixel images at scale 1 gives a width of 166.
			var top = _context.Scale(4);
			var left = _context.Scale(2);
			MountableControl.Top = newDimensions.Top + top;
			MountableControl.Left = newDimensions.Left + left;
			MountableControl.Width = newDimensions.Width
				- _context.Scale(_editOKImage.Width + _editStopImage.Width) - left;
			MountableControl.Height = newDimensions.Height;
		}

		private void OnEditCancelled(PaintableImage buttonImage)
		{
			_context.TreeGrid.UnmountEditorForRow(_context.Row.Id);
		}

		/// <summary>
		/// Called with null from the Enter key and with the image from a button click; both paths
		/// go through the same checks.
		/// </summary>
		private void OnEditConfirmed(PaintableImage buttonImage)
		{
			// Validity is checked again before the value is written.
			if (_editConfirmationDisabled || !_typeConverter.IsValid(_textBox.Text))
			{
				System.Media.SystemSounds.Beep.Play();
				return;
			}
			_context.TreeGrid.UnmountEditorForRow(_context.Row.Id);
			_context.TreeGrid.UpdateCellValue(_context.Row, _typeConverter.Convert(_textBox.Text));
		}

		#region Instance Fields

		private TextBox _textBox;
		private IStringTypeConverter _typeConverter;
		private Color _foregroundColor;
		/// <summary>
		/// Recreated on each AlignWithContext, and enabling or disabling the save button only
		/// touches this latest instance.
		/// </summary>
		private PaintableImage _confirmEditButton;
		/// <summary>
		/// True while the text fails validation. It also records whether OnEditConfirmed is
		/// currently unsubscribed from the save button.
		/// </summary>
		private bool _editConfirmationDisabled;
		private GridContext _context;

		#endregion
	}
}
