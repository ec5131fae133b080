/*
 * Stores a splitter position as a percentage of the available size, persisted as text such as
 * "37.5%". Text is accepted only when it ends in "%", has an invariant-culture number before that
 * sign, and the number lies between 0 and 100. Anything else gives an unset instance with value
 * -1. FromHeightAndDistance and FromPercentage build instances from live sizes and clamp them to
 * 5–95 percent.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace nCrunch.Client.Settings
{
    public class SplitterDistance
    {
        /// <summary>
        /// These bounds apply only in FromPercentage; the Value setter and the parser accept the
        /// wider 0–100 range.
        /// </summary>
        private const int _lowerBoundPercentage = 5;
        private const int _upperBoundPercentage = 95;

        private double _splitterDistanceValue;
        
        public bool IsSet { get; private set; }

        public double Value
        {
            get { return _splitterDistanceValue; }
            // Out-of-range input does not throw; it resets the value to -1 and marks it unset.
            set
            {
                if (!isPercentage(value))
                {
                    _splitterDistanceValue = -1;
                    IsSet = false;
                }
                else
                {
                    _splitterDistanceValue = value;
                    IsSet = true;
                }
            }
        }

        public static SplitterDistance Default => new SplitterDistance();

        /// <summary>
        /// Example: "40%" gives 40 and set. "40" (no percent sign), "%" (nothing before it) and
        /// "150%" (out of range) each give -1 and unset.
        /// </summary>
        public SplitterDistance(string settingValue)
        {
            if (isNotNewStyleSetting(settingValue))
                markAsNotSet();
            else if (isNotLargeEnoughToContainASetting(settingValue))
                markAsNotSet();
            else if (tryToConvertSettingToDouble(settingValue, out var parsedString))
            {
                if (!isPercentage(parsedString))
                    markAsNotSet();
                else
                {
                    Value = parsedString;
                    IsSet = true;
                }
            }
            else
                markAsNotSet();
        }

        private SplitterDistance()
        {
            IsSet = false;
            // Goes through the setter, which rejects -1 and so leaves the instance unset.
            Value = -1;
        }

        protected bool Equals(SplitterDistance other)
        {
            return _splitterDistanceValue.Equals(other._splitterDistanceValue) && IsSet == other.IsSet;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((SplitterDistance) obj);
        }

        private static bool tryToConvertSettingToDouble(string settingValue, out double parsedString)
        {
            // Drops the trailing percent sign before parsing; the constructor has already checked
            // that the sign is there and that something comes before it.
            return double.TryParse(settingValue.Substring(0, settingValue.Length - 1), NumberStyles.Any, CultureInfo.InvariantCulture, out parsedString);
        }

        public static SplitterDistance FromXml(XElement xml)
        {
            return new SplitterDistance(xml.Value);
        }

        public void ToXml(XElement xml)
        {
            xml.Value = ToString();
        }

        private static bool isNotLargeEnoughToContainASetting(string settingValue)
        {
            return settingValue.Length <= 1;
        }

        private static bool isNotNewStyleSetting(string settingValue)
        {
            return settingValue.EndsWith("%") == false;
        }

        private static bool isPercentage(double parsedString)
        {
            return parsedString >= 0 && parsedString <= 100;
        }

        private void markAsNotSet()
        {
            IsSet = false;
            _splitterDistanceValue = -1;
        }

        public override string ToString()
        {
            // An unset instance writes "-1%", which the parsing constructor reads back as out of
            // range, so it is unset again.
            return Value.ToString(CultureInfo.InvariantCulture) + "%";
        }

        public static SplitterDistance FromHeightAndDistance(int height, int distance)
        {
            // Example: distance 150 in height 600 gives 25. With a zero height, a positive
            // distance gives infinity, which is clamped to 95. A zero distance gives NaN, which
            // fails both bounds checks and the setter's range check, so the result is unset.
            return FromPercentage((distance / (float)height) * 100.0f);
        }

        public static SplitterDistance FromPercentage(float percentage)
        {
            // Example: 2 becomes 5 and 99 becomes 95; values in between are kept as given.
            if (percentage < _lowerBoundPercentage) return new SplitterDistance() {Value = _lowerBoundPercentage};
            if (percentage > _upperBoundPercentage) return new SplitterDistance() {Value = _upperBoundPercentage};

            return new SplitterDistance() {Value = percentage};
        }
    }
}
