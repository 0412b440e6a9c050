using UnityEngine;
using System;
using UnityEngine.UI;

public class DoubleSettingItem : PropertyWidget
{
    public InputField valueText;

    protected override void OnPropertyChanged()
    {
        OnValueChanged();
    }

    protected override void OnValueChanged()
    {
        valueText.text = Convert.ToString(Property.Value);
    }
}
