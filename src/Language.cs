using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A label: Id shows the text of that id in the current language (0 Chinese, 1 English), Text shows
/// a string as it is. Setting Current relabels every live label that shows an id.
/// </summary>
[RequireComponent(typeof(Text))]
public class Language : MonoBehaviour
{
    [Serializable]
    public class LanguageConfig
    {
        public Entry[] items;
    }

    [Serializable]
    public class Entry
    {
        public int id;
        public string[] text;
    }

    static Dictionary<int, string[]> table = new Dictionary<int, string[]>();
    static readonly HashSet<Language> labels = new HashSet<Language>();
    static int current;

    public static int Current
    {
        get { return current; }
        set
        {
            current = value;
            foreach (var label in labels.Where(l => l.id >= 0).ToList())
            {
                label.Id = label.id;
            }
        }
    }

    public static void SetLanguageConfig(LanguageConfig config)
    {
        table = config.items.ToDictionary(i => i.id, i => i.text);
    }

    int id = -1;

    public int Id
    {
        get { return id; }
        set
        {
            id = value;
            labels.Add(this);
            GetComponent<Text>().text = table.TryGetValue(value, out var text) ? text[current] : value.ToString();
        }
    }

    public string Text
    {
        get { return GetComponent<Text>().text; }
        set
        {
            id = -1;
            GetComponent<Text>().text = value;
        }
    }

    void OnDestroy()
    {
        labels.Remove(this);
    }
}
