namespace Zalmerio.FctTool.Core.Ant
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Xml;

    /// <summary>
    /// Represents a Check Task in MiniANT scripting interface.
    /// </summary>
    internal class CheckTask : ITask
    {
        /// <summary>
        /// Value 1 in the checking.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string checkValue1;

        /// <summary>
        /// Value 2 in the checking.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string checkValue2;

        /// <summary>
        /// Condition in the checking.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string checkCondition;

        /// <summary>
        /// Target to step to if checking fails.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a POCO class")]
        string failTarget;

        /// <summary>
        /// Internal initialization.
        /// </summary>
        /// <param name="owner">Parent object.</param>
        internal CheckTask(MiniAnt owner)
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
            // Both values and the condition are expanded, so a script can pick the comparison
            // through a property.
            var value1 = Owner.ExpandProperty(checkValue1);
            var value2 = Owner.ExpandProperty(checkValue2);
            // Condition names are case-insensitive: "eq", "Eq" and "EQ" all match.
            var condition = Owner.ExpandProperty(checkCondition).ToUpperInvariant();
            var result = false;
            switch (condition)
            {
                // EQ and NE compare strings ordinally, so "01" EQ "1" is false while "01" GE "1"
                // is true.
                case "EQ": result = value1 == value2; break;
                case "NE": result = value1 != value2; break;
                // Every other condition goes through integer parsing, so an unknown condition with
                // non-numeric values reports the value, not the condition.
                default: result = IntegerCompare(value1, value2, condition); break;
            }
            if (!result)
            {
                if (string.IsNullOrWhiteSpace(failTarget))
                {
                    throw new MiniAntException("Task 'check' condition test failed");
                }
                // On failure the named target runs instead of throwing; a target that has already
                // finished does nothing.
                Owner.Execute(failTarget);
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
            var result = new CheckTask(owner);
            result.Init(element);
            return result;
        }

        /// <summary>
        /// Instance XML initialization.
        /// </summary>
        /// <param name="element">XML element.</param>
        void Init(XmlElement element)
        {
            checkValue1 = element.GetAttribute("value1");
            checkValue2 = element.GetAttribute("value2");
            checkCondition = element.GetAttribute("condition");
            failTarget = element.GetAttribute("onfail");
            if (string.IsNullOrWhiteSpace(checkValue1))
            {
                throw new MiniAntException("Task 'check' missing 'value1' attribute");
            }
            if (string.IsNullOrWhiteSpace(checkValue2))
            {
                throw new MiniAntException("Task 'check' missing 'value2' attribute");
            }
            if (string.IsNullOrWhiteSpace(checkCondition))
            {
                throw new MiniAntException("Task 'check' missing 'condition' attribute");
            }
            checkValue1 = checkValue1.Trim();
            checkValue2 = checkValue2.Trim();
            checkCondition = checkCondition.Trim();
            // 'onfail' is optional; a missing attribute yields an empty string, so Trim is safe
            // here.
            failTarget = failTarget.Trim();
        }

        /// <summary>
        /// Make a comparison betwene two integer values.
        /// </summary>
        /// <param name="value1">Value 1.</param>
        /// <param name="value2">Value 2.</param>
        /// <param name="condition">Condition between the two values.</param>
        /// <returns>True if the condition is met.</returns>
        bool IntegerCompare(string value1, string value2, string condition)
        {
            int intValue1;
            // TryParse uses the current culture and the Int32 range, so "3000000000" is rejected
            // as not an integer.
            if (!Int32.TryParse(value1, out intValue1))
            {
                throw new MiniAntException(string.Format("Value '{0}' is not an integer value", value1));
            }
            int intValue2;
            if (!Int32.TryParse(value2, out intValue2))
            {
                throw new MiniAntException(string.Format("Value '{0}' is not an integer value", value2));
            }
            switch (condition)
            {
                case "GT": return intValue1 > intValue2;
                case "GE": return intValue1 >= intValue2;
                case "LT": return intValue1 < intValue2;
                case "LE": return intValue1 <= intValue2;
                default: throw new MiniAntException(string.Format("Task 'check' invalid condition '{0}'", condition));
            }
        }
    }
}
