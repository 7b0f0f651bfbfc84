/*
 * Unit tests for the plug-in's helpers: the JSON parser and writer, INI reads and writes with
 * per-station section names, tip lists stored in the INI, the mapping from card type to tender
 * function, and the POS protocol's {Key=value} blocks. xUnit makes a new class instance for each
 * test, so every INI test gets its own temp file, which Dispose deletes. The tests write raw text
 * to the file so they control its exact lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NordeTia.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ParsesEveryKindOfValue()
        {
            JsonValue v = Json.Parse("{\"s\":\"a\\\"b\\\\c\\/d\\n\\t\\u00e9\\u20AC\",\"n\":-12.5e1,\"z\":0,\"t\":true,\"f\":false,\"x\":null,\"a\":[1,[2],{}]}");
            Assert.Equal("a\"b\\c/d\n\t\u00e9\u20ac", v["s"].AsString);
            Assert.Equal(-125m, v["n"].AsDecimal);
            Assert.True(v["z"].IsNumber);
            Assert.True(v["t"].AsBool);
            Assert.False(v["f"].AsBool);
            Assert.True(v["x"].IsNull);
            Assert.Equal(3, v["a"].Count);
            Assert.Equal(2, v["a"][1][0].AsInt);
            Assert.True(v["a"][2].IsObject);
        }

        /// <summary>
        /// Each case gives the zero-based character index that the parser reports. For {"a":1 it is
        /// 6, the end of input where a comma or brace is due. For [1,] it is 3, the bracket after
        /// the comma. For 01 it is 1, the digit after a leading zero.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":1", 6)]
        [InlineData("[1,]", 3)]
        [InlineData("\"abc", 0)]
        [InlineData("tru", 0)]
        [InlineData("1 2", 2)]
        [InlineData("{\"a\" 1}", 5)]
        [InlineData("\"\\x\"", 1)]
        [InlineData("-", 0)]
        [InlineData("01", 1)]
        public void MalformedInputThrowsWithItsPosition(string json, int position)
        {
            var ex = Assert.Throws<JsonParseException>(() => Json.Parse(json));
            Assert.Equal(position, ex.Position);
        }

        [Fact]
        public void StringifiesCompactAndIndented()
        {
            JsonValue v = Json.Object("n", Json.Number(1250), "d", Json.Number(1.5m), "s", Json.String("q\"\n\u0001"),
                                      "a", Json.Array(Json.Bool(true), Json.Null), "e", Json.Array());
            Assert.Equal("{\"n\":1250,\"d\":1.5,\"s\":\"q\\\"\\n\\u0001\",\"a\":[true,null],\"e\":[]}", Json.Stringify(v));
            // The indented form uses two spaces per level and \n line ends, puts one array element
            // on each line, and leaves an empty array as [].
            Assert.Equal("{\n  \"n\": 1250,\n  \"d\": 1.5,\n  \"s\": \"q\\\"\\n\\u0001\",\n  \"a\": [\n    true,\n    null\n  ],\n  \"e\": []\n}",
                         Json.Stringify(v, true));
            // Parsing the indented output gives back the original string, escapes included.
            Assert.Equal("q\"\n\u0001", Json.Parse(Json.Stringify(v, true))["s"].AsString);
        }
    }

    public class IniHelperTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");

        public void Dispose() { File.Delete(_path); }

        [Fact]
        public void MissingFileSectionOrKeyGivesTheDefault()
        {
            // This read happens before the file exists. The reads after it cover a missing
            // section, an empty section, a key commented out with ; and section and key names that
            // differ only in case.
            Assert.Equal("d", IniHelper.Read(_path, "S", "K", "d"));
            File.WriteAllText(_path, "[S]\nK=abc\nN=12\nB=1\n; C=commented\n[T]\n");
            Assert.Equal("d", IniHelper.Read(_path, "X", "K", "d"));
            Assert.Equal("d", IniHelper.Read(_path, "T", "K", "d"));
            Assert.Equal("d", IniHelper.Read(_path, "S", "C", "d"));
            Assert.Equal("abc", IniHelper.Read(_path, "s", "k", "d"));
            // ReadInt falls back to its default when the value is not an integer, as with abc.
            Assert.Equal(12, IniHelper.ReadInt(_path, "S", "N", 5));
            Assert.Equal(5, IniHelper.ReadInt(_path, "S", "K", 5));
            Assert.True(IniHelper.ReadBool(_path, "S", "B", false));
            // ReadBool gives its default for a missing key, even a default of true.
            Assert.True(IniHelper.ReadBool(_path, "S", "Missing", true));
        }

        [Fact]
        public void WritesKeepEveryOtherLine()
        {
            File.WriteAllText(_path, "; POS settings\n[POS]\nStore=1\n\n[NordeTia]\nAppKey=old\n\n[Other]\nX=y\n");
            // A write that differs only in case updates the existing line in place, taking the key
            // as written (appkey). A new key goes after the section's last key and before its
            // blank line. A new section is appended after a blank line, and WriteBool stores true
            // as 1.
            IniHelper.Write(_path, "nordetia", "appkey", "new");
            IniHelper.Write(_path, "NordeTia", "Timeout", 45);
            IniHelper.WriteBool(_path, "NordeTia_1_2", "EnableTips", true);
            Assert.Equal(new[] { "; POS settings", "[POS]", "Store=1", "", "[NordeTia]", "appkey=new", "Timeout=45", "",
                                 "[Other]", "X=y", "", "[NordeTia_1_2]", "EnableTips=1" }, File.ReadAllLines(_path));
            Assert.Equal(45, IniHelper.ReadInt(_path, "NordeTia", "Timeout", 0));
        }

        [Fact]
        public void WriteCreatesTheFile()
        {
            IniHelper.Write(_path, "S", "K", "v");
            // A missing file is created holding just the section header and the key, with no
            // leading blank line.
            Assert.Equal(new[] { "[S]", "K=v" }, File.ReadAllLines(_path));
        }

        [Fact]
        public void StationSectionAndId()
        {
            // StationId turns a station section back into store-terminal form. It gives an empty
            // string when the numbers are missing or not numeric.
            Assert.Equal("NordeTia_3_12", IniHelper.StationSection(3, 12));
            Assert.Equal("3-12", IniHelper.StationId("NordeTia_3_12"));
            Assert.Equal("", IniHelper.StationId("NordeTia"));
            Assert.Equal("", IniHelper.StationId("NordeTia_3_x"));
        }

        [Fact]
        public void TipListRoundTripsThroughTheIni()
        {
            // The first name holds a comma, quotes and an equals sign, all of which must survive
            // both the list serializer and the INI line.
            var tips = new List<TipSuggestion>
            {
                new TipSuggestion { Name = "Ten, \"nice\" = ok", IsPercentage = true, Value = 10 },
                new TipSuggestion { Name = "Two dollars", IsPercentage = false, Value = 200 }
            };
            IniHelper.Write(_path, "NordeTia_1_1", "TipSuggestions", TipSuggestion.SerializeList(tips));
            List<TipSuggestion> back = TipSuggestion.DeserializeList(IniHelper.Read(_path, "NordeTia_1_1", "TipSuggestions", ""));
            Assert.Equal(2, back.Count);
            Assert.Equal("Ten, \"nice\" = ok", back[0].Name);
            Assert.True(back[0].IsPercentage);
            Assert.Equal(10, back[0].Value);
            Assert.False(back[1].IsPercentage);
            Assert.Equal(200, back[1].Value);
            // Empty or broken text gives an empty list rather than an exception.
            Assert.Empty(TipSuggestion.DeserializeList(""));
            Assert.Empty(TipSuggestion.DeserializeList("[{broken"));
        }
    }

    public class ProtocolTests
    {
        [Theory]
        [InlineData("VISA", "104", "130")]
        [InlineData("mc", "104", "131")]
        [InlineData("MasterCard", "104", "131")]
        [InlineData("AMEX", "104", "132")]
        [InlineData("DISCOVER", "104", "133")]
        [InlineData("DINERS", "104", "134")]
        [InlineData("DEBIT", "104", "103")]
        [InlineData("INTERAC", "104", "103")]
        [InlineData("JCB", "104", "104")]
        [InlineData("", "", "0")]
        [InlineData(null, null, "0")]
        public void CardTypeMapsToTenderFunction(string cardType, string requested, string expected)
        {
            // Brands in the cases map to their own codes, and DEBIT and INTERAC share 103. JCB
            // gives back the requested 104. Empty or null input gives 0.
            Assert.Equal(expected, CardTypeMapper.Resolve(cardType, requested));
        }

        [Fact]
        public void ProtocolValuesAreQuotedAndUnpacked()
        {
            string block = ProtocolHelper.Pack("Desc", "It's {a}, b=c", "Amount", "5.00", "ExtraBalance", "9.37");
            // A value holding a quote, braces, a comma and an equals sign is wrapped in single
            // quotes with the inner quote doubled. Plain numbers stay bare.
            Assert.Equal("{Desc='It''s {a}, b=c',Amount=5.00,ExtraBalance=9.37}", block);
            Assert.Equal("It's {a}, b=c", ProtocolHelper.Unpack(block, "Desc"));
            Assert.Equal(5.00m, ProtocolHelper.UnpackDecimal(block, "Amount"));
            // Lookup matches whole keys: Balance, which ends the name ExtraBalance, still finds
            // its own 1 and not 9.37.
            Assert.Equal("9.37", ProtocolHelper.Unpack("{ExtraBalance=9.37,Balance=1}", "ExtraBalance"));
            Assert.Equal("1", ProtocolHelper.Unpack("{ExtraBalance=9.37,Balance=1}", "Balance"));
            // A missing key gives an empty string, not null.
            Assert.Equal("", ProtocolHelper.Unpack(block, "Missing"));
        }
    }
}
