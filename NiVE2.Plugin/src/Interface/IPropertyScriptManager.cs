/*
 * Contract for compiling a script and reporting whether it failed, and with which exception.
 */
using System;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Interface
{
    public interface IPropertyScriptManager
    {
        bool Error { get; }

        Exception LastError { get; }

        void Compile();
    }
}
