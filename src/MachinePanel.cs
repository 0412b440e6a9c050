using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lists every printer and material pair by name; choosing one hides the panel and hands the pair on.
/// </summary>
public class MachinePanel : MonoBehaviour
{
    public Transform content;
    /// <summary>An entry: a button with two labels, the printer's name and the material's.</summary>
    public Button itemPrefab;
    public Button btnCancel;

    void Awake()
    {
        btnCancel.onClick.AddListener(Hide);
    }

    public void Show(bool cancelable, Action<Machine, string> onSelect)
    {
        gameObject.SetActive(true);
        btnCancel.gameObject.SetActive(cancelable);
        foreach (Transform child in content)
        {
            Destroy(child.gameObject);
        }
        foreach (var machine in ConfigureData.Instance.GetMachines())
        {
            foreach (var material in machine.materials)
            {
                var item = Instantiate(itemPrefab, content);
                item.name = machine.name + " " + material;
                var labels = item.GetComponentsInChildren<Language>(true);
                labels[0].Id = machine.nameid;
                labels[1].Id = ConfigureData.Instance.GetMaterialTemperature(material).m_Name;
                item.onClick.AddListener(() =>
                {
                    Hide();
                    onSelect(machine, material);
                });
            }
        }
    }

    void Hide()
    {
        gameObject.SetActive(false);
    }
}
