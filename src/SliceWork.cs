/*
 * Slices as a coroutine. The models' files are each placed by their matrix and merged. The result
 * is checked against the printable box and saved as a temporary STL file. Then the external engine
 * is started with the parameter string and G-code path given earlier through the two setters.
 * Engine lines are queued by a reader thread and drained once per frame, turning progress lines
 * into UpdateProgressValue and print-time and filament lines into one signal_SendPrintInfo text.
 * SliceOver closes a run with 3 when the models leave the box, otherwise with the engine's exit
 * code.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using IxMilia.Stl;
using UnityEngine;

/// <summary>
/// Runs CuraEngine on the models as they lie on the bed. The coroutine polls the engine, so every
/// event is raised on the main thread.
/// </summary>
public class SliceWork
{
    const string Definitions = "/usr/share/cura/resources/definitions/fdmprinter.def.json";

    /// <summary>Each model's file, with the matrix that places it on the bed.</summary>
    public Dictionary<StlFile, Matrix4x4> StlFiles = new Dictionary<StlFile, Matrix4x4>();

    public event Action<int, int, int> UpdateProgressValue;
    public event Action<int> SliceOver;
    public event Action<string> signal_SendPrintInfo;

    string gcodeFile;
    string param;

    public void SetGCodeFilePath(string path)
    {
        gcodeFile = path;
    }

    public void SetParamString(string param)
    {
        this.param = param;
    }

    public IEnumerator slot_StartSlice()
    {
        // A file is centred as when it was loaded, then moved, turned and scaled by its matrix.
        var stl = StlUtil.Merge(StlFiles.Select(p =>
        {
            // The bounds are taken from the file as loaded, before any matrix.
            var b = StlUtil.GetBounds(p.Key);
            // The offset centres x and y and sets the lowest z to 0: bounds x from 10 to 30 have
            // centre 20, so x spans -10 to 10 before the matrix places it.
            return StlUtil.Transform(p.Key, new Vector3(-b.center.x, -b.center.y, -b.min.z), p.Value);
        }), "model");

        Bounds bounds = StlUtil.GetBounds(stl), print = ConfigureData.Instance.GetPrintBound();
        // A single coordinate past the box on any axis, below or above, rejects the whole merged
        // model.
        if (bounds.min.x < print.min.x || bounds.min.y < print.min.y || bounds.min.z < print.min.z ||
            bounds.max.x > print.max.x || bounds.max.y > print.max.y || bounds.max.z > print.max.z)
        {
            SliceOver?.Invoke(3);
            yield break;
        }

        string stlFile = ConfigureData.Instance.GetTmpSTLFilePath();
        using (var f = File.Create(stlFile))
        {
            stl.Save(f, true);
        }

        var lines = new ConcurrentQueue<string>();
        var engine = new Process
        {
            StartInfo = new ProcessStartInfo("CuraEngine", $"slice -v -p -j \"{Definitions}\" {param} -l \"{stlFile}\" -o \"{gcodeFile}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            }
        };
        // Only error-stream lines are queued; the handler runs on a reader thread, hence the
        // concurrent queue.
        engine.ErrorDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
        engine.Start();
        engine.BeginErrorReadLine();
        engine.BeginOutputReadLine();

        // A line such as "Progress:inset:3:10" yields stage "inset" with 3 and 10.
        var progress = new Regex(@"^Progress:([^:]+):(\d+):(\d+)");
        var stages = new List<string>();
        var info = new List<string>();
        void Read()
        {
            while (lines.TryDequeue(out var line))
            {
                var m = progress.Match(line);
                if (m.Success)
                {
                    if (!stages.Contains(m.Groups[1].Value))
                    {
                        stages.Add(m.Groups[1].Value);
                    }
                    // A stage's index is the order in which its name first appeared, so the first
                    // stage seen is 0.
                    UpdateProgressValue?.Invoke(stages.IndexOf(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
                }
                else if (line.StartsWith("Print time (hr|min|s):") || line.StartsWith("Filament (mm^3):"))
                {
                    info.Add(line);
                }
            }
        }

        // Lines are drained and one frame is yielded until the process ends, letting the host keep
        // running frames meanwhile.
        while (!engine.HasExited)
        {
            Read();
            yield return null;
        }
        // The wait without a timeout also lets the redirected streams reach their end, so the last
        // Read sees every line.
        engine.WaitForExit();
        Read();
        if (info.Count > 0)
        {
            // Collected lines are joined with "; " and sent only if any were found.
            signal_SendPrintInfo?.Invoke(string.Join("; ", info));
        }
        SliceOver?.Invoke(engine.ExitCode);
    }
}
