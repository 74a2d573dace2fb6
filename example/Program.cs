// 啟動器的進入點：代替 Unity 建立 LauncherUpdater 與其 UI，以主控台代替畫面
using System;
using UnityEngine.UI;

var launcher = new LauncherUpdater { progressBar = new Slider(), statusText = new Text(), BuildTypeText = new Text() };
string shown = null;
// The callback always returns true, so the frame loop ends only once Application.Quit sets the
// quit flag.
launcher.Run(() =>
{
    // 版本、進度條或狀態文字有變時印出一行
    string line = $"[{launcher.BuildTypeText.text}] {launcher.progressBar.value:P0} {launcher.statusText.text}";
    if (line != shown)
    {
        Console.WriteLine(shown = line);
    }
    return true;
});
