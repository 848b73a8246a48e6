// Stands in for the VSTO runtime (Microsoft.Office.Tools*, Microsoft.VisualStudio.Tools.Applications.Runtime):
// the add-in base class the host drives through IEntryPoint, its factory, task panes, ribbons and form regions.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) => Index = index;
        public int Index { get; }
    }

    // What the host calls, in this order, to load and unload an add-in.
    public interface IEntryPoint
    {
        void Initialize();
        void InitializeDataBindings();
        void FinishInitialization();
        void OnShutdown();
        IRibbonExtensibility RequestRibbonExtensibility();
    }

    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }
}

namespace Microsoft.Office.Tools
{
    // The add-in's task panes; BeginInit/EndInit suspend and resume their layout.
    public class CustomTaskPaneCollection : Collection<UserControl>, IDisposable
    {
        /// <summary>
        /// Panes are plain UserControls in this stub, while VSTO's collection holds CustomTaskPane
        /// objects that each wrap a UserControl with a title.
        /// </summary>
        public void BeginInit() { foreach (var pane in this) pane.SuspendLayout(); }
        public void EndInit() { foreach (var pane in this) pane.ResumeLayout(); }
        public void Dispose() { foreach (var pane in this) pane.Dispose(); Clear(); }
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    /// <summary>
    /// RibbonFactory has no members here, unlike VSTO's, which creates ribbon controls.
    /// </summary>
    public class RibbonFactory { }

    // Ribbon collections, one per Outlook window (context), made on first use.
    public abstract class RibbonCollectionBase
    {
        readonly RibbonFactory factory;
        readonly ConditionalWeakTable<object, RibbonCollectionBase> contexts = new ConditionalWeakTable<object, RibbonCollectionBase>();
        protected RibbonCollectionBase(RibbonFactory factory) => this.factory = factory;

        protected T GetRibbonContextCollection<T>(object context) where T : RibbonCollectionBase =>
            (T)contexts.GetValue(context, c => (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { factory }, null));
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public interface IFormRegion { }
    public abstract class FormRegionBase : UserControl, IFormRegion { }

    public class FormRegionCollectionBase : ReadOnlyCollection<IFormRegion>
    {
        public FormRegionCollectionBase(IList<IFormRegion> list) : base(list) { }
    }

    public class Factory
    {
        readonly RibbonFactory ribbonFactory = new RibbonFactory();
        public RibbonFactory GetRibbonFactory() => ribbonFactory;
        /// <summary>
        /// All five arguments are ignored, and a new, empty collection is returned.
        /// </summary>
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(object host, object hostContext, string primaryCookie, string identifier, object owner) => new CustomTaskPaneCollection();
    }

    // The base of ThisAddIn. The host calls IEntryPoint's members in order; host items come from the
    // host's service provider once Initialize has run.
    public abstract class OutlookAddInBase : IEntryPoint
    {
        readonly IServiceProvider provider;
        IServiceProvider host;
        int openInits;

        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier) =>
            provider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        // The host's data cache, when it has one.
        protected ICachedDataProvider DataHost => host?.GetService(typeof(ICachedDataProvider)) as ICachedDataProvider;

        protected virtual void Initialize() => host = provider;
        protected abstract void InitializeDataBindings();
        protected virtual void FinishInitialization() => OnStartup();
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;
        protected void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected void BeginInit() => openInits++;
        protected void EndInit() => openInits = openInits > 0 ? openInits - 1 : throw new InvalidOperationException("EndInit without BeginInit");

        protected T GetHostItem<T>(Type type, string cookie) =>
            (T)((host ?? throw new InvalidOperationException("Host items are available after Initialize")).GetService(type)
                ?? throw new InvalidOperationException($"The host has no {cookie} ({type})"));

        // This add-in's form regions: it declares none, so every window's collection is empty.
        public IList<IFormRegion> GetFormRegions() => new List<IFormRegion>();
        public FormRegionCollectionBase GetFormRegions(object window, Type type) => (FormRegionCollectionBase)Activator.CreateInstance(type, GetFormRegions());

        void IEntryPoint.Initialize() => Initialize();
        void IEntryPoint.InitializeDataBindings() => InitializeDataBindings();
        void IEntryPoint.FinishInitialization()
        {
            if (openInits != 0) throw new InvalidOperationException("BeginInit without EndInit");
            FinishInitialization();
        }
        void IEntryPoint.OnShutdown() => OnShutdown();
        IRibbonExtensibility IEntryPoint.RequestRibbonExtensibility() => CreateRibbonExtensibilityObject();
    }
}
