/*
 * Groups one menu page's state in public fields that other code fills in and reads; only Title and
 * AllSelectables compute anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BossRush.Menu;

internal sealed class MenuPage
{
    public Func<string> TitleText;
    /// <summary>
    /// Calls TitleText on every read, so the title can change between reads; it is null while
    /// TitleText is unset.
    /// </summary>
    public string Title => TitleText?.Invoke();
    public MenuScreen Screen;
    public RectTransform Content;
    public MenuButton Back;
    public MenuPage Parent;
    public Action<MenuPage> Build;
    public Action OnBack;
    public Action<MenuPage> Navigate;
    public readonly List<Selectable> Rows = new();
    public RectTransform Free;
    public readonly List<Selectable> FreeSelectables = new();
    public Selectable Focus;
    public bool HideBack;

    public IEnumerable<Selectable> AllSelectables
    {
        get
        {
            // The result keeps the order rows, free controls, then Back. Concat is lazy, so it
            // reflects list changes made before enumeration.
            if (!HideBack)
                return Rows.Concat(FreeSelectables).Append(Back);

            return Rows.Concat(FreeSelectables);
        }
    }
}
