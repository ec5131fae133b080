/*
 * Caches one form per display scaling factor, keyed by the exact double value, and tracks which
 * factor is active. Adding a factor twice throws, so ContainsWindowForScalingFactor should be
 * checked before SetWindowFor. CurrentWindow looks up the active factor, which is 0 until Activate
 * is called, and throws if no form is stored under it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.UI
{
	public class CachedScaledWindowContainer<T>
        where T : System.Windows.Forms.Form
    {
        private readonly Dictionary<double, T> _windows;
        private double _currentInstance;

        public CachedScaledWindowContainer()
        {
            _windows = new Dictionary<double, T>();
        }

        public bool ContainsWindowForScalingFactor(double scalingFactor)
        {
            return _windows.ContainsKey(scalingFactor);
        }

        public void SetWindowFor(double scalingFactor, T createPopupWindow)
        {
            _windows.Add(scalingFactor, createPopupWindow);
        }

        public T InstanceFor(double scalingFactor)
        {
            // Throws for a factor that was never stored.
            return _windows[scalingFactor];
        }

        public void Activate(double scalingFactor)
        {
            _currentInstance = scalingFactor;
        }

        public void Do(Action<T> action)
        {
            _windows.Values.Do(action);
        }

        public double CurrentScalingFactor => _currentInstance;

        public T CurrentWindow => _windows[_currentInstance];

        /// <summary>
        /// True when any cached form is visible, not only the active one.
        /// </summary>
        public bool IsVisible => _windows.Values.Any(v => v.Visible);
    }
}
