using System.Globalization;
using System.Xml.Linq;

namespace RC600_Editor.Classes;

/// <summary>
/// The values one setting can take and the text shown for each, read from ValueDefinitions.xml:
/// &lt;ValueDef name="..." min="0" max="99" offset="1" divisor="10" format="{0:0.0}" default="0"
/// bitwise="false"&gt; with optional &lt;V k="key" tag="..."&gt;text&lt;/V&gt; children. A range
/// (min to max) shows string.Format(format, (key + offset) / divisor); V children add or replace
/// single entries, a V without k taking the key after the previous one.
/// </summary>
public class RcValueDef
{
    public RcValueDef(XElement element)
    {
        Name = (string)element.Attribute("name");
        ValuePairs = new Dictionary<int, string>();
        Tags = new Dictionary<int, string>();

        var min = (int?)element.Attribute("min");
        var max = (int?)element.Attribute("max");
        if (min.HasValue && max.HasValue)
        {
            var offset = (int?)element.Attribute("offset") ?? 0;
            var divisor = (int?)element.Attribute("divisor") ?? 1;
            var format = (string)element.Attribute("format") ?? "{0}";
            for (var k = min.Value; k <= max.Value; k++)
            {
                object shown = divisor == 1 ? k + offset : (k + offset) / (double)divisor;
                ValuePairs[k] = string.Format(CultureInfo.InvariantCulture, format, shown);
            }
        }

        var key = (min ?? 0) - 1;
        foreach (var v in element.Elements("V"))
        {
            key = (int?)v.Attribute("k") ?? key + 1;
            ValuePairs[key] = v.Value;
            var tag = (string)v.Attribute("tag");
            if (tag != null) Tags[key] = tag;
        }

        MinValue = ValuePairs.Count > 0 ? ValuePairs.Keys.Min() : 0;
        MaxValue = ValuePairs.Count > 0 ? ValuePairs.Keys.Max() : 0;
        DefaultValue = (int?)element.Attribute("default") ?? MinValue;
        IsBitwise = (bool?)element.Attribute("bitwise") ?? false;
    }

    /// <summary>
    /// A null minimum or maximum is taken from the lowest or highest key.
    /// </summary>
    public RcValueDef(string name, Dictionary<int, string> valuePairs, int defaultValue, int? minValue, int? maxValue,
        bool isBitwise)
    {
        Name = name;
        ValuePairs = valuePairs;
        Tags = new Dictionary<int, string>();
        DefaultValue = defaultValue;
        MinValue = minValue ?? valuePairs.Keys.Min();
        MaxValue = maxValue ?? valuePairs.Keys.Max();
        IsBitwise = isBitwise;
    }

    public string Name { get; }

    public Dictionary<int, string> ValuePairs { get; }

    public int MinValue { get; }

    public int MaxValue { get; }

    public int DefaultValue { get; }

    public bool IsBitwise { get; }

    /// <summary>
    /// Extra text per value; an effect type's tag names the node holding that type's settings.
    /// </summary>
    public Dictionary<int, string> Tags { get; }
}
