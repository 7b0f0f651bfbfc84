namespace NordeTia
{
    /// <summary>
    /// Types of JSON values that can be stored in a JsonValue.
    /// </summary>
    internal enum JsonType
    {
        /// <summary>
        /// Null is the first member, so it is the default value of a JsonType.
        /// </summary>
        Null,
        Bool,
        Number,
        String,
        Array,
        Object
    }
}
