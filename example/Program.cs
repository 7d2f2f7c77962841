// The start: does Unity's part for SpacePlayer's main scene (creates its objects and components, sets their inspector
// fields, registers the prefabs Resources.Load finds) and runs the engine loop, printing the log.
using System;
using System.Linq;
using GeneralBehaviour;
using SimpleFileBrowser;
using UnityEngine;

static class Program
{
    static void Main(string[] args)
    {
        var scene = MainScene.Build();

        // A second of frames, what the screen shows then, then frames until a few seconds have passed (longer while a
        // file dialog waits for a path on standard input).
        float start = Time.realtimeSinceStartup;
        EngineLoop.RunUntil(() => Time.realtimeSinceStartup - start > 1f, 10f);
        Console.WriteLine("---- screen ----");
        foreach (var win in new StaticWindow[] { TipsWinManager.Instance, MsgWinManager.Instance, ProgressWin.Instance, scene.listWin, scene.paraWin })
            Console.WriteLine($"{win.name}: {(win.GetComponent<CanvasGroup>().alpha > 0.5f ? "open" : "closed")}");
        Console.WriteLine("Tips: " + TipsWinManager.Instance.tipsText.text);
        Console.WriteLine("ParaWin tab: " + string.Join(", ", scene.paraWin.subWins.Where(w => w.activeSelf).Select(w => w.name)));
        Console.WriteLine("本机代码 (machine code): " + scene.paraWin.machineCodeIF.text);
        Console.WriteLine("----------------");
        EngineLoop.RunUntil(() => Application.isQuitting || (!FileBrowser.IsOpen && Time.realtimeSinceStartup - start > 4f), 3600f);
    }
}
