/*
 * Loads STL models into a model root, from a file dialog or from dropped files, and sizes the
 * build-volume planes and the model scale for the chosen machine. Each loaded model is handed to
 * the slice panel. When slicing produces a G-code file, the model view is swapped for the slice
 * view, and a coroutine streams layers from GCodeFile.Load into the renderer, updating the layer
 * slider every three layers. QuitSlice stops that coroutine and returns to the model view. LoadStl
 * calls QuitSlice first, so loading a model always leaves slice mode.
 */
using System.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using tinyfd;
using UnityEngine.Networking;
using UnityEngine;
using UnityEngine.UI;
using IxMilia.Stl;

public class App : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it is null until an App has woken, and the last App to wake replaces
    /// any earlier one.
    /// </summary>
    public static App Instance { get; private set; }

    public ModelViewer modelViewer;

    public RawImage machineImage;
    public GameObject printPanel;

    public GameObject sliceRoot;

    public MachinePanel machinePanel;
    public ModelPanel modelPanel;
    public SlicePanel slicePanel;

    public GCodeRenderer gcodeRenderer;

    public Slider layerSlider;

    public Transform modelRoot;
    public MeshFilter modelPrefab;
    public ModelController modelController;
    public Transform[] planes;
    public Text printInfo;
    public Text layerCountInfo;
    public Toggle singleToggle;
    public Toggle muliteToggle;

    public Language langTitle;
    public Language langContent;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Handle of the running G-code load, or null when none runs; LoadGCode clears it when it
    /// finishes and QuitSlice clears it on abort.
    /// </summary>
    Coroutine loadGCode;
    /// <summary>
    /// The iterator behind loadGCode, kept so QuitSlice can dispose it after stopping the
    /// coroutine.
    /// </summary>
    IEnumerator loadGCodeRoutine;

    void Start()
    {
        Application.targetFrameRate = 30;

        // The window is 1200 by 700 at 96 dpi and grows with the screen density: at 144 dpi it
        // becomes 1800 by 1050.
        Screen.SetResolution((int)(1200 * Screen.dpi / 96.0f), (int)(700 * Screen.dpi / 96.0f), false);

        // The language table must be set before OnSelectLanguage, which also sets CurrentCulture
        // (index 0 gives zh-cn) before ConfigureData is first read below.
        Language.SetLanguageConfig(JsonUtility.FromJson<Language.LanguageConfig>(Resources.Load<TextAsset>("languages").text));
        OnSelectLanguage(0);

        // With exactly one machine offering exactly one material there is nothing to choose, so
        // that pair is applied directly; any other configuration opens the machine panel.
        if (ConfigureData.Instance.GetMachines().Count() == 1 && ConfigureData.Instance.GetMachines().First().materials.Length == 1)
        {
            var m = ConfigureData.Instance.GetMachines().First();
            OnSelectMachine(m, m.materials[0]);
        }
        else
        {
            machinePanel.Show(false, OnSelectMachine);
        }
        slicePanel.Hide();
        modelPanel.Hide();

        sliceRoot.SetActive(false);

        layerSlider.onValueChanged.AddListener(OnLayerSliderChanged);

        modelViewer.OnClick += OnClickModel;
        FileDropHook.OnDropFiles += OnDragFiles;
    }

    /// <summary>
    /// Only names ending in .stl, in any letter case, are loaded. A file that fails to open or
    /// parse is logged and skipped, so the rest still load, each as a new model through LoadStl.
    /// </summary>
    private void OnDragFiles(string[] files)
    {
        foreach (var file in files)
        {
            Debug.Log("DragFile " + file);

            if (file.EndsWith(".stl", StringComparison.OrdinalIgnoreCase))
            {
                StlFile stlFile = null;
                try
                {
                    using (FileStream f = File.OpenRead(file))
                    {
                        stlFile = StlFile.Load(f);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                }
                if(stlFile!=null)
                {
                    LoadStl(stlFile);
                }
            }
        }
    }

    public void OnClickURL()
    {
        //处理http请求,跳到主站
        Application.OpenURL("http://www.printer-home.example");
    }

    /// <summary>
    /// Both arguments are ids handed to the two Language components, which supply the shown text.
    /// </summary>
    public void SetTips(int title, int content)
    {
        langTitle.Id = title;
        langContent.Id = content;
    }

    /// <summary>
    /// A hit on any child mesh resolves to the StlModel on an ancestor. A miss, or a hit on
    /// something that is not a model, clears the selection and hides the model panel.
    /// </summary>
    private void OnClickModel(RaycastHit hit)
    {
        StlModel selected = null;
        if(hit.transform!=null)
        {
            var model = hit.transform.GetComponentInParent<StlModel>();
            if(model!=null)
            {
                selected = model;
            }
        }
        
        if(selected == null)
        {
            modelPanel.Hide();
        }
        else
        {
            modelPanel.Show();

            // In floor-marking mode the clicked face normal is moved into the parent's local
            // space. The model is then turned so that normal points along local -Z, the rotation
            // being applied on top of the existing one.
            if(selected.MarkFloor)
            {
                var n = selected.transform.parent.worldToLocalMatrix.MultiplyVector(hit.normal);
                var from = new Vector3(0, 0, -1);

                selected.transform.localRotation = Quaternion.FromToRotation(n, from) * selected.transform.localRotation;
            }
        }
        StlModel.Selected = selected;
    }

    /// <summary>
    /// This is the inverse of Start's check: the panel opens only when there is more than one
    /// machine or material to choose from.
    /// </summary>
    public void OnClickSelect()
    {
        var machines = ConfigureData.Instance.GetMachines();
        if (machines.Count() > 1 || (machines.Count() == 1 && machines.First().materials.Length > 1))
        {
            SetTips(10107, 10108);
            machinePanel.Show(true, OnSelectMachine);
        }
    }

    /// <summary>
    /// The material id is set first; SetMaterialID ignores unknown ids, which keeps the previous
    /// material. The custom editors are rebuilt after both are set.
    /// </summary>
    void OnSelectMachine(Machine machine,string material)
    {
        ConfigureData.Instance.SetMaterialID(material);
        ConfigureData.Instance.SetMachineType(machine);
        slicePanel.InitCustomEditors();

        machineImage.texture = Resources.Load<Texture2D>("Machines/" + machine.icon);

        // The floor sits just below height 0, and four walls stand at half the machine extent on
        // each side. Machine x maps to local z, y to local x and z to local y. For a 200×200×180
        // machine the floor scale is (20,1,20) and planes[1] sits at (0,90,100).
        planes[0].localPosition = new Vector3(0, -0.01f, 0);
        planes[0].localScale = new Vector3(machine.size.y / 10, 1, machine.size.x / 10);

        planes[1].localPosition = new Vector3(0, machine.size.z / 2, machine.size.x / 2);
        planes[1].localScale = new Vector3(machine.size.y / 10, 1, machine.size.z / 10);

        planes[2].localPosition = new Vector3(-machine.size.y / 2, machine.size.z / 2, 0);
        planes[2].localScale = new Vector3(machine.size.z / 10, 1, machine.size.x / 10);


        planes[3].localPosition = new Vector3(machine.size.y / 2, machine.size.z / 2, 0);
        planes[3].localScale = new Vector3(machine.size.z / 10, 1, machine.size.x / 10);

        planes[4].localPosition = new Vector3(0, machine.size.z / 2, -machine.size.x / 2);
        planes[4].localScale = new Vector3(machine.size.y / 10, 1, machine.size.z / 10);

        //有3轴缩放的原因：如果仅2轴缩放的话。和旋转结合后貌似导致3轴缩放
        float factor = 360.0f / (machine.size.x + machine.size.y + machine.size.z);
        modelRoot.parent.localScale = new Vector3(factor, factor, factor);

        modelController.SetCamera(0);
    }

    /// <summary>
    /// A null or empty string hides the info's parent container.
    /// </summary>
    public void ShowPrintInfo(string str)
    {
        printInfo.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(str));
        printInfo.text = str;
    }

    /// <summary>
    /// Works whether or not a load is running, and always clears the layers so the next load starts
    /// empty.
    /// </summary>
    public void QuitSlice()
    {
        //中断读取
        if(loadGCode!=null)
        {
            StopCoroutine(loadGCode);
            // A stopped coroutine is not disposed by the engine, so the loader's file is closed here.
            ((IDisposable)loadGCodeRoutine).Dispose();
            loadGCode = null;
        }
        ShowPrintInfo(null);
        sliceRoot.SetActive(false);
        modelRoot.gameObject.SetActive(true);
        gcodeRenderer.layers.Clear();
    }
    
    /// <summary>
    /// A cancelled dialog gives no path, and OpenFile then does nothing.
    /// </summary>
    public void OnClickOpen()
    {
        SetTips(10094, 10095);

        string file = TinyFileDialogs.OpenFileDialog("Open STL File", Application.dataPath + "/", new string[] { "*.stl" }, "STL Files", false);

        OpenFile(file);
        
    }

    /// <summary>
    /// Unlike OnDragFiles, an exception from opening or parsing here is not caught and reaches the
    /// caller.
    /// </summary>
    void OpenFile(string file)
    {
        Debug.Log("OpenFile " + file);
        if (!string.IsNullOrEmpty(file))
        {
            StlFile f = null;
            using (FileStream fs = File.OpenRead(file))
            {
                f = StlFile.Load(fs);
            }
            LoadStl(f);
        }
    }

    /// <summary>
    /// A coroutine: it must run under StartCoroutine, and it hands the downloaded bytes to callback
    /// once the request completes.
    /// </summary>
    IEnumerator WebLoadFile(string url, Action<byte[]> callback)
    {
        UnityWebRequest www = UnityWebRequest.Get(url);
        yield return www.SendWebRequest();
        callback.Invoke(www.downloadHandler.data);
    }

    /// <summary>
    /// Bound is the model's extent with x and y centred on the origin and z running from 0 up.
    /// Offset moves the file's own coordinates into that frame. For min (10,20,5) and max
    /// (30,60,25), Bound runs from (-10,-20,0) to (10,20,20) and Offset is (-20,-40,-5).
    /// </summary>
    void LoadStl(StlFile stlFile)
    {
        try {
            QuitSlice();

            if (stlFile != null)
            {
                var bounds = StlUtil.GetBounds(stlFile);

                var modelObj = new GameObject(stlFile.SolidName);
                modelObj.transform.SetParent(modelRoot, false);
                var stlModel = modelObj.AddComponent<StlModel>();
                stlModel.StlFile = stlFile;
                stlModel.Bound = new Bounds { min = -bounds.size / 2 + new Vector3(0, 0, bounds.size.z / 2), max = bounds.size / 2 + new Vector3(0, 0, bounds.size.z / 2) };
                stlModel.Offset = stlModel.Bound.center - bounds.center;

                slicePanel.OpenFile(stlModel);
                // Each mesh from ToMesh becomes a prefab child, and a MeshCollider, if present,
                // gets the same mesh so the model can be hit by clicks.
                foreach (var mesh in StlUtil.ToMesh(stlFile, stlModel.Offset))
                {
                    MeshFilter m = Instantiate<MeshFilter>(modelPrefab, modelObj.transform);
                    m.mesh = mesh;
                    MeshCollider mc = m.GetComponent <MeshCollider>();
                    if (mc != null)
                    {
                        mc.sharedMesh = mesh;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }
    
    public void OnClickSlice(bool value)
    {
        SetTips(10105, 10106);
        printPanel.SetActive(value);
    }

    /// <summary>
    /// The mode number passed to Show is 0 here and 1 for custom; both report back through
    /// OnSliceComplete.
    /// </summary>
    public void OnClickSliceOneKey()
    {
        SetTips(10105, 10003);
        slicePanel.Show(0, OnSliceComplete);
    }

    public void OnClickSliceCustom()
    {
        SetTips(10105, 10002);
        slicePanel.Show(1, OnSliceComplete);
    }

    /// <summary>
    /// The model leaves the slice panel's list before its object is destroyed, and the selection is
    /// cleared. With nothing selected, only a different tip is shown.
    /// </summary>
    public void OnClickDelete()
    {
        if (StlModel.Selected != null)
        {
            SetTips(10102, 10103);
            slicePanel.StlModels.Remove(StlModel.Selected);
            Destroy(StlModel.Selected.gameObject);
            StlModel.Selected = null;
        }
        else
        {
            SetTips(10102, 10104);
        }
    }

    /// <summary>
    /// With no models, only the tip changes. An extension is appended only when the name has none.
    /// All models, with their transforms applied, merge into one solid, and any failure shows the
    /// failure tip.
    /// </summary>
    public void OnClickSave()
    {
        SetTips(10098, 10099);
        
        if (slicePanel.StlModels != null && slicePanel.StlModels.Count > 0)
        {
            string file = TinyFileDialogs.SaveFileDialog("Save STL File", "", new string[] { "*.stl" }, "Stl File");
            if (string.IsNullOrEmpty(file))
                return;
            if (string.IsNullOrEmpty(Path.GetExtension(file)))
                file += ".stl";

            try
            {
                StlFile stlFile = StlUtil.Merge(slicePanel.StlModels.Select(s => s.ApplyTransform()), "model");
                using (var f = File.Create(file))
                {
                    stlFile.Save(f, false);
                }
                SetTips(10098, 10100);
            }
            catch
            {
                SetTips(10098, 10101);
            }
        }
    }

    /// <summary>
    /// Index 0 selects zh-cn and every other index en-us. This culture governs parsing that uses
    /// the current culture, such as DoubleSettingItem's number edits.
    /// </summary>
    public void OnSelectLanguage(int index)
    {
        Language.Current = index;
        if (index == 0)
        {
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("zh-cn");
        }
        else
        {
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-us");
        }
    }

	/// <summary>
	/// A missing output file is ignored. The renderer offset is the negated layer offset in x: for
	/// a 200×200 bed, (100,-100,0).
	/// </summary>
	private void OnSliceComplete(string gcodefile)
	{
        if (File.Exists(gcodefile))
        {
            modelPanel.Hide();
            sliceRoot.SetActive(true);
            modelRoot.gameObject.SetActive(false);
            StlModel.Selected = null;

            var offset = ConfigureData.Instance.GetLayerModelOffset();
            gcodeRenderer.modelOffset = new Vector3(-offset.x, offset.y, 0);

            loadGCode = StartCoroutine(loadGCodeRoutine = LoadGCode(gcodefile));
        }
    }

    /// <summary>
    /// Every three layers the slider is refreshed and one frame yields, so partial results appear
    /// while loading. The maximum is count+0.5, so flooring the value at the maximum gives count.
    /// With 7 layers, updates happen at 3 and 6, and the block after the loop handles 7. Disposing
    /// the iterator on abort closes the file through the using block.
    /// </summary>
    IEnumerator LoadGCode(string gcodefile)
    {
        gcodeRenderer.layers.Clear();

        //读取GCode，展示图形界面
        using (var file = File.OpenText(gcodefile))
        {
            int count = 0;
            foreach (var layer in GCodeFile.Load(file))
            {
                gcodeRenderer.layers.Add(layer);

                if (++count == 3)
                {
                    count = 0;
                    layerSlider.maxValue = gcodeRenderer.layers.Count + 0.5f;
                    layerSlider.minValue = 0;
                    layerSlider.value = layerSlider.maxValue;
                    layerCountInfo.text = gcodeRenderer.layers.Count.ToString();
                    yield return null;
                }
            }
        }
        layerSlider.maxValue = gcodeRenderer.layers.Count + 0.5f;
        layerSlider.minValue = 0;
        layerSlider.value = layerSlider.maxValue;
        layerCountInfo.text = gcodeRenderer.layers.Count.ToString();
        loadGCode = null;
    }

    public void OnSingleMuilteChanged(bool value)
    {
        OnLayerSliderChanged(layerSlider.value);
    }

    /// <summary>
    /// In single mode the minimum and maximum are equal, so one layer shows; otherwise layers from
    /// 0 up show. A value of 4.7 gives layer 4 alone, or layers 0 to 4.
    /// </summary>
    void OnLayerSliderChanged(float value)
    {
        if(singleToggle.isOn)
        {
            gcodeRenderer.MinDisplayLayer = Mathf.FloorToInt(value);
        }
        else
        {
            gcodeRenderer.MinDisplayLayer = 0;
        }
        gcodeRenderer.MaxDisplayLayer = Mathf.FloorToInt(value);
    }

    void Update()
    {
        
    }
}
