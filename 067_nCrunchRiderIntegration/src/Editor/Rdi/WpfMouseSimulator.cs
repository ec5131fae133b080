/*
 * Replays mouse input received from Rider onto a WPF canvas by raising routed events directly on
 * elements found in a LogicalElementNode tree built from that canvas. Each HandleMouseEvent stores
 * the point and looks up the node under it. It then updates enter, leave and move events, routes
 * any button press or release as a tunnel from the root followed by a bubble back up, updates
 * enter and leave again, and calls the optional callback. The list of entered nodes is the state
 * shared between these steps and the two query methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Common;
using nCrunch.RiderIntegration.Events;
using nCrunch.VSAddIn.WpfUI.Rdi;
using static System.Windows.UIElement;

namespace nCrunch.RiderIntegration.Editor.Rdi;

public class WpfMouseSimulator : IWpfMouseSimulator
{
    public LogicalElementNode LogicalRootNode { get; }
    private Point _lastMousePoint;

    /// <summary>
    /// Refreshes the whole tree on every read, so each use in HandleMouseEvent sees the tree as it
    /// is at that moment.
    /// </summary>
    private LogicalElementNode _currentElementUnderCursor
    {
        get
        {
            LogicalRootNode.Refresh();
            return LogicalRootNode.GetNodeAtPoint(_lastMousePoint);
        }
    }

    /// <summary>
    /// Nodes that have been sent MouseEnter and not yet MouseLeave; this list drives leave events,
    /// IsMouseOver and IsElementsUnderTheCursor.
    /// </summary>
    private readonly List<LogicalElementNode> _nodesThatReceivedMouseEnterEvent = new();
    private Point _previousMousePoint;
    private readonly Action _afterMouseEventsProcessed;

    public WpfMouseSimulator(Canvas mouseCanvas, Action afterMouseEventsProcessed = null)
    {
        _afterMouseEventsProcessed = afterMouseEventsProcessed;
        LogicalRootNode = new LogicalElementNode(mouseCanvas);
    }
        
    public void HandleMouseEvent(RiderRdiMouseEvent mouseEvent)
    {
        _lastMousePoint = new Point(mouseEvent.X, mouseEvent.Y);

        // A point with no node under it raises nothing, not even leave events.
        if (_currentElementUnderCursor == null)
            return;

        handleNonButtonEvents();

        // Left press: after each node in the bubble, a ButtonBase that is not already pressed has
        // its non-public SetIsPressed(true) invoked through reflection; the release branch sets it
        // back to false.
        if (isMouseButtonEvent(mouseEvent, MouseButton.Left, RiderRdiMouseEvent.MouseButtonState.Pressed))
        {
            processTunnelingEventWithSubsequentBubble(_currentElementUnderCursor, MouseButton.Left, PreviewMouseLeftButtonDownEvent,
                MouseLeftButtonDownEvent, postBubbleNode =>
                {
                    var containingElement = postBubbleNode.Element;
                    if (containingElement is ButtonBase buttonBase)
                    {
                        ErrorHandler.DoWithErrorHandling(() =>
                        {
                            if (buttonBase.IsPressed)
                                return;

                            typeof(ButtonBase).GetMethod("SetIsPressed", BindingFlags.NonPublic | BindingFlags.Instance)
                                ?.Invoke(buttonBase, new object[] { true });
                        });
                    }
                });
        }
        else if (isMouseButtonEvent(mouseEvent, MouseButton.Left, RiderRdiMouseEvent.MouseButtonState.Released))
        {
            processTunnelingEventWithSubsequentBubble(_currentElementUnderCursor, MouseButton.Left, PreviewMouseLeftButtonUpEvent,
                MouseLeftButtonUpEvent, handledNode =>
                {
                    var containingElement = handledNode.Element;

                    if (!(containingElement is ButtonBase buttonBase))
                        return;

                    ErrorHandler.DoWithErrorHandling(() =>
                    {
                        typeof(ButtonBase).GetMethod("SetIsPressed", BindingFlags.NonPublic | BindingFlags.Instance)
                            ?.Invoke(buttonBase, new object[] { false });
                    });
                });
        }
        else if (isMouseButtonEvent(mouseEvent, MouseButton.Right, RiderRdiMouseEvent.MouseButtonState.Pressed))
        {
            processTunnelingEventWithSubsequentBubble(_currentElementUnderCursor, MouseButton.Right, PreviewMouseRightButtonDownEvent,
                MouseRightButtonDownEvent, _ => { });
        }
        else if (isMouseButtonEvent(mouseEvent, MouseButton.Right, RiderRdiMouseEvent.MouseButtonState.Released))
        {
            processTunnelingEventWithSubsequentBubble(_currentElementUnderCursor, MouseButton.Right, PreviewMouseRightButtonUpEvent,
                MouseRightButtonUpEvent, _ => { });
        }

        // The second pass recomputes nodes after the button handlers have run. _previousMousePoint
        // is updated only afterwards, so a moved point raises MouseMove in both passes.
        handleNonButtonEvents();

        _previousMousePoint = _lastMousePoint;
        _afterMouseEventsProcessed?.Invoke();
    }

    private void handleNonButtonEvents()
    {
        // RdiOverlay and RdiObservableCanvas nodes are excluded by exact type.
        List<LogicalElementNode> nodesUnderCursor = LogicalRootNode.GetAllNodesInBounds(_lastMousePoint)
            .Where(n => n.Element.GetType() != typeof(RdiOverlay) && n.Element.GetType() != typeof(RdiObservableCanvas)).ToList();

        if (!nodesUnderCursor.Any())
        {
            HandleMouseLeaveEvent();
            return;
        }

        // Newly found nodes get MouseEnter, and entered nodes that are no longer under the point
        // get MouseLeave and are dropped from the list.
        var newElements = nodesUnderCursor.Except(_nodesThatReceivedMouseEnterEvent).ToList();
        foreach (var newElement in newElements)
            handleMouseEnter(newElement);

        foreach (var elementWithoutIngress in _nodesThatReceivedMouseEnterEvent.Except(nodesUnderCursor).ToList())
        {
            handleMouseLeave(elementWithoutIngress);
            _nodesThatReceivedMouseEnterEvent.Remove(elementWithoutIngress);
        }

        // New nodes are added to the entered list only when the point has moved; at an unchanged
        // point they were sent MouseEnter but stay unrecorded.
        if (_lastMousePoint == _previousMousePoint)
            return;

        _nodesThatReceivedMouseEnterEvent.AddRange(newElements);
        // MouseMove goes to one node: highest ZIndex first, then for a Panel its index among its
        // parent Panel's children, with other elements counting as 0. For example, a node with
        // ZIndex 2 wins over one with 0.
        raiseMouseMovementEvent(nodesUnderCursor.OrderByDescending(e => Panel.GetZIndex(e.Element))
            .ThenByDescending(e => e.Element is Panel panel ? (VisualTreeHelper.GetParent(panel) as Panel)?.Children.IndexOf(panel) ?? 0 : 0).First());
    }

    public void HandleMouseLeaveEvent()
    {
        if (_nodesThatReceivedMouseEnterEvent.Any())
        {
            foreach (var elementWithIngress in _nodesThatReceivedMouseEnterEvent)
                handleMouseLeave(elementWithIngress);
        }

        _nodesThatReceivedMouseEnterEvent.Clear();
    }

    private void handleMouseLeave(LogicalElementNode currentElementUnderCursor)
    {
        var eventArgs = new MouseEventArgs(Mouse.PrimaryDevice, 0)
        {
            RoutedEvent = MouseLeaveEvent,
            Source = currentElementUnderCursor.Element
        };
        currentElementUnderCursor.Element.RaiseEvent(eventArgs);
    }

    private void handleMouseEnter(LogicalElementNode currentElementUnderCursor)
    {
        var eventArgs = new MouseEventArgs(Mouse.PrimaryDevice, 0)
        {
            RoutedEvent = MouseEnterEvent,
            Source = currentElementUnderCursor.Element
        };
        currentElementUnderCursor.Element.RaiseEvent(eventArgs);
    }

    private void raiseMouseMovementEvent(LogicalElementNode logicalElement)
    {
        var eventArgs = new MouseEventArgs(Mouse.PrimaryDevice, 0)
        {
            RoutedEvent = MouseMoveEvent,
            Source = logicalElement.Element
        };
        logicalElement.Element.RaiseEvent(eventArgs);
    }

    /// <summary>
    /// Tunnels the preview event from the root down to the target and stops at the first node that
    /// handles it. It then bubbles the main event from that node back to the root, running
    /// postBubbleAction after each node and stopping when handled. Example chain root, panel,
    /// button: if panel handles the preview, bubbling starts at panel and button gets neither
    /// event.
    /// </summary>
    private void processTunnelingEventWithSubsequentBubble(LogicalElementNode elementUnderCursor, MouseButton mouseButton, RoutedEvent tunnelingEvent, RoutedEvent bubblingEvent,
        Action<LogicalElementNode> postBubbleAction)
    {
        var lastProcessedNode = elementUnderCursor.NodeChainFromRoot.Last();

        foreach (var logicalNode in elementUnderCursor.NodeChainFromRoot)
        {
            var handled = raiseMouseButtonEventArgs(logicalNode, mouseButton, tunnelingEvent);
            lastProcessedNode = logicalNode;

            if (handled)
                break;
        }

        // bubble
        foreach (var logicalNode in lastProcessedNode.NodeChainToRoot)
        {
            var handled = raiseMouseButtonEventArgs(logicalNode, mouseButton, bubblingEvent);
            postBubbleAction.Invoke(logicalNode);

            if (handled)
                break;
        }
    }

    private bool raiseMouseButtonEventArgs(LogicalElementNode logicalElement, MouseButton mouseButton, RoutedEvent mouseEvent)
    {
        // Events are raised on Mouse.PrimaryDevice with timestamp 0; the Handled flag tells the
        // caller whether to stop.
        MouseButtonEventArgs eventArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, mouseButton)
        {
            RoutedEvent = mouseEvent,
            Source = logicalElement.Element
        };
        logicalElement.Element.RaiseEvent(eventArgs);
        return eventArgs.Handled;
    }

    private static bool isMouseButtonEvent(RiderRdiMouseEvent mouseEvent, MouseButton mouseButton,
        RiderRdiMouseEvent.MouseButtonState mouseButtonState)
    {
        // Move events never count as button events, whatever their button and state.
        return !mouseEvent.IsMove && mouseEvent.Button == mouseButton && mouseEvent.State == mouseButtonState;
    }

    public bool IsElementsUnderTheCursor<T>()
    {
        return _nodesThatReceivedMouseEnterEvent.Any(e => e.Element is T);
    }

    public bool IsMouseOver(UIElement uiElement)
    {
        // Reference match against the entered nodes, not a hit test at the current point.
        return _nodesThatReceivedMouseEnterEvent.Any(e => e.Element == uiElement);
    }
}
