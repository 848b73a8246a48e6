namespace TelmeLix
{
	using System;
	using Outlook = Microsoft.Office.Interop.Outlook;
	using Office = Microsoft.Office.Core;

	[System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
    internal sealed partial class Globals {
		
		private static Microsoft.Office.Tools.Outlook.Factory _factory;
		
		// Cache for Ribbon objects.
		private static ThisRibbonCollection _ThisRibbonCollection;
		
		private static ThisFormRegionCollection _ThisFormRegionCollection;

		private Globals() {
		}
		
		internal static ThisAddIn ThisAddIn {
			get {
				return TelmeLix.Globals._ThisAddIn;
			}
			set {
				if ((TelmeLix.Globals._ThisAddIn == null)) {
					TelmeLix.Globals._ThisAddIn = value;
				}
				else {
					throw new System.NotSupportedException();
				}
			}
		}
		
		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		internal static Microsoft.Office.Tools.Outlook.Factory Factory {
			get {
				return _factory;
			}
			set {
				if ((_factory == null)) {
					_factory = value;
				}
				else {
					throw new System.NotSupportedException();
				}
			}
		}

		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		internal static ThisRibbonCollection Ribbons {
			get {
				if ((TelmeLix.Globals._ThisRibbonCollection == null)) {
					TelmeLix.Globals._ThisRibbonCollection = new ThisRibbonCollection(TelmeLix.Globals.Factory.GetRibbonFactory());
				}
				return TelmeLix.Globals._ThisRibbonCollection;
			}
		}
		
		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
		internal static ThisFormRegionCollection FormRegions {
			get {
				if ((TelmeLix.Globals._ThisFormRegionCollection == null)) {
					TelmeLix.Globals._ThisFormRegionCollection = new ThisFormRegionCollection(TelmeLix.Globals.ThisAddIn.GetFormRegions());
				}
				return TelmeLix.Globals._ThisFormRegionCollection;
			}
		}
	}
}
