/*
 * Stand-in for Windows' UIAutomationTypes.dll, which Mono lacks: only the identifiers BrowserGuide
 * uses, with the signatures of the net48 reference assembly. The stand-in UIAutomationClient gives
 * them their meaning.
 */
namespace System.Windows.Automation
{
    public class AutomationProperty { }

    public class AutomationPattern { }

    public class ControlType
    {
        public static readonly ControlType Window = new ControlType(), Edit = new ControlType(), Button = new ControlType(), Text = new ControlType();
    }

    public enum TreeScope { Children = 2, Descendants = 4 }
}
