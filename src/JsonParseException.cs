using System;

namespace NordeTia
{
    /// <summary>
    /// Thrown by the JSON parser when the input is malformed.
    /// </summary>
    internal sealed class JsonParseException : Exception
    {
        public int Position { get; private set; }

        public JsonParseException(string message, int position)
            : base(String.Format("JSON parse error at position {0}: {1}", position, message))
        {
            // Position is also embedded in Message, as in "JSON parse error at position 12: ...".
            Position = position;
        }
    }
}
