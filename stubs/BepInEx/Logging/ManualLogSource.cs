// Stand-in for the BepInEx 6 IL2CPP loader, written for this project: the log source.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging;

/// <summary>
/// A named log source. Each line reads "[Level: Source] message"; it goes to the console, to
/// LogOutput.log in Paths.BepInExRootPath (when that is set), to Lines and to LineLogged.
/// </summary>
public class ManualLogSource
{
    private static readonly object fileLock = new object();

    /// <summary>Every line logged so far, in order. Lock on the list itself to read it while logging goes on.</summary>
    public static readonly List<string> Lines = new List<string>();

    /// <summary>Raised with each line, after it is written.</summary>
    public static event Action<string> LineLogged;

    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogError(object data) => Write("Error", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogInfo(object data) => Write("Info", data);

    private void Write(string level, object data)
    {
        string line = $"[{level,-7}: {SourceName}] {data}";
        lock (Lines)
            Lines.Add(line);
        Console.WriteLine(line);
        string root = Paths.BepInExRootPath;
        if (root != null)
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "LogOutput.log"), line + Environment.NewLine);
            }
        }
        LineLogged?.Invoke(line);
    }
}
