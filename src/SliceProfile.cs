using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public enum SupportType
{
    Everywhere,
    Buildplate
}

public enum AdhesionType
{
    Skirt,
    Brim,
    Raft,
    None
}

/// <summary>
/// The engine's settings in groups keyed by language id; negative groups are not shown.
/// </summary>
public class SliceProfile
{
    readonly SortedDictionary<int, List<PropertyItem>> groups = new SortedDictionary<int, List<PropertyItem>>();
    readonly Dictionary<string, PropertyItem> map = new Dictionary<string, PropertyItem>();

    public SliceProfile()
    {
        // Presets: Fast, Standard, Optimal.
        Add(20100, "layer_height", 20101, 0.3, 0.2, 0.1);
        Add(20100, "wall_line_count", 20102, 2, 3, 3);
        Add(20100, "top_bottom_thickness", 20103, 0.6, 0.8, 1.0);
        Add(20200, "infill_sparse_density", 20201, 10.0, 20.0, 20.0);
        Add(20300, "speed_print", 20301, 80.0, 60.0, 40.0);
        Add(20400, "material_print_temperature", 20401, 200.0);
        Add(20400, "material_bed_temperature", 20402, 60.0);
        Add(20500, "support_enable", 20501, false);
        Add(20500, "support_type", 20502, SupportType.Everywhere);
        Add(20600, "adhesion_type", 20601, AdhesionType.Skirt);
        Add(-1, "machine_width", -1, 200.0);
        Add(-1, "machine_depth", -1, 200.0);
        Add(-1, "machine_height", -1, 200.0);
        Add(-1, "machine_heated_bed", -1, false);
        Add(-1, "machine_center_is_zero", -1, false);
        Add(-1, "center_object", -1, false);
        Add(-1, "mesh_position_x", -1, 0.0);
        Add(-1, "mesh_position_y", -1, 0.0);
    }

    void Add(int group, string key, int displayName, params object[] presets)
    {
        var item = new PropertyItem { Key = key, DisplayName = displayName, Presets = presets };
        if (!groups.ContainsKey(group))
        {
            groups[group] = new List<PropertyItem>();
        }
        groups[group].Add(item);
        map[key] = item;
    }

    /// <summary>Sets every value to the mode's preset; Custom starts as Standard.</summary>
    public void LoadProfile(SliceMode mode)
    {
        int index = mode == SliceMode.Custom ? (int)SliceMode.Standard : (int)mode;
        foreach (var item in map.Values)
        {
            item.Value = item.Presets[Math.Min(index, item.Presets.Length - 1)];
        }
    }

    public IEnumerable<KeyValuePair<int, List<PropertyItem>>> GetProfile()
    {
        return groups;
    }

    public Dictionary<string, PropertyItem> GetProfileMap()
    {
        return map;
    }

    /// <summary>
    /// Puts the scene's bed origin at printer position (x, y); the engine itself puts the mesh
    /// origin at the bed's centre.
    /// </summary>
    public void SetPrintPos(double x, double y)
    {
        map["mesh_position_x"].Value = x - (double)map["machine_width"].Value / 2;
        map["mesh_position_y"].Value = y - (double)map["machine_depth"].Value / 2;
    }

    /// <summary>
    /// The engine's -s key=value arguments. The engine works out no setting from others, so those
    /// that follow from the profile's are given too, by the formulas of its settings file.
    /// </summary>
    public string GetCommandStrings()
    {
        Func<string, double> get = key => Convert.ToDouble(map[key].Value);
        double density = get("infill_sparse_density"), speed = get("speed_print");
        double layers = Math.Ceiling(Math.Round(get("top_bottom_thickness") / get("layer_height"), 4));
        var derived = new Dictionary<string, object>
        {
            // Grid infill of lines 0.4 mm wide.
            ["infill_line_distance"] = density == 0 ? 0 : 0.4 * 100 / density * 2,
            ["speed_infill"] = speed,
            ["speed_wall_0"] = speed / 2,
            ["speed_wall_x"] = speed,
            ["speed_topbottom"] = speed / 2,
            ["speed_layer_0"] = speed / 2,
            ["top_layers"] = layers,
            ["bottom_layers"] = layers,
            ["material_print_temperature_layer_0"] = map["material_print_temperature"].Value,
            ["material_bed_temperature_layer_0"] = map["material_bed_temperature"].Value
        };
        return string.Join(" ", map.ToDictionary(p => p.Key, p => p.Value.Value).Concat(derived).Select(p => "-s " + p.Key + "=" +
            (p.Value is Enum || p.Value is bool ? p.Value.ToString().ToLowerInvariant() : Convert.ToString(p.Value, CultureInfo.InvariantCulture))));
    }
}
