/*
 * Converts a list of tip options to and from a compact JSON array in which each element carries a
 * name and either a "percentage" or an "amount" number. Serializing writes exactly one of those
 * two keys for each option. Reading treats an element as a percentage whenever its "percentage"
 * value is not null, and otherwise reads "amount".
 */
using System;
using System.Collections.Generic;

namespace NordeTia
{
    /// <summary>
    /// One custom tip option: an amount in cents, or a whole percentage. The list is stored in
    /// the INI as one line of compact JSON.
    /// </summary>
    internal class TipSuggestion
    {
        public string Name         { get; set; }
        public bool   IsPercentage { get; set; }
        public int    Value        { get; set; }

        public static string SerializeList(List<TipSuggestion> list)
        {
            JsonValue arr = Json.Array();
            // A null list is treated as empty, so it serializes as an array with no elements.
            foreach (TipSuggestion tip in list ?? new List<TipSuggestion>())
                arr.Add(Json.Object("name", Json.String(tip.Name),
                                    tip.IsPercentage ? "percentage" : "amount", Json.Number(tip.Value)));
            return Json.Stringify(arr, false);
        }

        /// <summary>Empty or unreadable text gives an empty list.</summary>
        public static List<TipSuggestion> DeserializeList(string raw)
        {
            var list = new List<TipSuggestion>();
            if (String.IsNullOrEmpty(raw)) return list;
            try
            {
                JsonValue arr = Json.Parse(raw);
                // Valid JSON whose root is not an array also gives an empty list.
                if (!arr.IsArray) return list;
                for (int i = 0; i < arr.Count; i++)
                {
                    JsonValue item = arr[i];
                    // An element that holds both keys is read as a percentage.
                    bool isPct = !item["percentage"].IsNull;
                    list.Add(new TipSuggestion
                    {
                        Name         = item["name"].AsString,
                        IsPercentage = isPct,
                        Value        = isPct ? item["percentage"].AsInt : item["amount"].AsInt
                    });
                }
            }
            catch (JsonParseException ex)
            {
                // Entries added before a JsonParseException stay in the returned list.
                PluginLogger.Warn("TipSuggestion list unreadable: " + ex.Message);
            }
            return list;
        }
    }
}
