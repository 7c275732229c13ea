namespace Zalmerio.FctTool.Core.Ant
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Xml;

    /// <summary>
    /// Represents a SysGetInfo Task in MiniANT scripting interface.
    /// </summary>
    internal class SysInfoTask : ITask
    {
        /// <summary>
        /// Target machine to get info from.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string targetAddress;

        /// <summary>
        /// Root name for new properties.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string propertyName;

        /// <summary>
        /// Internal initialization.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        internal SysInfoTask(MiniAnt owner)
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
            var target = Owner.ExpandProperty(targetAddress);
            var property = Owner.ExpandProperty(propertyName);
            TargetInfo info;
            SysGetInfo.ReadInfo(target, out info, Owner.ClientNotifier);
            foreach (var key in info.Keys)
            {
                // Each key becomes "<property>.<key>", for example "dev.FirmwareVersion".
                Owner.AddProperty(string.Format("{0}.{1}", property, key), info.GetValue(key));
                var upperKey = key.ToUpperInvariant();
                // Keys containing VERSION or REVISION, in any case, are also split on dots into
                // numbered parts.
                if (upperKey.Contains("VERSION") || upperKey.Contains("REVISION"))
                {
                    var names = new string[] { "Major", "Minor", "Patch", "Beta" };
                    var values = info.GetValue(key).Split('.');
                    // Only the first four parts are named; "1.2.3.4.5" gives Major 1, Minor 2,
                    // Patch 3, Beta 4 and drops the 5.
                    for (var i = 0; i < Math.Min(4, values.Length); i++)
                    {
                        Owner.AddProperty(string.Format("{0}.{1}.{2}", property, key, names[i]), values[i]);
                    }
                }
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
            var result = new SysInfoTask(owner);
            result.Init(element);
            return result;
        }

        /// <summary>
        /// Instance XML initialization.
        /// </summary>
        /// <param name="element">XML element.</param>
        void Init(XmlElement element)
        {
            targetAddress = element.GetAttribute("to");
            propertyName = element.GetAttribute("property");
            if (string.IsNullOrWhiteSpace(targetAddress))
            {
                throw new MiniAntException("Task 'sysinfo' missing 'to' attribute");
            }
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                throw new MiniAntException("Task 'sysinfo' missing 'property' attribute");
            }
            targetAddress = targetAddress.Trim();
            propertyName = propertyName.Trim();
        }
    }
}
