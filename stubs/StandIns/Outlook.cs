// Stands in for Outlook's object model (Microsoft.Office.Interop.Outlook): the application, its
// inspectors, appointment items and the Options dialog's pages, with the host's drivers for them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using MarkupConverter;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Outlook;

public enum OlMeetingStatus { olNonMeeting = 0, olMeeting = 1, olMeetingReceived = 3, olMeetingCanceled = 5, olMeetingReceivedAndCanceled = 7 }
public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }
public enum OlUserPropertyType { olText = 1 }

public delegate void ApplicationEvents_11_OptionsPagesAddEventHandler(PropertyPages Pages);
public delegate void ApplicationEvents_11_NewMailEventHandler();
public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);
public delegate void InspectorEvents_10_ActivateEventHandler();
public delegate void InspectorEvents_10_DeactivateEventHandler();
public delegate void InspectorEvents_10_CloseEventHandler();
public delegate void InspectorEvents_10_PageChangeEventHandler(ref string ActivePageName);
public delegate void ItemEvents_10_PropertyChangeEventHandler(string Name);
public delegate void ItemEvents_10_WriteEventHandler(ref bool Cancel);

public class Application
{
    public static int UILanguage { get; set; } = 1033; // the host's Outlook UI language
    public Inspectors Inspectors { get; } = new Inspectors();
    public LanguageSettings LanguageSettings { get; } = new LanguageSettings(UILanguage);
    public event Action Quitting;
    public event ApplicationEvents_11_OptionsPagesAddEventHandler OptionsPagesAdd;
    public event ApplicationEvents_11_NewMailEventHandler NewMail;
    public void Quit() => Quitting?.Invoke();
    public void RaiseOptionsPagesAdd(PropertyPages pages) => OptionsPagesAdd?.Invoke(pages);
    public void RaiseNewMail() => NewMail?.Invoke();
}

public class Inspectors : IEnumerable
{
    readonly List<Inspector> open = new List<Inspector>();
    public int Count => open.Count;
    public event InspectorsEvents_NewInspectorEventHandler NewInspector;
    public bool HasListeners => NewInspector != null; // host: the add-in has hooked NewInspector
    public IEnumerator GetEnumerator() => open.ToArray().GetEnumerator();

    // Host driver: the inspector (its window made) opens; it leaves when its Close event is raised.
    public void Open(Inspector inspector)
    {
        open.Add(inspector);
        ((InspectorEvents_10_Event)inspector).Close += () => open.Remove(inspector);
        NewInspector?.Invoke(inspector);
    }
}

public interface InspectorEvents_10_Event
{
    event InspectorEvents_10_ActivateEventHandler Activate;
    event InspectorEvents_10_DeactivateEventHandler Deactivate;
    event InspectorEvents_10_CloseEventHandler Close;
    event InspectorEvents_10_PageChangeEventHandler PageChange;
}

public class Inspector : InspectorEvents_10_Event
{
    readonly Word.Document editor;
    bool active;
    InspectorEvents_10_ActivateEventHandler activate;
    InspectorEvents_10_DeactivateEventHandler deactivate;
    InspectorEvents_10_CloseEventHandler close;
    InspectorEvents_10_PageChangeEventHandler pageChange;

    public Inspector(object item, string caption, CommandBars bars, Word.Document wordEditor)
    { CurrentItem = item; Caption = caption; CommandBars = bars; editor = wordEditor; }

    public object CurrentItem { get; }
    public CommandBars CommandBars { get; }
    public string Caption { get; }
    public dynamic WordEditor => editor;
    public bool IsWordMail() => editor != null;

    event InspectorEvents_10_ActivateEventHandler InspectorEvents_10_Event.Activate { add => activate += value; remove => activate -= value; }
    event InspectorEvents_10_DeactivateEventHandler InspectorEvents_10_Event.Deactivate { add => deactivate += value; remove => deactivate -= value; }
    event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close { add => close += value; remove => close -= value; }
    event InspectorEvents_10_PageChangeEventHandler InspectorEvents_10_Event.PageChange { add => pageChange += value; remove => pageChange -= value; }

    // Activate and Deactivate are raised when the inspector becomes, or stops being, the active window.
    public void Activate() { if (!active) { active = true; activate?.Invoke(); } }
    public void Deactivate() { if (active) { active = false; deactivate?.Invoke(); } }
    public void SetCurrentFormPage(string PageName) => pageChange?.Invoke(ref PageName);

    public void Close(OlInspectorClose SaveMode)
    {
        if (SaveMode == OlInspectorClose.olSave) (CurrentItem as AppointmentItem)?.Save();
        Deactivate();
        close?.Invoke();
    }
}

public class AppointmentItem
{
    DateTime start, end;
    bool allDay;
    OlMeetingStatus status;
    string subject = "", body = "", required = "", optional = "", location = "", resources = "";
    byte[] rtf; // null while the body was last set as plain text

    public AppointmentItem(DateTime start, int duration)
    {
        if (duration < 0) throw new ArgumentOutOfRangeException(nameof(duration));
        this.start = start; end = start.AddMinutes(duration);
        CreationTime = DateTime.Now;
        ItemProperties = new ItemProperties(this);
        UserProperties = new UserProperties();
    }

    public event ItemEvents_10_PropertyChangeEventHandler PropertyChange;
    public event ItemEvents_10_WriteEventHandler Write;

