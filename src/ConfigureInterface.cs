/*
 * Implements the IFConfig command. CheckArguments reads the target address from the first argument
 * and the network options from settings, and rejects DHCP combined with any static address option.
 * Execute then hands all of these values to SysLocator.ConfigureInterface together with the known
 * targets. It passes the executor itself, so progress and messages can be reported back.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace Zalmerio.FctTool.Core
{
    internal class ConfigureInterface : CommandExecutor
    {
        private string targetAddress;
        private bool useDHCP;
        private string requestedIPAddress;
        private string requestedSubnetMask;
        private string requestedGateway;
        private string searchSource;

        /// <summary>
        /// The constructor is private, so the static Execute is the only way to run this command.
        /// </summary>
        private ConfigureInterface(ToolCore parentToolCore)
            : base(parentToolCore)
        {
            Command = CommandType.IFConfig;
        }

        public static int Execute(ToolCore parent)
        {
            var executor = new ConfigureInterface(parent);
            return executor.Run();
        }

        protected override bool CheckArguments()
        {
            int argumentCount = Settings.GetIntSetting("ARGUMENT.COUNT", 0);

            // A count of zero passes this check; the empty ARGUMENT[0] is then rejected below.
            if (argumentCount > 1)
            {
                PrintError(string.Format(CultureInfo.InvariantCulture, "Invalid number of arguments, found {0}, expected 1", argumentCount));
                return false;
            }

            targetAddress = Settings.GetStringSetting("ARGUMENT[0]");
            if (string.IsNullOrWhiteSpace(targetAddress))
            {
                PrintError("Missing target address", "ARGUMENT[0]");
                return false;
            }

            useDHCP = Settings.GetBoolSetting("--DHCP");
            requestedIPAddress = Settings.GetStringSetting("--IP");
            requestedSubnetMask = Settings.GetStringSetting("--SUBNET");
            requestedGateway = Settings.GetStringSetting("--GATEWAY");
            searchSource = Settings.GetStringSetting("--SOURCE");

            // DHCP excludes static addressing. Only the first conflicting option found is
            // reported, in the order ip, subnet, gateway. A source option is still allowed with
            // DHCP.
            if (useDHCP)
            {
                if (!string.IsNullOrWhiteSpace(requestedIPAddress))
                {
                    PrintError("Incompatible options '--dhcp' and '--ip'", "--IP");
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(requestedSubnetMask))
                {
                    PrintError("Incompatible options '--dhcp' and '--subnet'", "--SUBNET");
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(requestedGateway))
                {
                    PrintError("Incompatible options '--dhcp' and '--gateway'", "--GATEWAY");
                    return false;
                }
            }

            return true;
        }

        protected override bool Execute()
        {
            try
            {
                // The executor passes itself as the status notifier. Any exception's message is
                // printed, and Run then returns 2.
                SysLocator.ConfigureInterface(ParentToolCore.Targets, targetAddress, useDHCP, requestedIPAddress, requestedSubnetMask, requestedGateway, searchSource, this);
                return true;
            }
            catch (Exception ex)
            {
                PrintError(ex.Message);
                return false;
            }
        }
    }
}
