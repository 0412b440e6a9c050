using UnityEngine;
using System;
using UnityEngine.UI;

public class DoubleSettingItem : PropertyWidget
{
    public InputField valueText;

    /// <summary>
    /// An edit is parsed as SlicePanel.ApplyProfile parses: enum values by name, numbers in the
    /// current culture.
    /// </summary>
    void Awake()
    {
        valueText.onEndEdit.AddListener(text => Property.Value = Property.Type.IsEnum
            ? Enum.Parse(Property.Type, text.Trim()) : Convert.ChangeType(text.Trim(), Property.Type));
    }

    protected override void OnPropertyChanged()
    {
        OnValueChanged();
    }

    protected override void OnValueChanged()
    {
        valueText.text = Convert.ToString(Property.Value);
    }
}
