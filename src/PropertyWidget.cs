using UnityEngine;

/// <summary>
/// A row of the custom settings list: the setting's name, and of the editors below it the one that
/// fits its type, a BoolSettingItem for a bool and a DoubleSettingItem for any other.
/// </summary>
public class PropertyWidget : MonoBehaviour
{
    public Language label;

    PropertyItem property;

    public PropertyItem Property
    {
        get { return property; }
        set
        {
            property = value;
            property.Changed = OnValueChanged;
            OnPropertyChanged();
        }
    }

    protected virtual void OnPropertyChanged()
    {
        name = property.Key;
        label.Id = property.DisplayName;
        foreach (var editor in GetComponentsInChildren<PropertyWidget>(true))
        {
            if (editor != this)
            {
                editor.gameObject.SetActive(editor is BoolSettingItem == (property.Type == typeof(bool)));
                if (editor.gameObject.activeSelf)
                {
                    editor.Property = property;
                }
            }
        }
    }

    protected virtual void OnValueChanged()
    {
    }
}
