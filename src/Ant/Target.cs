/*
 * Holds one named target: the ordered names of the targets it depends on and the tasks parsed from
 * its child elements. CreateFromXml builds it, defaulting the title to the name, and Init parses
 * 'depends' and maps each child element to its task factory, whose own Init checks attributes at
 * load time. Execute runs the dependencies through the owner, then the tasks in document order,
 * using Status so each target runs at most once and a dependency cycle is reported instead of
 * recursing.
 */
namespace Zalmerio.FctTool.Core.Ant
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Xml;

    /// <summary>
    /// Represents a Task target in MiniANT scripting interface.
    /// </summary>
    internal class Target
    {
        /// <summary>
        /// Collection of targets target depends on.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        List<string> dependsTarget;

        /// <summary>
        /// Tasks to execute.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        List<ITask> taskList;

        /// <summary>
        /// Internal initialization.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        /// <param name="name">Name of the target.</param>
        internal Target(MiniAnt owner, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new MiniAntException("Missing property name");
            }
            Owner = owner;
            Name = name;
            dependsTarget = new List<string>();
            taskList = new List<ITask>();
            Status = TargetStatus.Free;
        }

        /// <summary>
        /// Actual parent object.
        /// </summary>
        internal MiniAnt Owner { get; private set; }

        /// <summary>
        /// Name of this Task target.
        /// </summary>
        internal string Name { get; private set; }

        /// <summary>
        /// Title of this Task target.
        /// </summary>
        internal string Title { get; private set; }

        /// <summary>
        /// Execution status of this target.
        /// </summary>
        internal TargetStatus Status { get; private set; }

        /// <summary>
        /// Static instance initialization from XML element.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        /// <param name="element">XML element.</param>
        /// <returns>The resulting Target object.</returns>
        internal static Target CreateFromXml(MiniAnt owner, XmlElement element)
        {
            var result = new Target(owner, element.GetAttribute("name"));
            // Without a 'title' attribute the name doubles as the title.
            result.Title = element.HasAttribute("title") ? element.GetAttribute("title") : result.Name;
            result.Init(element);
            return result;
        }

        /// <summary>
        /// Execute this target.
        /// </summary>
        internal void Execute()
        {
            switch (Status)
            {
                case TargetStatus.Free: ExecuteTasks(); break;
                // Pending means this target is still running further up the call chain; with A
                // depending on B and B on A, A turns Pending, runs B, B asks for A again and lands
                // here.
                case TargetStatus.Pending: throw new MiniAntException(string.Format(CultureInfo.InvariantCulture, "Circular dependency executing '{0}'", Name));
                // A finished target is skipped, so a target shared by several dependents runs only
                // once.
                case TargetStatus.Done: break;
                default: throw new MiniAntException(string.Format(CultureInfo.InvariantCulture, "Internal error: unknown status '{0}'", Status));
            }
        }

        /// <summary>
        /// Execute the tasks and dependant targets.
        /// </summary>
        void ExecuteTasks()
        {
            // Pending is set before any dependency runs so a cycle back to this target is caught.
            // If a dependency or task throws, Status stays Pending, and a later Execute of this
            // target reports a circular dependency.
            Status = TargetStatus.Pending;
            foreach (var target in dependsTarget)
            {
                // Dependencies run by name through the owner, in the order listed, before any of
                // this target's own tasks.
                Owner.Execute(target);
            }
            foreach (var task in taskList)
            {
                task.Execute();
            }
            Status = TargetStatus.Done;
        }

        /// <summary>
        /// Instance XML initialization.
        /// </summary>
        /// <param name="element">XML element.</param>
        void Init(XmlElement element)
        {
            // For depends="a, ,b", RemoveEmptyEntries keeps "a", " " and "b"; the whitespace check
            // drops " " and Trim gives "a" and "b". An absent attribute yields an empty string and
            // no dependencies.
            foreach (var targetName in element.GetAttribute("depends").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrWhiteSpace(targetName))
                {
                    dependsTarget.Add(targetName.Trim());
                }
            }
            // Text, comment and other non-element children are skipped.
            foreach (var childNode in element.ChildNodes)
            {
                var childElement = childNode as XmlElement;
                if (childElement != null)
                {
                    ITask task = null;
                    // Element names match case-sensitively, and an unknown name throws while the
                    // script is parsed, before any of this target's tasks run.
                    switch (childElement.Name)
                    {
                        case "echo": task = EchoTask.CreateFromXml(Owner, childElement); break;
                        case "copy": task = CopyTask.CreateFromXml(Owner, childElement); break;
                        case "upload": task = UploadTask.CreateFromXml(Owner, childElement); break;
                        case "property": task = PropertyTask.CreateFromXml(Owner, childElement); break;
                        case "fileproperty": task = FilePropertyTask.CreateFromXml(Owner, childElement); break;
                        case "filepropertylist": task = FilePropertyListTask.CreateFromXml(Owner, childElement); break;
                        case "sysmode": task = SysModeTask.CreateFromXml(Owner, childElement); break;
                        case "sysinfo": task = SysInfoTask.CreateFromXml(Owner, childElement); break;
                        case "check": task = CheckTask.CreateFromXml(Owner, childElement); break;
                        case "verifymd5": task = VerifyMD5Task.CreateFromXml(Owner, childElement); break;
                        case "fail": task = FailTask.CreateFromXml(Owner, childElement); break;
                        default: throw new MiniAntException(string.Format(CultureInfo.InvariantCulture, "Unknown Task '{0}'", childElement.Name));
                    }
                    if (task != null)
                    {
                        taskList.Add(task);
                    }
                }
            }
        }
    }
}
