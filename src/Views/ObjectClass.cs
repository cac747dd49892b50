/*
 * Maps an object name to a class code by the first of six tags it contains, checked in a fixed
 * order, and falls back to General.
 */
using System;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Protocol;

namespace Dratara.Infrastructure.Communication.Epso3Net.Views
{
    public class ObjectClass
    {
        public static ObjectClassCode Parse(String name)
        {
            // Order matters: a name containing both DEV and INP is classed as Device. Matching is
            // case-sensitive.
            if (name.Contains("DEV"))
                return ObjectClassCode.Device;
            if (name.Contains("INP"))
                return ObjectClassCode.Input;
            if (name.Contains("OUT"))
                return ObjectClassCode.Output;
            if (name.Contains("LCD"))
                return ObjectClassCode.Display;
            if (name.Contains("CDI"))
                return ObjectClassCode.Credential;
            if (name.Contains("KBD"))
                return ObjectClassCode.Keyboard;
            return ObjectClassCode.General;
        }
    }
}
