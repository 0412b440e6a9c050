// The console host: the engine's and the scene's part. It builds the objects that the scripts'
// public fields name, wires the buttons as the editor would, runs the frames and turns each typed
// line into a user's action, then prints each visible text that changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Stands in for the engine and the scene: it builds the object tree, wires events, runs frames and
/// reads commands from standard input.
/// </summary>
public static class Host
{
    // Fields that name prefabs: they are built under an inactive holder and cloned by the scripts.
    static readonly string[] prefabs = { "modelPrefab", "groupTitle", "propertyWidget", "itemPrefab" };
    /// <summary>
    /// Kept inactive so that prefab objects never pass the activeInHierarchy checks in Find and
    /// Frames.
    /// </summary>
    static GameObject holder;
    /// <summary>
    /// The last text printed for each object; Frames prints a text again only when it differs from
    /// this.
    /// </summary>
    static readonly Dictionary<GameObject, string> shown = new Dictionary<GameObject, string>();

    /// <summary>
    /// The root stays inactive until every field and listener is wired, so scripts woken on
    /// activation find their fields filled.
    /// </summary>
    public static void Main()
    {
        // Static state is cleared first so a second run of Main starts from an empty scene.
        GameObject.All.Clear();
        Coroutine.Running.Clear();
        shown.Clear();
        FileDropHook.OnDropFiles = null;
        holder = new GameObject("prefabs");
        holder.SetActive(false);
        new GameObject("camera").AddComponent<Camera>();
        var root = new GameObject("UI");
        root.SetActive(false);
        // Build fills App's public fields, and those of each component it makes, with new children
        // named after the fields.
        var app = (App)Build(root, typeof(App));
        var slice = app.slicePanel;

        var world = Child(root, "world");
        // The five plane transforms come from the Transform[] branch in Build, which always makes
        // five.
        Move(world, app.modelRoot, app.planes[0], app.planes[1], app.planes[2], app.planes[3], app.planes[4]);
        // A turn of -90° about x maps z to y: (0, 0, 1) becomes (0, 1, 0), so the models' z-up
        // data stands upright.
        app.modelRoot.localRotation = Quaternion.Euler(new Vector3(-90, 0, 0));
        // Build places each field's object directly under its owner; these moves nest objects
        // under the panels that should show and hide them.
        Move(Child(root, "printInfoPanel"), app.printInfo);
        Move(app.sliceRoot, app.layerSlider, app.layerCountInfo, app.singleToggle, app.muliteToggle, app.gcodeRenderer);
        Move(slice.oneKeyPrint, slice.btuStartSlice_Fast, slice.btuStartSlice_Standard, slice.btuStartSlice_Optimal);
        Move(slice.customPrint, slice.btuStartSlice_Custom, slice.customPrintContent);
        // The collider lets the models cloned from this prefab be hit by the view's raycasts.
        app.modelPrefab.gameObject.AddComponent<MeshCollider>();
        Build(Child(slice.propertyWidget.gameObject, "boolItem"), typeof(BoolSettingItem));
        Build(Child(slice.propertyWidget.gameObject, "valueItem"), typeof(DoubleSettingItem));
        // Each machine entry gets two labels, which MachinePanel reads as the first and second
        // Language found.
        Build(Child(app.machinePanel.itemPrefab.gameObject, "machine"), typeof(Language));
        Build(Child(app.machinePanel.itemPrefab.gameObject, "material"), typeof(Language));

        foreach (var m in typeof(App).GetMethods().Where(m => m.Name.StartsWith("OnClick")))
        {
            // "OnClickSlice" is 12 characters, so only longer names such as OnClickSliceX go under
            // printPanel; OnClickSlice itself goes under root.
            var parent = m.Name.StartsWith("OnClickSlice") && m.Name.Length > 12 ? app.printPanel : root;
            // Methods without parameters become buttons; any others become toggles, which pass
            // their new value as the single argument.
            if (m.GetParameters().Length == 0)
                Child(parent, m.Name).AddComponent<Button>().onClick.AddListener(() => m.Invoke(app, null));
            else
                Child(parent, m.Name).AddComponent<Toggle>().onValueChanged.AddListener(v => m.Invoke(app, new object[] { v }));
        }
        // The image takes clicks through a Clickable, which the click command reaches as a
        // pointer-down.
        var clickable = app.machineImage.gameObject.AddComponent<Clickable>();
        clickable.click = new UnityEvent();
        clickable.click.AddListener(app.OnClickSelect);
        Child(app.sliceRoot, "QuitSlice").AddComponent<Button>().onClick.AddListener(app.QuitSlice);
        app.singleToggle.onValueChanged.AddListener(app.OnSingleMuilteChanged);
        slice.btuSaveData.onClick.AddListener(slice.SaveData);
        slice.btuSaveSD.onClick.AddListener(slice.SaveSDCard);

        // Activation wakes the scripts only now, after all wiring.
        root.SetActive(true);
        // The first frames run before any input, so the starting texts are printed.
        Frames();
        // Frames run after every line; the loop ends when input ends.
        for (string line; (line = Console.ReadLine()) != null; Frames())
        {
            // The first word is the command and the rest its argument; an empty line gives the
            // command "", which fails as unknown.
            var words = line.Trim().Split(' ', 2);
            var arg = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                Do(words[0], arg);
            }
            catch (Exception e)
            {
                // Errors from invoked methods arrive wrapped, so the inner message is logged and
                // the loop goes on.
                Debug.LogError((e.InnerException ?? e).Message);
            }
        }
    }

    static void Do(string command, string arg)
    {
        // Argument without a space gives a single part, so commands that read a second part fail
        // and are logged in Main.
        var pair = arg.Split(' ', 2);
        switch (command)
        {
            case "click":
                // Since && binds tighter than ||, a Clickable qualifies even without a Selectable.
                var target = Find(arg, g => g.GetComponent<Selectable>() is Selectable s && s.interactable && !(s is Slider || s is InputField) || g.GetComponent<Clickable>() != null);
                if (target.GetComponent<Button>() is Button b) b.onClick.Invoke();
                else if (target.GetComponent<Toggle>() is Toggle t) t.isOn = !t.isOn;
                else ((IPointerDownHandler)target.GetComponent<Clickable>()).OnPointerDown(new PointerEventData());
                break;
            case "set":
                target = Find(pair[0], g => g.GetComponent<Slider>() != null || g.GetComponent<InputField>() != null);
                // The invariant culture makes "0.5" parse with a dot whatever the machine's
                // locale.
                if (target.GetComponent<Slider>() is Slider slider) slider.value = float.Parse(pair[1], CultureInfo.InvariantCulture);
                else
                {
                    target.GetComponent<InputField>().text = pair[1];
                    // Setting text alone does not end an edit, so onEndEdit is raised by hand, as
                    // the scripts listen to it.
                    target.GetComponent<InputField>().onEndEdit.Invoke(pair[1]);
                }
                break;
            case "call":
                // "call ModelController.SetCamera 1" finds that type and method, then calls it on
                // the first component of that type in the scene, active or not.
                var type = typeof(App).Assembly.GetType(pair[0].Split('.')[0]);
                var method = type.GetMethod(pair[0].Split('.')[1]);
                var component = GameObject.All.Select(g => g.GetComponent(type)).First(c => c != null);
                // Every parameter receives the same converted argument; with no parameters the
                // argument is never read, so "call Type.Method" alone works.
                method.Invoke(component, method.GetParameters().Select(p => Convert.ChangeType(pair[1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
                break;
            case "mouse":
                Input.Click(float.Parse(pair[0], CultureInfo.InvariantCulture), float.Parse(pair[1], CultureInfo.InvariantCulture));
                break;
            case "drop":
                // Each space-separated word becomes one path; without a hook the drop does
                // nothing.
                FileDropHook.OnDropFiles?.Invoke(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                break;
            default:
                throw new ArgumentException("unknown command: " + command);
        }
    }

    // The first active object of that kind whose name, path or shown text is NAME, or that lies
    // under an object of that name.
    static GameObject Find(string name, Func<GameObject, bool> kind)
    {
        // Matches, in scene order, by full path, by the active child texts joined with spaces (a
        // button labelled "Slice" matches "Slice"), or by the name of itself or any ancestor.
        return GameObject.All.Where(g => g.activeInHierarchy && kind(g)).FirstOrDefault(g =>
            Path(g) == name || string.Join(" ", g.GetComponent<Transform>().GetComponentsInChildren<Text>(false).Select(t => t.text)) == name ||
            Enumerable.Any(Ancestors(g), a => a.name == name)) ?? throw new ArgumentException("nothing active is called " + name);
    }

    static IEnumerable<GameObject> Ancestors(GameObject g)
    {
        // Starts at the object itself and climbs to the root.
        for (var t = g.transform; t != null; t = t.parent) yield return t.gameObject;
    }

    /// <summary>
    /// Gives a path such as "UI/world/modelRoot".
    /// </summary>
    static string Path(GameObject g) => string.Join("/", Ancestors(g).Reverse().Select(a => a.name));

    // Frames run until no coroutine is running, at the program's frame rate; two at least, so that
    // what one frame shows is filled by the next.
    static void Frames()
    {
        // Frames continue while any coroutine runs, so a slice finishes before the next line is
        // read.
        for (int i = 0; i < 2 || Coroutine.Running.Count > 0; i++)
        {
            GameObject.Frame();
            // At 60 frames per second each frame sleeps 16 ms; a rate of 0 or less means no sleep.
            if (Application.targetFrameRate > 0) Thread.Sleep(1000 / Application.targetFrameRate);
        }
        foreach (var g in GameObject.All.Where(g => g.activeInHierarchy).ToList())
        {
            // A Text wins over an InputField on the same object.
            var text = g.GetComponent<Text>()?.text ?? g.GetComponent<InputField>()?.text;
            // A hidden object keeps its entry, so it is not reprinted when it reappears with the
            // same text.
            if (text != null && (!shown.TryGetValue(g, out var old) || old != text))
            {
                shown[g] = text;
                Console.WriteLine(Path(g) + ": " + text);
            }
        }
    }

    static Component Build(GameObject obj, Type type)
    {
        // An existing component of the type is reused; otherwise one is added.
        var component = obj.GetComponent(type) ?? obj.AddComponent(type);
        // Only null instance fields are filled, so initialised fields and those already set are
        // kept, and null fields of other types stay null.
        foreach (var f in type.GetFields().Where(f => !f.IsStatic && f.GetValue(component) == null))
        {
            // Prefab fields go under the inactive holder; all others under the component's own
            // object.
            var parent = prefabs.Contains(f.Name) ? holder : obj;
            if (f.FieldType == typeof(GameObject)) f.SetValue(component, Child(parent, f.Name));
            else if (f.FieldType == typeof(Transform)) f.SetValue(component, Child(parent, f.Name).transform);
            else if (f.FieldType == typeof(Transform[])) f.SetValue(component, Enumerable.Range(0, 5).Select(i => Child(obj, f.Name + i).transform).ToArray());
            else if (typeof(Component).IsAssignableFrom(f.FieldType)) f.SetValue(component, Build(Child(parent, f.Name), f.FieldType));
        }
        return component;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        // False keeps the child's local position, turn and scale as they were.
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    static void Move(GameObject parent, params Component[] children)
    {
        // Each component's object is re-parented with its local values kept, like Child.
        foreach (var c in children) c.transform.SetParent(parent.transform, false);
    }
}
