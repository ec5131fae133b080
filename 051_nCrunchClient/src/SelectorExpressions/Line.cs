/*
 * Holds the fixed start and end coordinates of a straight segment and draws it with a black pen
 * onto whatever Graphics surface is passed in.
 */
namespace nCrunch.Client.SelectorExpressions;

using System.Drawing;

public class Line
{
    private readonly int _endX;
    private readonly int _endY;
    private readonly int _startX;
    private readonly int _startY;

    public Line(int startX, int startY, int endX, int endY)
    {
        _startX = startX;
        _startY = startY;
        _endX = endX;
        _endY = endY;
    }

    public void Draw(Graphics graphics)
    {
        graphics.DrawLine(new Pen(Color.Black), _startX, _startY, _endX, _endY);
    }
}
