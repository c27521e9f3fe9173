// STAND-IN for UIAutomationClient (UI Automation), which Mono does not ship: only the members the
// NOAH module's NoahUserInterface uses, describing an empty desktop - the root element has no
// windows, so every search finds nothing. Placed beside ZalneLor.exe for Mono runs.
using System.Collections;

namespace System.Windows.Automation
{
    public abstract class Condition
    {
    }

    public class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value)
        {
            Property = property;
            Value = value;
        }

        public AutomationProperty Property { get; }
        public object Value { get; }
    }

    public sealed class AutomationElementCollection : ICollection
    {
        readonly AutomationElement[] _elements;

        internal AutomationElementCollection(AutomationElement[] elements) { _elements = elements; }

        public int Count => _elements.Length;
        public AutomationElement this[int index] => _elements[index];
        public object SyncRoot => this;
        public bool IsSynchronized => false;
        public void CopyTo(Array array, int index) => _elements.CopyTo(array, index);
        public IEnumerator GetEnumerator() => _elements.GetEnumerator();
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty AutomationIdProperty = AutomationElementIdentifiers.AutomationIdProperty;
        public static readonly AutomationProperty ControlTypeProperty = AutomationElementIdentifiers.ControlTypeProperty;
        public static readonly AutomationProperty ProcessIdProperty = AutomationElementIdentifiers.ProcessIdProperty;

        AutomationElement() { }

        /// <summary>The desktop, which holds no windows here.</summary>
        public static AutomationElement RootElement { get; } = new AutomationElement();

        public AutomationElementInformation Current => new AutomationElementInformation("Desktop", true);

        /// <summary>
        /// Ignores scope and condition and always gives null; UI Automation searches the tree and
        /// gives null only when nothing matches.
        /// </summary>
        public AutomationElement FindFirst(TreeScope scope, Condition condition) => null;

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) =>
            new AutomationElementCollection(new AutomationElement[0]);

        /// <summary>
        /// Always reports the pattern as unsupported, whatever the element, where UI Automation
        /// gives true and the pattern object when the element supports it.
        /// </summary>
        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            return false;
        }

        public int[] GetRuntimeId() => new[] { 42, 0 };

        public static bool operator ==(AutomationElement left, AutomationElement right) => ReferenceEquals(left, right);
        public static bool operator !=(AutomationElement left, AutomationElement right) => !ReferenceEquals(left, right);
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => 42;

        public struct AutomationElementInformation
        {
            internal AutomationElementInformation(string name, bool isEnabled)
            {
                Name = name;
                IsEnabled = isEnabled;
            }

            public string Name { get; }
            public bool IsEnabled { get; }
        }
    }

    public class BasePattern
    {
        internal BasePattern() { }
    }

    public class InvokePattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = InvokePatternIdentifiers.Pattern;

        InvokePattern() { }

        /// <summary>
        /// Always throws, where UI Automation's Invoke activates the control.
        /// </summary>
        public void Invoke() => throw new ElementNotAvailableException();
    }

    public class SelectionItemPattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = SelectionItemPatternIdentifiers.Pattern;

        SelectionItemPattern() { }

        public void Select() => throw new ElementNotAvailableException();
    }

    public class ValuePattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = ValuePatternIdentifiers.Pattern;

        ValuePattern() { }

        public ValuePatternInformation Current => new ValuePatternInformation();

        public void SetValue(string value) => throw new ElementNotAvailableException();

        public struct ValuePatternInformation
        {
            public string Value => string.Empty;
        }
    }
}
