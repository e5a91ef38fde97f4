// Stands in for Windows' UIAutomationClient: the focused element is the desktop stand-in's one text box, $OBMEZA_DESKTOP/field.
using System.IO;

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty IsPasswordProperty = new();

        static string? Field => Environment.GetEnvironmentVariable("OBMEZA_DESKTOP") is string d ? Path.Combine(d, "field") : null;

        // Focus rests on the text box whenever the desktop has one.
        public static AutomationElement? FocusedElement => File.Exists(Field) ? new AutomationElement() : null;

        // The desktop's text box is a plain one, never a password box.
        public object GetCurrentPropertyValue(AutomationProperty property) =>
            property == IsPasswordProperty ? false : throw new ArgumentException("not supported here");

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object? patternObject)
        {
            patternObject = pattern == TextPattern.Pattern ? new TextPattern(Field!) : pattern == ValuePattern.Pattern ? new ValuePattern(Field!) : null;
            return patternObject != null;
        }

        // There is one text box, so any two elements are the same one.
        public static bool operator ==(AutomationElement? left, AutomationElement? right) => left is null == right is null;
        public static bool operator !=(AutomationElement? left, AutomationElement? right) => !(left == right);
        public override bool Equals(object? o) => o is AutomationElement;
        public override int GetHashCode() => 1;
    }

    public class TextPattern
    {
        public static readonly AutomationPattern Pattern = new();
        readonly string file;
        internal TextPattern(string file) { this.file = file; }
        public Text.TextPatternRange DocumentRange => new(file);
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new();
        readonly string file;
        internal ValuePattern(string file) { this.file = file; }
        public ValuePatternInformation Current => new() { Value = File.ReadAllText(file) };

        public struct ValuePatternInformation { public string Value { get; internal set; } }
    }
}

namespace System.Windows.Automation.Text
{
    public class TextPatternRange
    {
        readonly string file;
        internal TextPatternRange(string file) { this.file = file; }

        // maxLength -1 means the whole text.
        public string GetText(int maxLength)
        {
            var text = File.ReadAllText(file);
            return maxLength >= 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }
}
