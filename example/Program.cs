using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example;

/// <summary>
/// Starts the two plug-ins as the loader would (see Loader), then the game's stand-in: its data
/// load and its main menu, whose Shop button sits in a column of buttons.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- DIR");
            return 2;
        }
        Loader.LoadPlugins(args[0]);
        Application.persistentDataPath = Path.GetFullPath(args[0]);
        StartGame();
        return 0;
    }

    public static MainMenu StartGame()
    {
        DataManager.Instance.Load();
        var column = new GameObject("Buttons");
        column.AddComponent<RectTransform>();
        var shop = new GameObject("B_Shop");
        shop.transform.SetParent(column.transform, false);
        shop.AddComponent<Button>();
        shop.AddComponent<MyButton>();
        var label = new GameObject("Text");
        label.transform.SetParent(shop.transform, false);
        label.AddComponent<TextMeshProUGUI>().text = "Shop";
        MainMenu menu = new GameObject("MainMenu").AddComponent<MainMenu>();
        menu.btnShop = shop;
        menu.Start();
        return menu;
    }
}
