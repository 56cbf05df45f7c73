namespace MiraVia.Core;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Definition of a custom ability whose prefab is built from a copy of an existing ability.
/// </summary>
internal class CustomAbility
{
    /// <summary>Name of the ability.</summary>
    public string Name;

    /// <summary>File name of the icon.</summary>
    public string IconFile;

    /// <summary>Color of the placeholder icon.</summary>
    public Color PlaceholderColor = Color.white;

    /// <summary>Translated names per <see cref="Language"/>.</summary>
    public Dictionary<Language, string> Translations = new();

    /// <summary>Picks the existing ability to copy.</summary>
    public Func<NamedSprite, bool> IsTemplate;

    /// <summary>Turns a copy of the existing ability into this one.</summary>
    public Action<GameObject, NamedSprite> Setup;

    /// <summary>Generated prefab.</summary>
    public GameObject Prefab;

    /// <summary>Icon of the ability.</summary>
    public Sprite Icon;

    /// <summary>Whether the ability is offensive.</summary>
    public bool IsOffensive;

    /// <summary>Name of the copied ability.</summary>
    internal string TemplateName;

    /// <summary>Source object of the copied ability.</summary>
    internal GameObject TemplateSource;

    /// <summary>True if building the ability failed.</summary>
    internal bool BuildFailed;
}
