// Stands in for Office's shared library (Microsoft.Office.Core, office.dll): ribbon interfaces,
// command bars with the host's labels, and language settings.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Core;

public enum MsoAppLanguageID { msoLanguageIDInstall = 1, msoLanguageIDUI = 2, msoLanguageIDHelp = 3, msoLanguageIDExeMode = 4, msoLanguageIDUIPrevious = 5 }

public delegate void _CommandBarsEvents_OnUpdateEventHandler();

public interface IRibbonExtensibility { string GetCustomUI(string RibbonID); }

public interface IRibbonControl
{
    string Id { get; }
    object Context { get; }
    string Tag { get; }
}

public interface IRibbonUI
{
    void Invalidate();
    void InvalidateControl(string ControlID);
}

// The control the host passes to ribbon callbacks.
public class RibbonControl : IRibbonControl
{
    public RibbonControl(string id, object context, string tag = "") { Id = id; Context = context; Tag = tag; }
    public string Id { get; }
    public object Context { get; }
    public string Tag { get; }
}

// A window's command bars. The host's table maps an idMso to its label, "idMso.Screentip" and
// "idMso.Supertip" to the others; an unknown id throws, as in Office.
public class CommandBars : IEnumerable
{
    readonly List<CommandBar> bars = new List<CommandBar>();
    readonly IDictionary<string, string> labels;
    public CommandBars(IDictionary<string, string> labels) => this.labels = labels;

    public event _CommandBarsEvents_OnUpdateEventHandler OnUpdate;
    public string GetLabelMso(string idMso) => Lookup(idMso);
    public string GetScreentipMso(string idMso) => Lookup(idMso + ".Screentip");
    public string GetSupertipMso(string idMso) => Lookup(idMso + ".Supertip");
    public IEnumerator GetEnumerator() => bars.ToArray().GetEnumerator();

    // Host driver: a new bar of this window.
    public CommandBar Add(string Name, bool Visible)
    {
        if (bars.Exists(b => b.Name == Name)) throw new ArgumentException($"A bar named {Name} exists", nameof(Name));
        var bar = new CommandBar(this, Name, Visible);
        bars.Add(bar);
        return bar;
    }

    internal void RaiseUpdate() => OnUpdate?.Invoke();

    string Lookup(string key) => labels.TryGetValue(key, out var text) ? text : throw new ArgumentException($"Unknown control {key}", "idMso");
}

public class CommandBar
{
    readonly CommandBars owner;
    bool visible;
    internal CommandBar(CommandBars owner, string name, bool visible) { this.owner = owner; Name = name; this.visible = visible; }
    public string Name { get; }
    public bool Visible { get => visible; set { if (visible == value) return; visible = value; owner.RaiseUpdate(); } }
}

// The host's one language answers every kind of language id.
public class LanguageSettings
{
    readonly int language;
    internal LanguageSettings(int language) => this.language = language;
    public int get_LanguageID(MsoAppLanguageID Id) =>
        Enum.IsDefined(typeof(MsoAppLanguageID), Id) ? language : throw new ArgumentOutOfRangeException(nameof(Id));
}
