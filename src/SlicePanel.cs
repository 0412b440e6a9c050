/*
 * A Unity panel that gathers the loaded STL models, builds a slicing command string from a preset
 * or custom profile overlaid with the current material and machine settings, and runs the
 * SliceWork job as a coroutine on App.Instance. Awake connects SliceWork's progress, completion
 * and print-info events to this panel and wires the mode toggles and the four start buttons. When
 * SliceOver reports 0, the save buttons are enabled and the temporary G-code path is passed to the
 * callback given to Show. SaveData and SaveSDCard then copy that temporary file to a chosen path
 * or to a detected card.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public class SlicePanel : MonoBehaviour
{
    #region Unity view

    public GameObject oneKeyPrint;
    public GameObject customPrint;
    public Transform customPrintContent;

    public Toggle togOneKey;
    public Toggle togCustom;

    public Button btuStartSlice_Fast;
    public Button btuStartSlice_Standard;
    public Button btuStartSlice_Optimal;
    public Button btuStartSlice_Custom;
    public Button btuSaveData;
    public Button btuSaveSD;

    public Language txtProgress;
    public Slider sliderProgress;

    public Language groupTitle;
    public PropertyWidget propertyWidget;

    #endregion

    #region Private Member

    private Dictionary<string, string> m_mapParamDescription;

    #endregion

    /// <summary>
    /// Shared between the custom editors and StartSlice: InitCustomEditors hands its PropertyItems
    /// to widgets, and a Custom slice reuses whatever values they now hold.
    /// </summary>
    public SliceProfile profile = new SliceProfile();
    private SliceWork m_pSliceWork = new SliceWork();
    public List<StlModel> StlModels = new List<StlModel>();

    Thread m_SliceThread;
    /// <summary>
    /// 切片临时gcode文件路径
    /// </summary>
    string m_strTmpGCodeFile;
    string m_strPrintInfo;

    Action<string> onSliceComplete;
    private void Awake()
    {
        // The same temporary path is handed to SliceWork as its output and later read by both save
        // methods, so they copy exactly what the last slice wrote.
        m_strTmpGCodeFile = ConfigureData.Instance.GetTmpGcodeFilePath();
        m_pSliceWork.SetGCodeFilePath(m_strTmpGCodeFile);
        InitConnections();
        
        oneKeyPrint.SetActive(true);
        customPrint.SetActive(false);
        togOneKey.isOn = true;
        togCustom.isOn = false;

        // Saving stays disabled until a slice finishes with result 0.
        btuSaveData.interactable = false;
        btuSaveSD.interactable = false;
        sliderProgress.value = 0f;

        togOneKey.onValueChanged.AddListener(OnModeChanged);
        togCustom.onValueChanged.AddListener(OnModeChanged);

        btuStartSlice_Fast.onClick.AddListener(() => { StartSlice(SliceMode.Fast); });
        btuStartSlice_Standard.onClick.AddListener(() => { StartSlice(SliceMode.Standard); });
        btuStartSlice_Optimal.onClick.AddListener(() => { StartSlice(SliceMode.Optimal); });
        btuStartSlice_Custom.onClick.AddListener(() => { StartSlice(SliceMode.Custom); });
    }

    public void OpenFile(StlModel stl)
    {
        StlModels.Add(stl);
    }

    private void OnModeChanged(bool arg0)
    {
        oneKeyPrint.SetActive(togOneKey.isOn);
        customPrint.SetActive(togCustom.isOn);
    }

    public void Show(int index, Action<string> onSliceComplete)
    {
        this.gameObject.SetActive(true);

        // Index 0 selects one-key mode and 1 selects custom mode; any other value leaves the
        // toggles unchanged. Changing isOn fires OnModeChanged, which swaps the visible
        // sub-panels.
        switch (index)
        {
            case 0:
                togOneKey.isOn = true;
                togCustom.isOn = false;
                break;
            case 1:
                togOneKey.isOn = false;
                togCustom.isOn = true;
                break;
        }
        // Store the callback before any slice completes, because OnSliceComplete calls it without
        // a null check on success.
        this.onSliceComplete = onSliceComplete;
    }
    public void Hide()
    {
        this.gameObject.SetActive(false);
    }

    //slice complete
    private void OnSliceComplete(int ret)
    {
        Debug.Log("SliceComplete ret="+ret);
        // 0 is success and 3 has its own message; every other code falls into the generic branch.
        if (ret == 0)
        {
            App.Instance.SetTips(10105, 10111);

            btuSaveData.interactable = true;
            btuSaveSD.interactable = true;
            sliderProgress.value = 1f;
            this.txtProgress.Id = 3;
            //switch model
            onSliceComplete(m_strTmpGCodeFile);
        }
        else if (ret == 3)
        {
            this.txtProgress.Id = 10132;
            App.Instance.SetTips(10105, 10132);
        }
        else
        {
            this.txtProgress.Id = 10070;
            App.Instance.SetTips(10105, 10070);
        }
    }

    //display sliceWork message
    void slot_ReceivePrintInfo(string str)
    {
        App.Instance.ShowPrintInfo(str);
    }

    /// <summary>
    /// 前往自定义设置
    /// </summary>
    void slot_Reset()
    {
        InitCustomEditors();
    }

    int GetSupportAreaIndex(string strSupportArea)
    {
        // "Everywhere" maps to 0 and "None" to 2; any other string, including null, maps to 1.
        if (strSupportArea == "Everywhere")
        {
            return 0;
        }
        else if (strSupportArea == "None")
        {
            return 2;
        }
        else
        {
            return 1;
        }
    }
    int GetAdhesionIndex(string strAdhesion)
    {
        // "Brim" maps to 0 and "Raft" to 1; anything else maps to 2.
        if (strAdhesion == "Brim")
        {
            return 0;
        }
        else if (strAdhesion == "Raft")
        {
            return 1;
        }
        else
        {
            return 2;
        }
    }
    #region 初始化、更新相关

    /// <summary>
    /// 设置参数的连接
    /// </summary>
    void InitConnections()
    {
        
        m_pSliceWork.UpdateProgressValue += UpdateProgressValue;
        m_pSliceWork.SliceOver += OnSliceComplete;
        m_pSliceWork.signal_SendPrintInfo += slot_ReceivePrintInfo;
    }

    /// <summary>
    /// 更新切片进度
    /// </summary>
    void UpdateProgressValue(int stage, int cur, int total)
    {
        Debug.Log(Time.frameCount+"    "+cur+"/"+total);
        // Float division gives the fraction: cur 37 of total 200 gives 0.185, so the slider shows
        // 0.185 and the text "18%", because the int cast truncates.
        float f = (float)cur / total;
        sliderProgress.value = f;
        txtProgress.Text = ((int)(f * 100)).ToString() + "%";
    }

    //初始化自定义参数列表样式
    public void InitCustomEditors()
    {
        // Order matters: the custom defaults load first, then material values, then machine
        // values, so the machine wins for any key that both set.
        profile.LoadProfile(SliceMode.Custom);
        ApplyProfile(ConfigureData.Instance.CurrentMaterial.profile);
        ApplyProfile(ConfigureData.Instance.CurrentMachine.profile);

        foreach (Transform child in customPrintContent)
        {
            // Old rows are removed before the list is rebuilt so that repeated calls do not stack
            // duplicates.
            Destroy(child.gameObject);
        }
        foreach (var pair in profile.GetProfile())
        {
            // Groups with negative keys are not shown, and items whose DisplayName is -1 are
            // hidden within visible groups.
            if (pair.Key >= 0)
            {
                var group = Instantiate(groupTitle, customPrintContent);
                group.Id = pair.Key;

                foreach (PropertyItem item in pair.Value)
                {
                    if (item.DisplayName != -1)
                    {
                        var control = Instantiate(propertyWidget, customPrintContent);
                        control.Property = item;
                    }
                }
            }
        }
    }
    #endregion

    #region 开始切片
    /// <summary>
    /// 开始切片 
    /// </summary>
    void StartSlice(SliceMode sliceMode)
    {
        m_pSliceWork.StlFiles.Clear();
        foreach (StlModel model in StlModels)
        {
            // Keyed by the StlFile object, so two models that share one StlFile yield a single
            // entry holding the last model's matrix.
            m_pSliceWork.StlFiles[model.StlFile] =
                StlUtil.CreateMatrix(model.transform.localPosition, model.transform.localEulerAngles, model.transform.localScale);
        }
        txtProgress.Id = 10069;

        // Custom mode skips the reload so values edited in the custom widgets survive into the
        // command string.
        if (sliceMode != SliceMode.Custom)
        {
            profile.LoadProfile(sliceMode);
        }

        ApplyProfile(ConfigureData.Instance.CurrentMaterial.profile);
        ApplyProfile(ConfigureData.Instance.CurrentMachine.profile);

        double x = 0;
        double y = 0;
        // The configured print position is written into the profile before the command string is
        // built, so it is part of the parameters.
        ConfigureData.Instance.GetPrintPos(ref x, ref y);
        profile.SetPrintPos(x, y);

        string param = profile.GetCommandStrings();
        m_pSliceWork.SetParamString(param);

        App.Instance.StartCoroutine(m_pSliceWork.slot_StartSlice());
    }

    void ApplyProfile(IDictionary<string, string> map)
    {
        foreach (var item in map)
        {
            string key = item.Key;
            string value = item.Value.Trim();

            // Every key in the map must exist in the profile map. Enum properties are parsed by
            // member name; others are converted to the property's type, e.g. "0.2" to a double
            // 0.2.
            IPropertyItem property = profile.GetProfileMap()[key];
            if (property.Type.IsEnum)
            {
                property.Value = Enum.Parse(property.Type, value);
            }
            else
            {
                property.Value = Convert.ChangeType(value, property.Type);
            }
            Debug.Log("PROP: " + key + "=" + value + ", " + property.Value + " (" + property.Type.Name + ")");
        }
    }
    #endregion

    #region Data Export

    public void SaveData()
    {
        if (!File.Exists(m_strTmpGCodeFile))
        {
            return;
        }

        string savePath = tinyfd.TinyFileDialogs.SaveFileDialog(
            "Save GCode",
            "",
            new[] { "*.gcode" },
            "GCode File"
        );

        if (string.IsNullOrEmpty(savePath))
        {
            return;
        }
        // The extension check ignores case: "part" becomes "part.gcode", while "part.GCODE" is
        // left unchanged.
        if (!savePath.EndsWith(".gcode", StringComparison.OrdinalIgnoreCase))
        {
            savePath = savePath + ".gcode";
        }

        // An existing file at the chosen path is overwritten.
        File.Copy(m_strTmpGCodeFile, savePath, true);
        App.Instance.SetTips(10052, 10119);
    }

    /// <summary>
    /// 保存到sd卡
    /// </summary>
    public void SaveSDCard()
    {
        // A model is required because the card file's name is taken from the first model's file
        // name.
        if (!File.Exists(m_strTmpGCodeFile) || StlModels.Count == 0)
            return;

        DriveInfo sdCard = null;
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            // The first drive with an msdos format mounted under /Volumes/ is taken as the card;
            // any later matches are ignored.
            if (drive.DriveFormat == "msdos" && drive.Name.StartsWith("/Volumes/"))
            {
                sdCard = drive;
                break;
            }
        }

        if (sdCard != null)
        {
            try
            {
                // For example, "bracket.stl" becomes "bracket.gcode" in the card's root, replacing
                // any file of that name; copy errors show a separate tip instead of propagating.
                File.Copy(m_strTmpGCodeFile, Path.Combine(sdCard.RootDirectory.FullName, Path.GetFileNameWithoutExtension(StlModels[0].StlFile.FileName) + ".gcode"), true);
                App.Instance.SetTips(10116, 10119);
            }
            catch (Exception)
            {
                App.Instance.SetTips(10116, 10118);
            }
        }
        else
        {
            App.Instance.SetTips(10116, 10117);
        }
    }
    #endregion

    string GetPrintInfo()
    {
        return m_strPrintInfo;
    }

    void ReTranslateUI()
    {
    }

}
