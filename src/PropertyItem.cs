using System;

public interface IPropertyItem
{
    Type Type { get; }
    object Value { get; set; }
}

/// <summary>
/// One engine setting: its key, its name (a language id, -1 for none) and its value, with a preset
/// for each of Fast, Standard and Optimal, or one for all.
/// </summary>
public class PropertyItem : IPropertyItem
{
    public string Key;
    public int DisplayName;
    public object[] Presets;
    /// <summary>Tells the widget that shows this item that Value changed.</summary>
    public Action Changed;

    object value;

    public Type Type
    {
        get { return Presets[0].GetType(); }
    }

    public object Value
    {
        get { return value; }
        set
        {
            if (Equals(this.value, value))
            {
                return;
            }
            this.value = value;
            Changed?.Invoke();
        }
    }
}
