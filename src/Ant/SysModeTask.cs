namespace Zalmerio.FctTool.Core.Ant
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Xml;

    /// <summary>
    /// Represents a SysSwitchMode Task in MiniANT scripting interface.
    /// </summary>
    internal class SysModeTask : ITask
    {
        /// <summary>
        /// Target machine to change the mode.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string targetAddress;

        /// <summary>
        /// Desired mode.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string requestedMode;

        /// <summary>
        /// Current mode property name.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string currentModeProperty;

        /// <summary>
        /// Internal initialization.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        internal SysModeTask(MiniAnt owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// Actual parent object.
        /// </summary>
        public MiniAnt Owner { get; private set; }

        /// <summary>
        /// Main execution method of the task.
        /// </summary>
        public void Execute()
        {
            // The mode is upper-cased after expansion, so scripts may write it in any case.
            var requestedStringMode = Owner.ExpandProperty(requestedMode).ToUpperInvariant();
            var currentMode = SysMode.ChangeMode(Owner.ExpandProperty(targetAddress), requestedStringMode, Owner.ClientNotifier);
            // 'property' is optional; when given, the mode reported back after the change is
            // stored under that expanded name.
            if (!string.IsNullOrWhiteSpace(currentModeProperty))
            {
                var currentModePropertyAfterExpansion = Owner.ExpandProperty(currentModeProperty);
                Owner.AddProperty(currentModePropertyAfterExpansion, currentMode);
            }
        }

        /// <summary>
        /// Static instance initialization from XML element.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        /// <param name="element">XML element.</param>
        /// <returns>The resulting Task object.</returns>
        internal static ITask CreateFromXml(MiniAnt owner, XmlElement element)
        {
            var result = new SysModeTask(owner);
            result.Init(element);
            return result;
        }

        /// <summary>
        /// Instance XML initialization.
        /// </summary>
        /// <param name="element">XML element.</param>
        void Init(XmlElement element)
        {
            requestedMode = element.GetAttribute("mode");
            if (string.IsNullOrWhiteSpace(requestedMode))
            {
                throw new MiniAntException("Task 'sysmode' missing 'mode' attribute");
            }
            targetAddress = element.GetAttribute("to");
            if (string.IsNullOrWhiteSpace(targetAddress))
            {
                throw new MiniAntException("Task 'sysmode' missing 'to' attribute");
            }
            currentModeProperty = element.GetAttribute("property");
            // currentModeProperty is left untrimmed, so surrounding spaces become part of the
            // property name.
            targetAddress = targetAddress.Trim();
            requestedMode = requestedMode.Trim();
        }
    }
}
