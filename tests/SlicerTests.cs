using System;
using System.IO;
using System.Linq;
using IxMilia.Stl;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs the program from the host on typed lines, as a user does.
public class SlicerTests
{
    const string Choose = "click Std220 ABS", Open = "call App.OnClickOpen", Pick = "mouse 600 350", Fast = "click btuStartSlice_Fast";
    /// <summary>
    /// GCode is the fixed path that every slicing test reads back after its run, so a slice from an
    /// earlier test can still be there.
    /// </summary>
    static readonly string Cube = Path.Combine(AppContext.BaseDirectory, "cube.stl"), GCode = Path.Combine(Path.GetTempPath(), "tmpGCode.gcode");

    static string Run(params string[] lines)
    {
        // Selected is static and outlives a run, so it is cleared before each one; otherwise a
        // pick from the last test would carry over.
        StlModel.Selected = null;
        Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
        var output = new StringWriter();
        Console.SetOut(output);
        Host.Main();
        return output.ToString();
    }

    static App App => App.Instance;
    static string NewPath() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Bounds of model i with its own position, turn and scale applied, as it lies in the scene.
    /// </summary>
    static Bounds Placed(int i) => StlUtil.GetBounds(App.slicePanel.StlModels[i].ApplyTransform());

    // A 10 x 20 x 30 box as ASCII STL, with its corner at the origin.
    static string Box()
    {
        var file = new StlFile { SolidName = "box" };
        // The bits of i give the corner: bit 2 is x, bit 1 is y and bit 0 is z. For example 6 =
        // 110 in binary gives (1, 1, 0).
        StlVertex V(int i) => new StlVertex(i >> 2 & 1, i >> 1 & 1, i & 1);
        // Each group of four is one face's corners in order. The face is split into (f0, f1, f2)
        // and (f0, f2, f3), so the six faces make 12 triangles, all with a zero normal.
        foreach (var f in new[] { 0, 1, 3, 2, 4, 6, 7, 5, 0, 4, 5, 1, 2, 3, 7, 6, 0, 2, 6, 4, 1, 5, 7, 3 }.Chunk(4))
        {
            file.Triangles.Add(new StlTriangle(default, V(f[0]), V(f[1]), V(f[2])));
            file.Triangles.Add(new StlTriangle(default, V(f[0]), V(f[2]), V(f[3])));
        }
        var path = NewPath() + ".stl";
        // The third vector given to CreateMatrix is (10, 20, 30), which stretches the unit cube
        // into the 10 x 20 x 30 box. The box is saved as ASCII.
        using (var s = File.Create(path)) StlUtil.Transform(file, default, StlUtil.CreateMatrix(default, default, new Vector3(10, 20, 30))).Save(s, true);
        return path;
    }

    [Fact]
    public void StartListsEveryPairAndTheChoiceSetsBedImageAndProfile()
    {
        // Picks a machine, reopens the chooser, picks again, then reopens it and cancels. The
        // choice must stay Std220 ABS and the panel must close.
        var output = Run(Choose, "click machineImage", "click Std220 ABS", "click machineImage", "click btnCancel", "click OnClickURL");
        Assert.Contains("Mini120 PLA/machine: 迷你 120", output);
        Assert.Contains("Std220 PLA/material: PLA", output);
        Assert.Contains("Std220 ABS/material: ABS", output);
        Assert.Equal(("Std220", "ABS"), (ConfigureData.Instance.CurrentMachine.name, ConfigureData.Instance.CurrentMaterial.m_ID));
        Assert.Equal("std220", App.machineImage.texture.name);
        Assert.Equal(22f, App.planes[0].localScale.x);
        Assert.Equal(240.0, App.slicePanel.profile.GetProfileMap()["material_print_temperature"].Value);
        // Choosing twice must still leave exactly one layer_height object in the scene.
        Assert.Single(GameObject.All, g => g.name == "layer_height");
        Assert.False(App.machinePanel.gameObject.activeSelf);
        Assert.Contains("open http://www.printer-home.example", output);
    }

    [Fact]
    public void LanguageSwitchRelabelsEveryShownLabel()
    {
        var output = Run(Choose, "call App.OnClickSliceCustom", "click machineImage", "call App.OnSelectLanguage 1", "call App.OnSelectLanguage 0");
        // The text starts at the first English machine label, so the Chinese labels asserted in it
        // can only come from switching back with OnSelectLanguage 0.
        var english = output.Substring(output.IndexOf("Std220 ABS/machine: Standard 220"));
        Assert.Contains("langTitle: Choose printer", output);
        Assert.Contains("layer_height/label: Layer height", output);
        Assert.Contains("Std220 ABS/machine: 标准 220", english);
        Assert.Contains("layer_height/label: 层高", english);
    }

