// Stand-in for the host's device-metrics framework: its logging and error reporting.
using System;

using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Utilities.Services.Logging
{
    public static class Logger
    {
        public enum LogSeverity
        {
            Unknown,
            Error
        }

        public static void Log(LogSeverity severity, string message)
        {
            Console.Error.WriteLine("[" + severity + "] " + message);
        }
    }
}

namespace BelreNia.DMCore
{
    public sealed class DebugLoggingAgent
    {
        public void Log(string message)
        {
            Logger.Log(Logger.LogSeverity.Unknown, "Debug: " + message);
        }
    }

    public sealed class ErrorReportingAgent
    {
        private readonly string moduleName;

        public ErrorReportingAgent(string moduleName)
        {
            this.moduleName = moduleName;
        }

        public void LogError(int errorCode)
        {
            Logger.Log(Logger.LogSeverity.Error, moduleName + " reported error code " + errorCode);
        }
    }
}

namespace BelreNia.DMCore.Utilities
{
    public static class SystemUtilities
    {
        public static void LogMethodEntry(DebugLoggingAgent agent, string methodName)
        {
            agent.Log("Enter " + methodName);
        }

        public static void LogMethodExit(DebugLoggingAgent agent, string methodName)
        {
            agent.Log("Exit " + methodName);
        }
    }
}
