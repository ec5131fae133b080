/*
 * Keeps one window per scaling factor so that each is created once and then reused. It also tracks
 * which factor is current. Callers check ContainsWindowForScalingFactor, store a new window with
 * SetWindowFor, and Activate the factor before reading CurrentWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.UI
{
    public class CachedScaledWindowContainer<T> where T:Form
    {
        private readonly Dictionary<double, T> popupWindows;
        private double currentScalingFactor;
        public CachedScaledWindowContainer()
        {
            popupWindows = new Dictionary<double, T>();
        }
        public bool ContainsWindowForScalingFactor(double scalingFactor)
        {
            return popupWindows.ContainsKey(scalingFactor);
        }
        public void SetWindowFor(double scalingFactor, T createPopupWindow)
        {
            // Dictionary.Add throws if this factor already has a window.
            popupWindows.Add(scalingFactor, createPopupWindow);
        }
        public T InstanceFor(double scalingFactor)
        {
            return popupWindows[scalingFactor];
        }
        public void Activate(double scalingFactor)
        {
            currentScalingFactor = scalingFactor;
        }
        public void Do(Action<T> action)
        {
            popupWindows.Values.Do(action);
        }
        public double CurrentScalingFactor => currentScalingFactor;
        /// <summary>
        /// Throws KeyNotFoundException if the activated factor has no stored window. Before any
        /// Activate call, the factor is 0.
        /// </summary>
        public T CurrentWindow => popupWindows[currentScalingFactor];
        public bool IsVisible => popupWindows.Values.Any(d => d.Visible);
    }
}
