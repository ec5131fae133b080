/*
 * Replays mouse input received from Rider as WPF routed events on an element tree rooted at a
 * canvas. Each HandleMouseEvent stores the point, finds the node under it and brings MouseEnter,
 * MouseLeave and MouseMove up to date. Button presses and releases are then routed as a preview
 * pass from the root down and a bubbling pass back up, stopping where an event is marked handled.
 * The list of nodes that have been sent MouseEnter is the shared state that drives leave events
 * and the IsMouseOver queries. An optional callback runs after each fully processed event.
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

namespace nCrunch.RiderIntegration.Editor.Rdi
{
    public class WpfMouseSimulator : IWpfMouseSimulator
    {
        /// <summary>
        /// Point of the event being processed; compared with _previousMousePoint to decide whether
        /// a MouseMove is raised.
        /// </summary>
        private Point _lastMousePoint;
        private Point _previousMousePoint;
        private readonly Action _afterMouseEventsProcessed;
        public LogicalElementNode LogicalRootNode { get; }

        /// <summary>
        /// Refreshes the logical tree on every read, so each access does a fresh hit test at
        /// _lastMousePoint.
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
        /// Nodes sent MouseEnter and not yet MouseLeave, in the order they were entered.
        /// </summary>
        private readonly List<LogicalElementNode> _nodesThatReceivedMouseEnterEvent = new();

        public WpfMouseSimulator(Canvas mouseCanvas, Action afterMouseEventsProcessed = null)
        {
            _afterMouseEventsProcessed = afterMouseEventsProcessed;

            LogicalRootNode = new LogicalElementNode(mouseCanvas);
        }

        public void HandleMouseEvent(RiderRdiMouseEvent mouseEvent)
        {
            _lastMousePoint = new Point(mouseEvent.X, mouseEvent.Y);
            
            // With nothing under the point, the method returns before any enter or leave events,
            // and _previousMousePoint and the callback are left untouched.
            if (_currentElementUnderCursor == null) return;

            // Runs again after the button routing as well; _previousMousePoint is only updated at
            // the end, so a moved pointer passes the equality check in both calls.
            handleNonButtonEvents();

            if (isMouseButtonEvent(mouseEvent, MouseButton.Left, RiderRdiMouseEvent.MouseButtonState.Pressed))
            {
                processTunnelingEventWithSubsequentBubble(
                    _currentElementUnderCursor,
                    MouseButton.Left,
                    UIElement.PreviewMouseLeftButtonDownEvent,
                    UIElement.MouseLeftButtonDownEvent,
                    postBubbleNode =>
                    {
                        // Each ButtonBase on the bubble path is put into its pressed state through
                        // the non-public SetIsPressed method found by reflection; the ?. skips the
                        // call if the method is not found.
                        if (postBubbleNode.Element is not ButtonBase buttonBase) return;

                        ErrorHandler.DoWithErrorHandling(() =>
                        {
                            // A button that is already pressed is left alone.
                            if (buttonBase.IsPressed) return;

                            typeof(ButtonBase)
                                .GetMethod("SetIsPressed", BindingFlags.Instance | BindingFlags.NonPublic)
                                ?.Invoke(buttonBase, new object[] { true });
                        });
                    });
            }
            else if (isMouseButtonEvent(mouseEvent, MouseButton.Left, RiderRdiMouseEvent.MouseButtonState.Released))
            {
                processTunnelingEventWithSubsequentBubble(
                    _currentElementUnderCursor,
                    MouseButton.Left,
                    UIElement.PreviewMouseLeftButtonUpEvent,
                    UIElement.MouseLeftButtonUpEvent,
                    handledNode =>
                    {
                        // On release, every ButtonBase visited by the bubble pass has its pressed
                        // state cleared, including the one that handled the event.
                        if (handledNode.Element is not ButtonBase buttonBase) return;

                        ErrorHandler.DoWithErrorHandling(() =>
                        {
                            typeof(ButtonBase)
                                .GetMethod("SetIsPressed", BindingFlags.Instance | BindingFlags.NonPublic)
                                ?.Invoke(buttonBase, new object[] { false });
                        });
                    });
            }
            else if (isMouseButtonEvent(mouseEvent, MouseButton.Right, RiderRdiMouseEvent.MouseButtonState.Pressed))
            {
                // Right-button events are routed the same way but with no follow-up action.
                processTunnelingEventWithSubsequentBubble(_currentElementUnderCursor,
                    MouseButton.Right,
                    UIElement.PreviewMouseRightButtonDownEvent,
                    UIElement.MouseRightButtonDownEvent,
                    postBubbleNode => { });
            }
            else if (isMouseButtonEvent(mouseEvent, MouseButton.Right, RiderRdiMouseEvent.MouseButtonState.Released))
            {
                processTunnelingEventWithSubsequentBubble(
                    _currentElementUnderCursor,
                    MouseButton.Right,
                    UIElement.PreviewMouseRightButtonUpEvent,
                    UIElement.MouseRightButtonUpEvent,
                    handledNode => { });
            }

            handleNonButtonEvents();

            // Recorded only here, so a later event at the same point raises no MouseMove.
            _previousMousePoint = _lastMousePoint;
            
            _afterMouseEventsProcessed?.Invoke();
        }

        private void handleNonButtonEvents()
        {
            // Collects every node whose bounds contain the point, not just the topmost one. The
            // exact type match excludes only RdiOverlay and RdiObservableCanvas themselves, not
            // their subclasses.
            var nodesWithBounds = LogicalRootNode
                .GetAllNodesInBounds(_lastMousePoint).Where(n => n.Element.GetType() != typeof(RdiOverlay)
                                                                 && n.Element.GetType() != typeof(RdiObservableCanvas)).ToList();

            if (!nodesWithBounds.Any())
            {
                // Leaving every element is how an empty hit is handled.
                HandleMouseLeaveEvent();
                return;
            }
            
            // Set difference against the entered list. For example, if A and B were entered and B
            // and C are now in bounds, C gets MouseEnter and A gets MouseLeave and is removed.
            var nodesThatRequireMouseEnterEvents = nodesWithBounds.Except(_nodesThatReceivedMouseEnterEvent).ToList();
            
            foreach (var logicalElementNode in nodesThatRequireMouseEnterEvents)
            {
                handleMouseEnter(logicalElementNode);
            }

            var nodesThatShouldNotReceiveMouseEnterEvent = _nodesThatReceivedMouseEnterEvent.Except(nodesWithBounds).ToList();
            
            foreach (var logicalElementNode in nodesThatShouldNotReceiveMouseEnterEvent)
            {
                handleMouseLeave(logicalElementNode);
                _nodesThatReceivedMouseEnterEvent.Remove(logicalElementNode);
            }
            
            // When the point is unchanged, the method stops here, so no MouseMove is raised and
            // the newly entered nodes are not recorded.
            if (_lastMousePoint == _previousMousePoint)
                return;
            
            _nodesThatReceivedMouseEnterEvent.AddRange(nodesThatRequireMouseEnterEvents);

            // MouseMove goes to a single node: the one with the highest Panel.ZIndex, with ties
            // broken by a panel's index among its visual parent's children. Nodes that are not
            // panels, or have no panel parent, score 0. For example, two panels with ZIndex 0 at
            // child indexes 1 and 3 give the move to the one at index 3.
            raiseMouseMovementEvent(
                nodesWithBounds.OrderByDescending(e => Panel.GetZIndex(e.Element)).ThenByDescending(e =>
                    {
                        if (e.Element is Panel panel)
                        {
                            if (VisualTreeHelper.GetParent(panel) is Panel parent)
                            {
                                return parent.Children.IndexOf(panel);
                            }
                        }
                    
                        return 0;
                    })
                    .First());
        }

        /// <summary>
        /// Sends MouseLeave to every entered node and then empties the list, so a later event
        /// starts with fresh MouseEnter events.
        /// </summary>
        public void HandleMouseLeaveEvent()
        {
            if (_nodesThatReceivedMouseEnterEvent.Any())
            {
                foreach (var logicalElementNode in _nodesThatReceivedMouseEnterEvent)
                {
                    handleMouseLeave(logicalElementNode);
                }
            }

            _nodesThatReceivedMouseEnterEvent.Clear();
        }

        /// <summary>
        /// Each raise uses new args with timestamp 0 and the element as Source. MouseLeave is a
        /// direct routed event, so only that element's handlers run.
        /// </summary>
        private void handleMouseLeave(LogicalElementNode currentElementUnderCursor)
        {
            var eventArgs = new MouseEventArgs(Mouse.PrimaryDevice, 0)
            {
                RoutedEvent = UIElement.MouseLeaveEvent,
                Source = currentElementUnderCursor.Element
            };
            
            currentElementUnderCursor.Element.RaiseEvent(eventArgs);    
        }

        private void handleMouseEnter(LogicalElementNode currentElementUnderCursor)
        {
            var eventArgs = new MouseEventArgs(Mouse.PrimaryDevice, 0)
            {
                RoutedEvent = UIElement.MouseEnterEvent,
                Source = currentElementUnderCursor.Element
            };

            currentElementUnderCursor.Element.RaiseEvent(eventArgs);
        }

        /// <summary>
        /// MouseMove bubbles, so raising it on the chosen element also reaches handlers on its
        /// ancestors.
        /// </summary>
        private void raiseMouseMovementEvent(LogicalElementNode logicalElement)
        {
            var eventArgs = new MouseEventArgs(Mouse.PrimaryDevice, 0)
            {
                RoutedEvent = UIElement.MouseMoveEvent,
                Source = logicalElement.Element
            };

            logicalElement.Element.RaiseEvent(eventArgs);
        }

        /// <summary>
        /// The preview pass walks the chain root-first and stops at the first node that marks the
        /// event handled; the bubble pass starts there. For example, with the chain Canvas, Border,
        /// Button and the preview handled at Border, the bubbling event goes to Border and then
        /// Canvas, and the Button gets nothing.
        /// </summary>
        private void processTunnelingEventWithSubsequentBubble(LogicalElementNode elementUnderCursor,
            MouseButton mouseButton,
            RoutedEvent tunnelingEvent,
            RoutedEvent bubblingEvent,
            Action<LogicalElementNode> postBubbleAction)
        {
            // If no preview handler marks the event handled, bubbling starts from the element
            // under the cursor, the last node of the chain.
            var handledNode = elementUnderCursor.NodeChainFromRoot.Last();

            foreach (var node in elementUnderCursor.NodeChainFromRoot)
            {
                if (raiseMouseButtonEventArgs(node, mouseButton, tunnelingEvent))
                {
                    handledNode = node;
                    break;
                }
            }

            foreach (var node in handledNode.NodeChainToRoot)
            {
                var handled = raiseMouseButtonEventArgs(node, mouseButton, bubblingEvent);
                
                // Runs before the handled check, so the node that stops the bubble still gets the
                // follow-up action.
                postBubbleAction.Invoke(node);

                if (handled)
                    break;
            }
        }

        private bool raiseMouseButtonEventArgs(LogicalElementNode logicalElement,
            MouseButton mouseButton,
            RoutedEvent mouseEvent)
        {
            // New args for each node, so Handled reflects only the handlers reached by this one
            // raise.
            var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, mouseButton)
            {
                RoutedEvent = mouseEvent, Source = logicalElement.Element
            };
            logicalElement.Element.RaiseEvent(args);
            return args.Handled;
        }

        private static bool isMouseButtonEvent(
            RiderRdiMouseEvent mouseEvent,
            MouseButton mouseButton,
            RiderRdiMouseEvent.MouseButtonState mouseButtonState)
        {
            // Move events never count as button events, whatever their Button and State values
            // are.
            return !mouseEvent.IsMove && mouseEvent.Button == mouseButton && mouseEvent.State == mouseButtonState;
        }

        public bool IsElementsUnderTheCursor<T>()
        {
            // Checks only the nodes recorded as entered, and it also matches subclasses of T.
            return _nodesThatReceivedMouseEnterEvent.Any(e => e.Element is T);
        }

        public bool IsMouseOver(UIElement uiElement)
        {
            // Compares by reference against the elements of the nodes recorded as entered.
            return _nodesThatReceivedMouseEnterEvent.Any(e => e.Element == uiElement);
        }
    }
}
