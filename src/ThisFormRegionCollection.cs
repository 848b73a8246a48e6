/*
 * Typed wrappers over the Office form-region collection base. The add-in-wide collection is built
 * from a list of form regions. Its two indexers ask the add-in for the regions in one Outlook
 * explorer or inspector window, cast to the per-window collection type.
 */
namespace TelmeLix {
    using System.Collections.Generic;
    using Outlook = Microsoft.Office.Interop.Outlook;
    using System.Windows.Forms;
    using Microsoft.Office.Tools;
    using Microsoft.Office.Tools.Ribbon;
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Outlook;
    using OutlookFormRegionBase = Microsoft.Office.Tools.Outlook.FormRegionBase;
    using OutlookFormRegionCollectionBase = Microsoft.Office.Tools.Outlook.FormRegionCollectionBase;
    using OutlookIFormRegion = Microsoft.Office.Tools.Outlook.IFormRegion;

    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class ThisFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase {
        
        public ThisFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) : 
                base(list) {
        }
        
        /// <summary>
        /// The cast expects GetFormRegions to return the requested type; any other type throws
        /// InvalidCastException.
        /// </summary>
        internal WindowFormRegionCollection this[Microsoft.Office.Interop.Outlook.Explorer explorer] {
            get {
                return ((WindowFormRegionCollection)(Globals.ThisAddIn.GetFormRegions(explorer, typeof(WindowFormRegionCollection))));
            }
        }
        
        /// <summary>
        /// This is the same lookup as the explorer indexer, for an inspector window.
        /// </summary>
        internal WindowFormRegionCollection this[Microsoft.Office.Interop.Outlook.Inspector inspector] {
            get {
                return ((WindowFormRegionCollection)(Globals.ThisAddIn.GetFormRegions(inspector, typeof(WindowFormRegionCollection))));
            }
        }
    }

    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class WindowFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase {
        
        /// <summary>
        /// Only forwards the list to the base and adds no members; it serves as the type that both
        /// indexers request.
        /// </summary>
        public WindowFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) : 
                base(list) {
        }
    }
}
