using System;
using System.Net;
using System.Security;

namespace Zalmerio.FctTool.Core
{
    /// <summary>
    /// The identifier of the target, returned by the discovery protocol
    /// </summary>
    public class TargetDescriptor
    {
        /// <summary>
        /// The name of target
        /// </summary>
        public string Name { get; internal set; }
        /// <summary>
        /// The ip address of target
        /// </summary>
        public string Address { get; internal set; }
        /// <summary>
        /// The mac address of target
        /// </summary>
        public string MacAddress { get; internal set; }
        /// <summary>
        /// The serial number
        /// </summary>
        public int SerialNumber { get; internal set; }
        /// <summary>
        /// The hardware revision
        /// </summary>
        public int HWRevision { get; internal set; }
        /// <summary>
        /// The switch value of target
        /// </summary>
        public int Switch { get; internal set; }
        /// <summary>
        /// The ip address of interface used to identify the target
        /// </summary>
        public string LocalAddress { get; internal set; }
        /// <summary>
        /// Ip configuration is received with DHCP
        /// </summary>
        public bool? IPUseDHCP { get; internal set; }
        /// <summary>
        /// The ip address (configuration)
        /// </summary>
        public string IPAddress { get; internal set; }
        /// <summary>
        /// The gateway (configuration)
        /// </summary>
        public string IPGateway { get; internal set; }
        /// <summary>
        /// The subnet mask (configuration)
        /// </summary>
        public string IPSubnetMask { get; internal set; }
        /// <summary>
        /// The target type
        /// </summary>
        public string Type { get; internal set; }

        /// <summary>
        /// The raw mac address of target
        /// </summary>
        public byte[] MacAddressRaw { get; internal set; }
        /// <summary>
        /// The raw ip address of target
        /// </summary>
        public IPAddress AddressRaw { get; internal set; }
        /// <summary>
        /// The error found during discovery, for example duplicated ip address
        /// </summary>
        public string Error { get; internal set; }

        /// <summary>
        /// Boot uses port, query has failed.
        /// </summary>
        public bool BootRunning { get; internal set; }

        /// <summary>
        /// In DHCP mode may be no ip configuration
        /// </summary>
        public bool IsNotValidIPConfiguration
        {
            get
            {
                // True for null, empty or whitespace; a target in DHCP mode can report no address,
                // and ConfigureInterface then reads the configuration from the device before using
                // it.
                return string.IsNullOrWhiteSpace(IPAddress);
            }
        }
        /// <summary>
        /// Refer to target database for dump formatting options
        /// </summary>
        internal TargetDatabase ParentDatabase { get; set; }


        /// <summary>
        /// Placeholders in braces are replaced by ToText; any other brace text is left as written.
        /// </summary>
        static readonly string CompactTemplate = "{macaddress} {address} {name} {serialnumber}\n";
        static readonly string FullTemplate = "Name: {name}\r\nAddress: {address}\r\nMAC address: {macaddress}\r\nSerial number: {serialnumber}\r\nHW Revision: {hwrevision}\r\nSwitch: {switch}\r\nInterface: {interface}\r\nType: {type}\r\nError: {error}\r\n\r\n";
        static readonly string XmlTemplate = "<target>\r\n  <name>{name}</name>\r\n  <address>{address}</address>\r\n  <mac>{macaddress}</mac>\r\n  <sn>{serialnumber}</sn>\r\n  <hw>{hwrevision}</hw>\r\n  <switch>{switch}</switch>\r\n  <interface>{interface}</interface>\r\n  <type>{type}</type>\r\n  <error>{error}</error>\r\n</target>\r\n\r\n";

        /// <summary>
        /// Format the target description using current template.
        /// The database must be the parent container, override template settings can also specified
        /// </summary>
        /// <returns></returns>
        public string ToText()
        {
            // Field values are substituted before the escape sequences, so a value holding the two
            // characters "\n" also becomes a real newline. A null field removes its placeholder,
            // e.g. a null Error turns "Error: {error}" into "Error: ".
            string template = GetTextTemplate();
            // The XML style escapes the text fields, so markup in a device's name, type or error
            // keeps the document well formed.
            Func<string, string> field = ReferenceEquals(template, XmlTemplate) ? SecurityElement.Escape : (Func<string, string>)(text => text);

            //c.f. https://stackoverflow.com/questions/13614782/named-index-in-string-format
            return template
                .Replace("{name}", field(Name))
                .Replace("{address}", Address)
                .Replace("{macaddress}", MacAddress)
                .Replace("{serialnumber}", SerialNumber.ToString())
                .Replace("{hwrevision}", HWRevision.ToString())
                .Replace("{switch}", Switch.ToString())
                .Replace("{interface}", LocalAddress)
                .Replace("{type}", field(Type))
                .Replace("{error}", field(Error))
                .Replace("\\r", "\r")
                .Replace("\\n", "\n")
                .Replace("\\t", "\t");
        }

        /// <summary>
        /// Precedence: no parent database gives compact; --template wins over --style; the style
        /// name is matched without regard to case.
        /// </summary>
        private string GetTextTemplate()
        {
            // return default template if not parent (no settings)
            if (ParentDatabase == null) return CompactTemplate;
            // A null default means "not given", which is told apart from a value given as empty.
            string template = ParentDatabase.ParentToolCore.Settings.GetStringSetting("--template", null);
            string style = ParentDatabase.ParentToolCore.Settings.GetStringSetting("--style", null);

            // return default template if not setted, or set to blank without a style
            if (string.IsNullOrWhiteSpace(template) && style == null) return CompactTemplate;

            // explicit template must be used, override style
            if (!string.IsNullOrWhiteSpace(template)) return template;

            // template is a style
            switch (style.ToUpper())
            {
                case "COMPACT":
                    return CompactTemplate;
                case "FULL":
                    return FullTemplate;
                case "XML":
                    return XmlTemplate;
                default:
                    // An unknown style still prints each target in compact form, behind a marker
                    // line that names the style.
                    return $"!!! INVALID STYLE {style} !!!\r\n{CompactTemplate}";
            }
        }
    }
}