    [Fact]
    public void OpenedModelLiesCentredOnTheBed()
    {
        // Cube answers the first Open. The empty line cancels the second Open, so exactly one
        // model is loaded.
        Run(Choose, Open, Cube, Open, "");
        Assert.Single(App.slicePanel.StlModels);
        Assert.Equal((new Vector3(-10, -10, 0), new Vector3(10, 10, 20)), (Placed(0).min, Placed(0).max));
    }

    [Fact]
    public void DroppedStlFilesLoadAndOthersAreIgnored()
    {
        // GetTempFileName gives a .tmp file, which the drop must skip. Only the box loads,
        // unturned at 10 x 20 x 30.
        var text = Path.GetTempFileName();
        Run(Choose, $"drop {Box()} {text}");
        Assert.Single(App.slicePanel.StlModels);
        Assert.Equal(new Vector3(10, 20, 30), Placed(0).size);
    }

    [Fact]
    public void PickingOpensThePanelAndLayFlatTurnsTheClickedFaceOntoTheBed()
    {
        // The first run clicks near the corner, off the model, so nothing is selected and the
        // model panel stays closed.
        Run(Choose, $"drop {Box()}", Pick, "mouse 5 5");
        Assert.Null(StlModel.Selected);
        Assert.False(App.modelPanel.gameObject.activeSelf);
        Run(Choose, $"drop {Box()}", Pick, "click layFlat", Pick);
        Assert.True(App.modelPanel.gameObject.activeSelf);
        Assert.Equal(App.slicePanel.StlModels[0], StlModel.Selected);
        Assert.Equal(0, Placed(0).min.z, 3);
        // A height of 20, where the box was dropped at 30, shows that lay flat turned it onto
        // another face.
        Assert.Equal(20, Placed(0).size.z, 1);
    }

    [Fact]
    public void ModelPanelMovesAndTurnsThePickedModelWhichStillRestsOnTheBed()
    {
        Run(Choose, Open, Cube, Pick, "set posX 30", "set rotX 45", "set scale 2");
        // Scale 2 makes the 20 cube 40 on a side. Turned 45 degrees about x, its height is the
        // diagonal of a 40 square, 40 * 1.414, about 56.57. A min z of 0 shows it was set back
        // onto the bed.
        Assert.Equal(MathF.Sqrt(2) * 40, Placed(0).size.z, 3);
        Assert.Equal(0, Placed(0).min.z, 3);
        Assert.Equal(30, Placed(0).center.x, 3);
    }

    [Fact]
    public void DeleteRemovesThePickedModelAndTellsWhenNoneIsPicked()
    {
        // The first delete removes the picked model. The second finds nothing picked, so its
        // message must be the last line printed.
        var output = Run(Choose, Open, Cube, Pick, "call App.OnClickDelete", "call App.OnClickDelete");
        Assert.Empty(App.slicePanel.StlModels);
        Assert.DoesNotContain(GameObject.All, g => g.GetComponent<StlModel>() != null);
        Assert.Contains("langContent: 模型已删除", output);
        Assert.EndsWith("langContent: 请先选择一个模型\n", output);
    }

    [Fact]
    public void SaveWritesEveryModelAsPlacedInOneBinaryStl()
    {
        var path = NewPath();
        Run(Choose, Open, Cube, $"drop {Box()}", "call App.OnClickSave", path);
        var bytes = File.ReadAllBytes(path + ".stl");
        var saved = StlFile.Load(new MemoryStream(bytes));
        // The file is an 80-byte header, a 4-byte count and 50 bytes per triangle: 84 + 24 * 50 =
        // 1284 bytes. The 24 triangles are 12 from the cube and 12 from the box.
        Assert.Equal((84 + 24 * 50, 24), (bytes.Length, saved.Triangles.Count));
        // The cube spans -10..10 in x and y and 0..20 in z. The box, 30 tall, lifts the top of the
        // union to 30.
        Assert.Equal((new Vector3(-10, -10, 0), new Vector3(10, 10, 30)), (StlUtil.GetBounds(saved).min, StlUtil.GetBounds(saved).max));
    }

    [Fact]
    public void PresetSliceShowsProgressInfoAndPreviewWithThePresetsLayers()
    {
        // The Fast preset must write a layer height of 0.3 into the G-code. The second run, with
        // Optimal, must write 0.1.
        var output = Run(Choose, Open, Cube, "click OnClickSlice", "click OnClickSliceOneKey", Fast);
        Assert.Contains("Layer height: 0.3", File.ReadAllText(GCode));
        Assert.Contains("slicePanel/txtProgress: 完成", output);
        Assert.Contains("langContent: 切片完成", output);
        Assert.Matches(@"printInfo: Print time \(hr\|min\|s\): 0h \d+m \d+s; Filament \(mm\^3\): \d+", output);
        Assert.Equal(1f, App.slicePanel.sliderProgress.value);
        Assert.True(App.sliceRoot.activeSelf);
        Run(Choose, Open, Cube, "click OnClickSlice", "click OnClickSliceOneKey", "click btuStartSlice_Optimal");
        Assert.Contains("Layer height: 0.1", File.ReadAllText(GCode));
    }

