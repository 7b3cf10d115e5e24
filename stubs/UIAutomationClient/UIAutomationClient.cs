/*
 * Stand-in for Windows' UIAutomationClient.dll, which Mono lacks: only the members BrowserGuide
 * calls, with the signatures of the net48 reference assembly. It shows the stand-in desktop, the
 * folder named by UIA_DESKTOP (default: uia-desktop in the temp folder), as the element tree:
 * - the root's children are the browser windows, one for each folder window-N that stubs/browser made;
 * - a window holds its address bar, an Edit whose value is its file address; on an .../extensions
 *   address while the desktop holds the file developer-mode, the button 加载解压缩的扩展, which
 *   opens the picker (the window's file picker); on that page, a Text element for each folder that
 *   the desktop's file loaded lists;
 * - while the picker is open, a Window of class #32770 holding the Edit 1152, whose value is the
 *   file picker, and the Button 1, which appends the typed folder to loaded when it holds
 *   manifest.json and closes the picker either way.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(), ClassNameProperty = new AutomationProperty(), AutomationIdProperty = new AutomationProperty();
        /// <summary>
        /// The file or folder the element shows, which also tells one element from another.
        /// </summary>
        readonly string source;
        readonly ControlType type;
        readonly string className, id, name;
        readonly object pattern;
        readonly Func<IEnumerable<AutomationElement>> children;

        AutomationElement(string source, ControlType type, string className, string id, string name, object pattern, Func<IEnumerable<AutomationElement>> children = null) {
            this.source = source;
            this.type = type;
            this.className = className;
            this.id = id;
            this.name = name ?? "";
            this.pattern = pattern;
            this.children = children ?? Enumerable.Empty<AutomationElement>;
        }

        public static AutomationElement RootElement {
            get {
                string desktop = Environment.GetEnvironmentVariable("UIA_DESKTOP") ?? Path.Combine(Path.GetTempPath(), "uia-desktop");
                return new AutomationElement(desktop, null, null, null, null, null, () => Directory.Exists(desktop) ? Directory.GetDirectories(desktop, "window-*").Select(Window) : Enumerable.Empty<AutomationElement>());
            }
        }

        static AutomationElement Window(string window) {
            string desktop = Path.GetDirectoryName(window), address = Path.Combine(window, "address"), picker = Path.Combine(window, "picker"), loaded = Path.Combine(desktop, "loaded");
            return new AutomationElement(window, ControlType.Window, "Chrome_WidgetWin_1", null, null, null, () => {
                var shown = new List<AutomationElement> { new AutomationElement(address, ControlType.Edit, null, null, null, new ValuePattern(address)) };
                bool extensions = File.ReadAllText(address).TrimEnd('/').EndsWith("/extensions");
                if (extensions && File.Exists(Path.Combine(desktop, "developer-mode")))
                    shown.Add(new AutomationElement(window + "#load", ControlType.Button, null, null, "加载解压缩的扩展", new InvokePattern(() => File.WriteAllText(picker, ""))));
                if (File.Exists(picker))
                    shown.Add(new AutomationElement(picker, ControlType.Window, "#32770", null, null, null, () => new[] {
                        new AutomationElement(picker + "#1152", ControlType.Edit, null, "1152", null, new ValuePattern(picker)),
                        new AutomationElement(picker + "#1", ControlType.Button, null, "1", null, new InvokePattern(() => Confirm(picker, loaded)))
                    }));
                if (extensions && File.Exists(loaded))
                    shown.AddRange(File.ReadAllLines(loaded).Select(folder => new AutomationElement(loaded + "#" + folder, ControlType.Text, null, null, folder, null)));
                return shown;
            });
        }

        static void Confirm(string picker, string loaded) {
            string folder = File.ReadAllText(picker);
            if (File.Exists(Path.Combine(folder, "manifest.json"))) File.AppendAllText(loaded, folder + Environment.NewLine);
            File.Delete(picker);
        }

        internal object Get(AutomationProperty property) {
            return property == ControlTypeProperty ? type : property == ClassNameProperty ? className : property == AutomationIdProperty ? (object)id : null;
        }

        IEnumerable<AutomationElement> Within(TreeScope scope) {
            return children().SelectMany(child => scope == TreeScope.Children ? new[] { child } : new[] { child }.Concat(child.Within(scope)));
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) => new AutomationElementCollection(Within(scope).Where(condition.Matches).ToList());

        public AutomationElement FindFirst(TreeScope scope, Condition condition) => Within(scope).FirstOrDefault(condition.Matches);

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject) {
            patternObject = this.pattern is ValuePattern && pattern == ValuePattern.Pattern || this.pattern is InvokePattern && pattern == InvokePattern.Pattern ? this.pattern : null;
            return patternObject != null;
        }

        public AutomationElementInformation Current => new AutomationElementInformation(name);

        public override bool Equals(object obj) => obj is AutomationElement other && other.source == source;

        public override int GetHashCode() => source.GetHashCode();

        public static bool operator ==(AutomationElement left, AutomationElement right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(AutomationElement left, AutomationElement right) => !(left == right);

        public struct AutomationElementInformation
        {
            internal AutomationElementInformation(string name) { Name = name; }
            public string Name { get; }
        }
    }

    public class AutomationElementCollection : IEnumerable
    {
        readonly List<AutomationElement> elements;
        internal AutomationElementCollection(List<AutomationElement> elements) { this.elements = elements; }
        public IEnumerator GetEnumerator() => elements.GetEnumerator();
    }

    public abstract class Condition
    {
        public static readonly Condition TrueCondition = new AndCondition();
        internal abstract bool Matches(AutomationElement element);
    }

    public class PropertyCondition : Condition
    {
        readonly AutomationProperty property;
        readonly object value;
        public PropertyCondition(AutomationProperty property, object value) { this.property = property; this.value = value; }
        internal override bool Matches(AutomationElement element) => Equals(element.Get(property), value);
    }

    public class AndCondition : Condition
    {
        readonly Condition[] conditions;
        public AndCondition(params Condition[] conditions) { this.conditions = conditions; }
        internal override bool Matches(AutomationElement element) => conditions.All(condition => condition.Matches(element));
    }

    /// <summary>
    /// The value is the content of a file on the stand-in desktop.
    /// </summary>
    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        readonly string file;
        internal ValuePattern(string file) { this.file = file; }
        public void SetValue(string value) => File.WriteAllText(file, value);
        public ValuePatternInformation Current => new ValuePatternInformation(File.ReadAllText(file));

        public struct ValuePatternInformation
        {
            internal ValuePatternInformation(string value) { Value = value; }
            public string Value { get; }
        }
    }

    public class InvokePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        readonly Action action;
        internal InvokePattern(Action action) { this.action = action; }
        public void Invoke() => action();
    }
}
