/*
 * An immutable record handed to the bridge's log callback: a level from Verbose up to Error, a
 * message and an optional exception.
 */
using System;

namespace Nucleus.Bridge
{
    public enum BridgeLogLevel
    {
        /// <summary>Each call and event.</summary>
        Verbose,

        /// <summary>A transport attached or detached.</summary>
        Information,

        /// <summary>A refused message.</summary>
        Warning,

        /// <summary>A service method threw.</summary>
        Error
    }

    public sealed class BridgeLogEntry
    {
        public BridgeLogEntry(BridgeLogLevel level, string message, Exception exception)
        {
            Level = level;
            Message = message;
            Exception = exception;
        }

        public BridgeLogLevel Level { get; }

        public string Message { get; }

        public Exception Exception { get; }

        public override string ToString()
        {
            // Appends only the exception's message, e.g. "X failed: Unknown game: y."; the stack
            // trace stays on Exception.
            return Exception == null ? Message : Message + ": " + Exception.Message;
        }
    }
}