    [Fact]
    public void CustomSliceUsesTheEditedSettingsAndPrintsTheModelWhereItIsShown()
    {
        var output = Run(Choose, Open, Cube, Pick, "set posX 30", "call App.OnClickSliceCustom", "set layer_height 0.25", "set infill_sparse_density 0",
            "click support_enable", "set adhesion_type Raft", "click btuStartSlice_Custom");
        var gcode = File.ReadAllText(GCode);
        Assert.Contains("Layer height: 0.25", gcode);
        Assert.DoesNotContain(";TYPE:FILL", gcode);
        Assert.Contains(";TYPE:SUPPORT-INTERFACE", gcode);
        // Splitting on the layer marker gives one more part than there are markers, hence the - 1.
        Assert.Contains("layerCountInfo: " + (gcode.Split(";LAYER:").Length - 1) + "\n", output);
        var walls = GCodeFile.Load(File.OpenText(GCode)).Last().Where(p => p.Type == GCodeFile.PathType.Wall_Outer).SelectMany(p => p.Points).ToList();
        // The outer walls of the last layer must centre on x = 140. That is half of the 220 bed
        // plus the 30 set in posX, so the print follows where the model is shown.
        Assert.Equal(140, (walls.Min(p => p.X) + walls.Max(p => p.X)) / 2, 0);
    }

    [Fact]
    public void SliceEndsWithoutTheEngineOutsideThePrintVolumeAndFailsWithNoModel()
    {
        // The file is deleted first, so its absence after the run proves that no slice was
        // written.
        File.Delete(GCode);
        // Scale 20 makes the 20 cube 400 across, well beyond a 220 bed.
        Assert.Contains("langContent: 模型超出打印范围", Run(Choose, Open, Cube, Pick, "set scale 20", "call App.OnClickSliceOneKey", Fast));
        Assert.False(File.Exists(GCode));
        Assert.Contains("langContent: 切片失败", Run(Choose, "call App.OnClickSliceOneKey", Fast));
    }

    [Fact]
    public void PreviewShowsLayersUpToTheSliderAndSavesTheGCode()
    {
        var path = NewPath();
        // The first save is cancelled by the empty line. The second gets a path without an
        // extension, and the G-code must land at that path plus .gcode.
        var output = Run(Choose, Open, Cube, "call App.OnClickSliceOneKey", Fast, "click btuSaveData", "", "click btuSaveData", path, "click btuSaveSD",
            "set layerSlider 5", "click singleToggle", "click QuitSlice");
        int layers = File.ReadAllText(GCode).Split(";LAYER:").Length - 1;
        Assert.Contains("layerCountInfo: " + layers + "\n", output);
        // After the slider is set to 5 and the toggle is clicked, the only active layer object
        // must be layer 5.
        Assert.Equal("layer 5", Assert.Single(GameObject.All, g => g.name.StartsWith("layer ") && g.activeSelf).name);
        Assert.False(File.Exists(path));
        Assert.Equal(File.ReadAllText(GCode), File.ReadAllText(path + ".gcode"));
        Assert.Contains("langContent: 未找到SD卡", output);
        Assert.True(App.modelRoot.gameObject.activeInHierarchy);
        Assert.False(App.sliceRoot.activeSelf);
    }

    [Fact]
    public void GCodeFileYieldsTheLastLayerJoinsSinglePointTravelsAndKnowsSupportInterfaces()
    {
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE"); // G-code's decimal point is no culture's
        // Layer 0 holds a skirt, then a travel to (5, 5) with no Z that opens the
        // support-interface path. Layer 1 moves to Z 0.6 and then draws without a Z.
        var gcode = ";LAYER:0\n;TYPE:SKIRT\nG0 X1.0 Y1.0 Z0.3\nG1 X2.0 Y1.0\nG0 X5.0 Y5.0\n;TYPE:SUPPORT-INTERFACE\nG1 X6.0 Y5.0\n;LAYER:1\n;TYPE:FILL\nG0 X1.0 Y1.0 Z0.6\nG1 X2.0 Y2.0\n";
        var layers = GCodeFile.Load(new StreamReader(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(gcode)))).Select(l => l.ToList()).ToList();
        Assert.Equal(2, layers.Count);
        Assert.Equal(new[] { GCodeFile.PathType.Skirt, GCodeFile.PathType.Support }, layers[0].Select(p => p.Type));
        // The travel's point starts the next path and keeps the last Z of 0.3.
        Assert.Equal(new System.Numerics.Vector3(5, 5, 0.3f), layers[0][1].Points[0]);
        Assert.Equal(0.6f, Assert.Single(layers[1]).Points[1].Z);
    }
}
