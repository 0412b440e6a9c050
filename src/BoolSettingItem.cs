/*
 * Binds a Toggle to Property: a toggle writes Property.Value, and any property or value change
 * sets the toggle through Convert.ToBoolean.
 */
using UnityEngine;
using System;
using UnityEngine.UI;

public class BoolSettingItem : PropertyWidget
{
    public Toggle valueText;

    void Awake()
    {
        valueText.onValueChanged.AddListener(value => Property.Value = value);
    }

    protected override void OnPropertyChanged()
    {
        OnValueChanged();
    }

    protected override void OnValueChanged()
    {
        valueText.isOn = Convert.ToBoolean(Property.Value);
    }
}
