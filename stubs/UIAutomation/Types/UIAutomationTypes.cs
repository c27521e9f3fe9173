// STAND-IN for UIAutomationTypes (UI Automation), which Mono does not ship: only the types the
// NOAH module's NoahUserInterface uses. Together with the UIAutomationClient stand-in it describes
// an empty desktop. Placed beside ZalneLor.exe for Mono runs; the build compiles against the
// framework's reference assemblies.
using System;

namespace System.Windows.Automation
{
    public abstract class AutomationIdentifier
    {
        internal AutomationIdentifier(int id, string programmaticName)
        {
            Id = id;
            ProgrammaticName = programmaticName;
        }

        public int Id { get; }
        public string ProgrammaticName { get; }
    }

    public sealed class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(int id, string name) : base(id, name) { }
    }

    public sealed class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(int id, string name) : base(id, name) { }
    }

    public sealed class ControlType : AutomationIdentifier
    {
        ControlType(int id, string name) : base(id, name) { }

        public static readonly ControlType Edit = new ControlType(50004, "ControlType.Edit");
        public static readonly ControlType Text = new ControlType(50020, "ControlType.Text");
        public static readonly ControlType DataItem = new ControlType(50029, "ControlType.DataItem");
    }

    public static class AutomationElementIdentifiers
    {
        public static readonly AutomationProperty AutomationIdProperty = new AutomationProperty(30011, "AutomationElementIdentifiers.AutomationIdProperty");
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(30003, "AutomationElementIdentifiers.ControlTypeProperty");
        public static readonly AutomationProperty ProcessIdProperty = new AutomationProperty(30002, "AutomationElementIdentifiers.ProcessIdProperty");
    }

    public static class InvokePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10000, "InvokePatternIdentifiers.Pattern");
    }

    public static class ValuePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10002, "ValuePatternIdentifiers.Pattern");
    }

    public static class SelectionItemPatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10010, "SelectionItemPatternIdentifiers.Pattern");
    }

    [Flags]
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4,
        Subtree = 7,
        Parent = 8,
        Ancestors = 16
    }

    /// <summary>
    /// Derives from SystemException here, whereas UI Automation's ElementNotAvailableException
    /// derives from InvalidOperationException, so a catch of InvalidOperationException that works
    /// on Windows misses it under this stub.
    /// </summary>
    public class ElementNotAvailableException : SystemException
    {
        public ElementNotAvailableException() : base("The element is not available.") { }
        public ElementNotAvailableException(string message) : base(message) { }
    }
}
