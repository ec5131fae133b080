/*
 * Describes a mouse action in one editor, identified by Guid. It holds the X and Y coordinates,
 * the button, a pressed or released state, and whether it was a move. The editor Guid is Key.
 */
using System.Windows.Input;

namespace nCrunch.RiderIntegration.Events;

public class RiderRdiMouseEvent : RiderSharedEvent
{
	public enum MouseButtonState
	{
		None,
		Pressed,
		Released
	}

	public RiderRdiMouseEvent(Guid editorGuid, int x, int y, int button, MouseButtonState state, bool isMove)
	{
		EditorGuid = editorGuid;
		X = x;
		Y = y;
		// Codes 0 and 1 both map to Left, 2 to Middle, and any other code, such as 3 or -1, to
		// Right.
		Button = button switch
		{
			0 or 1 => MouseButton.Left,
			2 => MouseButton.Middle,
			_ => MouseButton.Right
		};
		State = state;
		IsMove = isMove;
	}

	public Guid EditorGuid { get; }
	public int X { get; }
	public int Y { get; }
	public MouseButton Button { get; }
	public MouseButtonState State { get; }
	public bool IsMove { get; }
	protected override string GetEventSummary()
	{
		return null;
	}

	public override object Key => EditorGuid;
}
