// Stands in for Windows' UIAutomationTypes: the identifiers that name a property or a pattern.
namespace System.Windows.Automation;

public class AutomationProperty { }

public class AutomationPattern { }