    public DateTime Start { get => start; set => SetTimes(value, value + (end - start), nameof(Start), nameof(End)); }
    public DateTime End { get => end; set => SetTimes(start, value, nameof(End), nameof(Duration)); }
    public int Duration { get => (int)(end - start).TotalMinutes; set => SetTimes(start, start.AddMinutes(value), nameof(Duration), nameof(End)); }
    public bool AllDayEvent { get => allDay; set => Set(ref allDay, value); }
    public OlMeetingStatus MeetingStatus { get => status; set => Set(ref status, value); }
    public string Subject { get => subject; set => Set(ref subject, value ?? ""); }
    public string RequiredAttendees { get => required; set => Set(ref required, value ?? ""); }
    public string OptionalAttendees { get => optional; set => Set(ref optional, value ?? ""); }
    public string Location { get => location; set => Set(ref location, value ?? ""); }
    public string Resources { get => resources; set => Set(ref resources, value ?? ""); }
    public string Body { get => body; set => SetBody(value ?? "", null); }

    // RTF bytes; setting them sets Body to the document's text.
    public dynamic RTFBody
    {
        get => RtfBytes;
        set
        {
            byte[] bytes = value;
            string text = Encoding.UTF8.GetString(bytes);
            if (!text.StartsWith(@"{\rtf")) throw new ArgumentException("RTFBody takes an RTF document");
            SetBody(Rtf.ToText(text), bytes);
        }
    }

    /// <summary>
    /// CreationTime can be set here, unlike Outlook, where it is read-only.
    /// </summary>
    public DateTime CreationTime { get; set; }
    public ItemProperties ItemProperties { get; }
    public UserProperties UserProperties { get; }
    public OlInspectorClose? LastCloseMode { get; set; }

    /// <summary>
    /// Only olSave has an effect here. olDiscard reverts no change and olPromptForSave shows no
    /// prompt, while Outlook discards changes or prompts.
    /// </summary>
    public void Close(OlInspectorClose SaveMode)
    {
        LastCloseMode = SaveMode;
        if (SaveMode == OlInspectorClose.olSave) Save();
    }

    public void Save()
    {
        bool cancel = false;
        // Save here only raises Write. A Cancel that a handler sets is never read, and the item is
        // stored nowhere, whereas Outlook stops the save when Cancel comes back true.
        Write?.Invoke(ref cancel);
    }

    byte[] RtfBytes => rtf ?? Encoding.ASCII.GetBytes(Rtf.FromText(body));

    void Raise(bool changed, string name)
    {
        if (changed) PropertyChange?.Invoke(name);
    }

    void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        bool changed = !EqualityComparer<T>.Default.Equals(field, value);
        field = value;
        Raise(changed, name);
    }

    // Both times change first, then each property that changed is raised in the given order.
    void SetTimes(DateTime newStart, DateTime newEnd, params string[] order)
    {
        if (newEnd < newStart) throw new ArgumentOutOfRangeException(order[0], "The end is before the start");
        DateTime oldStart = start, oldEnd = end;
        int oldDuration = Duration;
        start = newStart; end = newEnd;
        foreach (var name in order)
            Raise(name == nameof(Start) ? oldStart != start : name == nameof(End) ? oldEnd != end : oldDuration != Duration, name);
    }

    void SetBody(string text, byte[] newRtf)
    {
        var oldRtf = RtfBytes;
        bool textChanged = text != body;
        body = text; rtf = newRtf;
        bool rtfChanged = !oldRtf.SequenceEqual(RtfBytes);
        Raise(newRtf == null ? textChanged : rtfChanged, newRtf == null ? nameof(Body) : nameof(RTFBody));
        Raise(newRtf == null ? rtfChanged : textChanged, newRtf == null ? nameof(RTFBody) : nameof(Body));
    }
}

public class ItemProperty
{
    internal ItemProperty(string name, object value) { Name = name; Value = value; }
    public string Name { get; }
    public object Value { get; }
}

// The item's properties by name: its user properties, then its own.
public class ItemProperties
{
    readonly AppointmentItem item;
    internal ItemProperties(AppointmentItem item) => this.item = item;
    public ItemProperty this[object name]
    {
        get
        {
            // The name is cast to string, so a numeric index throws InvalidCastException here,
            // while Outlook also takes a one-based position.
            var user = item.UserProperties.Find((string)name);
            if (user != null) return new ItemProperty(user.Name, user.Value);
            var own = typeof(AppointmentItem).GetProperty((string)name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return own == null ? null : new ItemProperty(own.Name, own.GetValue(item));
        }
    }
}

public class UserProperty
{
    internal UserProperty(string name) => Name = name;
    public string Name { get; }
    public object Value { get; set; } = "";
}

public class UserProperties
{
    readonly List<UserProperty> properties = new List<UserProperty>();
    internal UserProperty Find(string name) => properties.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields, object DisplayFormat)
    {
        var property = Find(Name);
        if (property != null) return property;
        properties.Add(property = new UserProperty(Name));
        return property;
    }
}

public interface PropertyPage
{
    void GetPageInfo(ref string HelpFile, ref int HelpContext);
    bool Dirty { get; }
    void Apply();
}

// The pages add-ins give Outlook's Options dialog (the tab title is the host's to choose).
public class PropertyPages : IEnumerable
{
    readonly List<PropertyPage> pages = new List<PropertyPage>();
    public int Count => pages.Count;
    public IEnumerator GetEnumerator() => pages.GetEnumerator();
    /// <summary>
    /// Only a PropertyPage object is taken here, while Outlook also accepts a ProgID string for
    /// Page.
    /// </summary>
    public void Add(object Page, string Title) => pages.Add(Page as PropertyPage ?? throw new ArgumentException("A page implements PropertyPage", nameof(Page)));
}

/// <summary>
/// Explorer has no members in this stub, unlike Outlook's Explorer object.
/// </summary>
public class Explorer { }
