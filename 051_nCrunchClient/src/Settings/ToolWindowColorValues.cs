/*
 * Holds a tool window's colour choice: whether to follow the IDE colours, plus explicit text and
 * background colours for the window and for its output area. ToXml writes each of the five values
 * as a named child element and FromXml reads the same names back, so the two lists of names must
 * stay in step. Equality is by value across all five.
 */
using System.Xml.Linq;
using nCrunch.Core;

namespace nCrunch.Client.Settings
{
    public class ToolWindowColorValues
    {
        public ToolWindowColorValues(bool useIDEColors, LightweightColor toolWindowTextColor, LightweightColor toolWindowBackgroundColor, LightweightColor toolWindowOutputTextColor, LightweightColor toolWindowOutputBackgroundColor)
        {
            ToolWindowTextColor = toolWindowTextColor;
            ToolWindowBackgroundColor = toolWindowBackgroundColor;
            ToolWindowOutputTextColor = toolWindowOutputTextColor;
            ToolWindowOutputBackgroundColor = toolWindowOutputBackgroundColor;
            UseIDEColors = useIDEColors;
        }

        public static ToolWindowColorValues FromXml(XElement element)
        {
            // Each of the five child elements must exist; Element returns null for a missing name,
            // and reading Value then throws. ToXml writes the flag as True or False, which
            // bool.Parse accepts.
            return new ToolWindowColorValues(
                bool.Parse(element.Element("UseIDEColors").Value),
                LightweightColor.FromString(element.Element("TextColor").Value),
                LightweightColor.FromString(element.Element("BackgroundColor").Value),
                LightweightColor.FromString(element.Element("OutputTextColor").Value),
                LightweightColor.FromString(element.Element("OutputBackgroundColor").Value)
                );
        }

        public void ToXml(XElement element)
        {
            // Children are appended without clearing the element, so writing twice into one
            // element duplicates them. FromXml then reads only the first child of each name.
            element.Add(new XElement("UseIDEColors", UseIDEColors.ToString()));
            element.Add(new XElement("TextColor", ToolWindowTextColor.ToString()));
            element.Add(new XElement("BackgroundColor", ToolWindowBackgroundColor.ToString()));
            element.Add(new XElement("OutputTextColor", ToolWindowOutputTextColor.ToString()));
            element.Add(new XElement("OutputBackgroundColor", ToolWindowOutputBackgroundColor.ToString()));
        }

        public bool UseIDEColors { get; private set; }
        public LightweightColor ToolWindowTextColor { get; private set; }
        public LightweightColor ToolWindowBackgroundColor { get; private set; }
        public LightweightColor ToolWindowOutputTextColor { get; private set; }
        public LightweightColor ToolWindowOutputBackgroundColor { get; private set; }

        public override string ToString()
        {
            // Only the flag shows here, so two instances with different colours print the same
            // text.
            return UseIDEColors ? "(Use default IDE colours)" : "(User defined colours)";
        }

        protected bool Equals(ToolWindowColorValues other)
        {
            // All four colours are compared even when UseIDEColors is true, so colours that are
            // not in use still make instances unequal.
            return UseIDEColors == other.UseIDEColors && ToolWindowTextColor.Equals(other.ToolWindowTextColor) && ToolWindowBackgroundColor.Equals(other.ToolWindowBackgroundColor) && ToolWindowOutputTextColor.Equals(other.ToolWindowOutputTextColor) && ToolWindowOutputBackgroundColor.Equals(other.ToolWindowOutputBackgroundColor);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ToolWindowColorValues) obj);
        }
    }
}
