/*
 * Named property owned by a MiniAnt that expands placeholders within text.
 */
using System;

namespace Zalmerio.FctTool.Core.Ant
{
    internal interface IProperty
    {
        String Name { get; }
        MiniAnt Owner { get; }
        String ExpandText(String text);
    }
}
