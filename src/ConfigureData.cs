/*
 * Process-wide singleton holding the machine list and material table, parsed once from the
 * Configure/basic XML resource, plus the current machine and material. The Save and Revoke pairs
 * snapshot and restore that selection. The geometry helpers derive bounds and offsets from
 * CurrentMachine.size, with x and y centred on the origin and z from 0. They need a selected
 * machine, because CurrentMachine starts null and reading its size then throws.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

class ConfigureData
{
    /// <summary>
    /// Built on first use of the class, so any XML or parse error surfaces at that first access.
    /// </summary>
    public static readonly ConfigureData Instance = new ConfigureData();

    private Machine m_LastMachine;
    private MaterialTemperature m_LastMaterial;
    private Vector2 m_ModelCenter;

    /// <summary>
    /// Fixed names in the temp folder: every call returns the same path, and each write replaces
    /// the previous file.
    /// </summary>
    public string GetTmpSTLFilePath()
    {
        return Path.Combine(Path.GetTempPath(), "tmpSTL.stl");
    }

    public string GetTmpGcodeFilePath()
    {
        return Path.Combine(Path.GetTempPath(), "tmpGCode.gcode");
    }

    public void SaveMachine()
    {
        m_LastMachine = CurrentMachine;
    }

    public void RevokeMachine()
    {
        CurrentMachine = m_LastMachine;
    }

    public void SetMachineType(Machine printer)
    {
        CurrentMachine = printer;
    }

    public void SetModelPos(double fPosX, double fPosY)
    {
        m_ModelCenter = new Vector2((float)fPosX, (float)fPosY);
    }
    
    /// <summary>
    /// Negative half the bed: (-100,-100) for a 200×200 bed.
    /// </summary>
    public Vector2 GetLayerModelOffset()
    {
        return new Vector2(-CurrentMachine.size.x / 2, -CurrentMachine.size.y / 2);
    }

    /// <summary>
    /// Moves the stored centre from origin-centred to corner-origin coordinates. A centre of
    /// (10,-5) on a 200×200 bed gives (110,95).
    /// </summary>
    public void GetPrintPos(ref double fPosX, ref double fPosY)
    {
        //原始建模的坐标系

        fPosX = m_ModelCenter.x + CurrentMachine.size.x / 2.0;
        fPosY = m_ModelCenter.y + CurrentMachine.size.y / 2.0;
    }

    /// <summary>
    /// x and y span ± half the bed; z spans 0 to the machine height.
    /// </summary>
    public Bounds GetPrintBound()
    {
        return new Bounds { max = new Vector3(CurrentMachine.size.x / 2, CurrentMachine.size.y / 2, CurrentMachine.size.z), 
                            min = new Vector3(-CurrentMachine.size.x / 2, -CurrentMachine.size.y / 2, 0) };
    }

    public Machine GetLastMachineType()
    {
        return m_LastMachine;
    }

    /// <summary>
    /// Equals 50 divided by the largest axis. For 200,200,180 the largest ratio is 4, so the result
    /// is 0.25.
    /// </summary>
    public double GetReviseFactor()
    {
        const double fDefaultValue = 50.0;

        double fMaxValue = CurrentMachine.size.x / fDefaultValue;
        fMaxValue = Math.Max(CurrentMachine.size.y / fDefaultValue, fMaxValue);
        fMaxValue = Math.Max(CurrentMachine.size.z / fDefaultValue, fMaxValue);

        return 1 / fMaxValue;
    }

    public void SaveMaterial()
    {
        m_LastMaterial = CurrentMaterial;
    }

    public void RevokeMaterial()
    {
        CurrentMaterial = m_LastMaterial;
    }

    /// <summary>
    /// An unknown id leaves CurrentMaterial unchanged without any signal.
    /// </summary>
    public void SetMaterialID(string materialID)
    {
        if(m_mapMaterialTemperature.ContainsKey(materialID))
        {
            CurrentMaterial = m_mapMaterialTemperature[materialID];
        }
    }

    public MaterialTemperature GetMaterialTemperature(string materialID)
    {
        if (m_mapMaterialTemperature.ContainsKey(materialID))
        {
            return m_mapMaterialTemperature[materialID];
        }

        return null;
    }

    /// <summary>
    /// Keeps file order, including any duplicate machines.
    /// </summary>
    List<Machine> m_listMachine = new List<Machine>();    //机型所有尺寸数据
    
    /// <summary>
    /// Keyed by the ID attribute; a repeated ID replaces the earlier entry.
    /// </summary>
    Dictionary<string, MaterialTemperature> m_mapMaterialTemperature = new Dictionary<string, MaterialTemperature>(); //机型对应的温度

    private ConfigureData()
    {
        CurrentMachine = null;

        // Placeholder holding only an id and no profile until SetMaterialID finds a real entry.
        CurrentMaterial = new MaterialTemperature { m_ID = "PLA" };

        m_ModelCenter = new Vector2(0, 0);

        m_LastMachine = CurrentMachine;
        m_LastMaterial = CurrentMaterial;

        LoadBasicMap();
    }

    private bool LoadBasicMap()
    {
        m_listMachine.Clear();
        m_mapMaterialTemperature.Clear();

        // Missing elements or attributes throw here. float.Parse and int.Parse use the culture
        // current at first access, and a repeated SliceParam name makes ToDictionary throw.
        XDocument doc = XDocument.Parse(Resources.Load<TextAsset>("Configure/basic").text);
        var machinesNode = doc.Root.Element("Machines");
        foreach (var machineNode in machinesNode.Elements("Machine"))
        {
            var size = machineNode.Element("Size").Value.Split(',').Select(i => float.Parse(i)).ToArray();
            m_listMachine.Add(new Machine {
                name = machineNode.Attribute("Name").Value,
                nameid = int.Parse(machineNode.Element("Name").Value),
                icon = machineNode.Element("Icon").Value,
                size = new Vector3(size[0], size[1], size[2]),
                materials = machineNode.Element("Materials").Value.Split(','),
                profile = machineNode.Elements("SliceParam").ToDictionary(i=>i.Attribute("Name").Value, i=>i.Value)
            });
        }

        var materialsNode = doc.Root.Element("MaterialTemperature");
        foreach (var materialNode in materialsNode.Elements("Material"))
        {
            string materialId = materialNode.Attribute("ID").Value;
            m_mapMaterialTemperature[materialId] = new MaterialTemperature()
            {
                m_ID = materialId,
                m_Name = int.Parse(materialNode.Attribute("Name").Value),
                m_Icon = materialNode.Attribute("Icon").Value,
                profile = materialNode.Elements("SliceParam").ToDictionary(i => i.Attribute("Name").Value, i => i.Value)
            };
        }
        
        return true;
    }
    
    /// <summary>
    /// Returns the live list; callers enumerate it directly.
    /// </summary>
    public IEnumerable<Machine> GetMachines()
    {
        return m_listMachine;
    }
    
    public Machine CurrentMachine { get; set; }

    public MaterialTemperature CurrentMaterial { get; set; }
}
