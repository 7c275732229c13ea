/*
 * Console front end that installs a resolver which loads missing assemblies from embedded
 * resources, then runs ToolCore on the command line and turns its events into console output.
 * Messages print one per line. FW-UPDATE progress on index 0 draws a 40-cell bar that rewrites
 * itself, sized by its Init value. Change events of several commands carry an index that is looked
 * up on the sending ToolCore and printed. The exit code is whatever ToolCore.Run returns.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Zalmerio.FctTool.Core.Properties;

namespace Zalmerio.FctTool.Core
{
    /// <summary>
    /// Command line application for TagExpert.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Total taken from the FW-UPDATE Init event and used as the bar's divisor and number
        /// width, so an Init must arrive before any Change or End.
        /// </summary>
        private static int progressMaxValue;

        /// <summary>
        /// TagExpert console application entry point.
        /// </summary>
        /// <param name="args">Command line arguments.</param>
        /// <returns>0 = no error happned; 1 = an error happened.</returns>
        public static int Main(string[] args)
        {
            // Runs only when normal assembly resolution fails; attached before ToolCore is created
            // so assemblies needed later can be served from resources.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs arguments)
            {
                // Resource name is built from the requested simple name, e.g. a request for an
                // assembly named Foo looks up Zalmerio.FctTool.Core.Resources.Foo.dll.
                string dllName = "Zalmerio.FctTool.Core.Resources." + new AssemblyName(arguments.Name).Name + ".dll";
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(dllName))
                {
                    if (stream != null)
                    {
                        byte[] data = new byte[stream.Length];
                        stream.Read(data, 0, data.Length);
                        return Assembly.Load(data);
                    }
                }

                // With no matching resource, returning null lets the load fail as it would without
                // this handler.
                return null;
            };

            ToolCore mainTool = new ToolCore();
            mainTool.MessageTriggerEvent += ToolCoreMessageTriggerEvent;
            mainTool.ProgressTriggerEvent += ToolCoreProgressTriggerEvent;
            mainTool.CommandTriggerEvent += ToolCoreCommandTriggerEvent;

            return mainTool.Run(args);
        }

        #region Local area

        private static void ToolCoreCommandTriggerEvent(object sender, CommandTriggerEventArgs args)
        {
        }

        /// <summary>
        /// Two independent steps run in turn: the bar for FW-UPDATE index 0, then index lookups on
        /// Change. A FW-UPDATE Change on index 0 only moves the bar, because the second switch
        /// needs index 2.
        /// </summary>
        private static void ToolCoreProgressTriggerEvent(object sender, ProgressTriggerEventArgs args)
        {
            if (args.Command == CommandType.FWUpdate)
            {
                if (args.Index == 0)
                {
                    switch (args.EventType)
                    {
                        case ProgressTriggerType.Init:
                            progressMaxValue = args.Value;
                            PrintProgressBar(0);
                            break;

                        case ProgressTriggerType.Change:
                            PrintProgressBar(args.Value);
                            break;

                        case ProgressTriggerType.End:
                            PrintProgressBar(args.Value);
                            Console.WriteLine();
                            break;
                    }
                }
            }

            if (args.EventType == ProgressTriggerType.Change)
            {
                switch (args.Command)
                {
                    case CommandType.FWUpdate:
                        if (args.Index == 2)
                        {
                            // Value is an index into the sender's miniAnt target list, not a
                            // progress amount; the cast assumes the event came from a ToolCore.
                            MiniAntTargetDescriptor target = ((ToolCore)sender).GetMiniAntTargetDescriptorByIndex(args.Value);
                            if (null != target)
                            {
                                Console.Write(target.ToText());
                            }
                        }
                        break;

                    case CommandType.FWList:
                        {
                            FirmwareDescriptor fwDesc = ((ToolCore)sender).GetFirmwareDescriptorByIndex(args.Value);
                            if (null != fwDesc)
                            {
                                Console.WriteLine(fwDesc.Id);
                            }
                        }
                        break;

                    case CommandType.FWGetFile:
                        {
                            MiniAntTargetDescriptor target = ((ToolCore)sender).GetMiniAntTargetDescriptorByIndex(args.Value);
                            if (null != target)
                            {
                                Console.Write(target.ToText());
                            }
                        }
                        break;

                    case CommandType.Locate:
                        {
                            TargetDescriptor target = ((ToolCore)sender).GetTargetDescriptorByIndex(args.Value);
                            if (null != target)
                            {
                                Console.Write(target.ToText());
                            }
                        }
                        break;
                }
            }
        }

        private static void ToolCoreMessageTriggerEvent(object sender, MessageTriggerEventArgs args)
        {
            Console.WriteLine(args.Message);
        }

        private static void PrintProgressBar(int value)
        {
            // Integer scaling to 40 cells, e.g. value 25 of 100 gives 25*40/100 = 10 stars and 30
            // dots.
            int filledCells = value * 40 / progressMaxValue;

            for (int i = 0; i < 40; ++i)
            {
                Console.Write(i < filledCells ? '*' : '.');
            }

            // The value is left-padded to the width of the total, so 5 of 100 prints "  5/100",
            // and the carriage return lets the next call overwrite the line.
            Console.Write(
                "  {0}/{1}\r",
                value.ToString(CultureInfo.InvariantCulture).PadLeft(progressMaxValue.ToString(CultureInfo.InvariantCulture).Length),
                progressMaxValue);
        }
        #endregion
    }
}
